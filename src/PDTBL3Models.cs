/*
 * Shared model types. There are two delegates for setting and reading the current setting preset
 * id, and several status and command enums. There are also plain structs for a user's session
 * details and a language and culture pair.
 */
namespace SYNORA
{  
    public delegate void SetCurSettingPresetIdInProject(int NewCurPresetId);

    public delegate int GetCurSettingPresetIdFromProject();

    public enum PalletExportStatus
    {
        Imported,

        ReadyToExport,

        Exported,

        ReadyToExportAndPrint
    }

    /// <summary>
    /// Stored in a byte, with explicit values 0 to 2.
    /// </summary>
    public enum ProgressState : byte
    {
        Idle = 0,

        Started = 1,

        Stopped = 2
    }


    public enum OrderCommand
    {
        Insert,

        Update,

        Delete
    }

    public enum ChangeOrderStateCommand
    {
        Start = 0,

        Pause = 1,

        Complete = 2
    }


    public enum TeamAction
    {
        /// <summary>
        /// Numbering starts at 1, so default(TeamAction) is 0, which names no member.
        /// </summary>
        AllTeams = 1,

        CurrentTeams = 2,

        NextTeams = 3
    }

    /// <summary>
    /// The explicit values 0 to 4 fix each member's number no matter what order the members are in.
    /// </summary>
    public enum SqlTransactionHandling
    {
        StartNow = 0,

        StartForLaterUse = 1,

        UseCurrent = 2,

        Commit = 3,

        NoTransaction = 4
    }

    #region service stuff

    /// <summary>
    /// This is a value type, so a changed copy leaves the original untouched.
    /// </summary>
    public struct UserInfo
    {
        public int User_id;

        public string UserName;

        public string Password;

        public int EmployeeNumber;

        public string LastLoggedInOS;

        public string LastLoggedInDepartments;

        public string LastLoggedInSites;

        public string scadaPPConfig;

        public bool AllOS;

        public bool IsCustom;

        public string LastLoggedInOsTitle;

        public string Language;

        public string Culture;
        
        public BRATAFEN.BL.Common.Classes.UserSystemType UserSystemType;

        public string ExternalUserId;

        public string Domain;
    }

    public struct UserLanguageCulture
    {
        public string Language;

        public string Culture;
    }

    #endregion
}
