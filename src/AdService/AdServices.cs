/*
 * Two plain value structs that carry directory user and group attributes, each with a valid flag.
 * They have no behaviour of their own.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace AdService
{
    #region Structs

    public struct AdUser
    {
        public string Name;
        public string FamilyName;
        public string FullName;
        public string GUID;
        public string Email;
        public string Phone;
        public string SystemName;
        public string Domain;
        /// <summary>
        /// Because this is a struct, a default instance has valid set to false and every string set
        /// to null.
        /// </summary>
        public bool valid;
    }

    public struct AdGroup
    {
        public string DisplayName;
        public string Name;
        public string SystemName;
        public string Description;
        public string GUID;
        public string Domain;
        public bool valid;
    }

    #endregion Structs
}
