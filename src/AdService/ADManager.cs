/*
 * Reads Active Directory users and groups for the computer's domain, and falls back to the local
 * machine's accounts when no domain is found. Each public lookup rebuilds the principal context,
 * finds the principals and copies them into AdUser and AdGroup values whose strings are never
 * null. Most failures are caught and written to LastError, so callers get empty or invalid results
 * and must read LastError to tell an error from an empty answer.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Collections.Generic;
using System.Linq;

namespace AdService
{
    public class AdManager
    {
        private string _lastError = string.Empty;
        /// <summary>
        /// Reading returns the last message and clears it, so a second read gives an empty string,
        /// and a later error overwrites one that was never read.
        /// </summary>
        public string LastError
        {
            get
            {
                string res = _lastError;
                _lastError = string.Empty;
                return res;
            }
            private set { _lastError = value; }
        }
        public static string UserName {get; private set;}

        /// <summary>
        /// A machine outside a domain gives an empty string and records no error; any other failure
        /// is recorded in LastError. The domain is queried anew on each read, including reads
        /// through InDomain.
        /// </summary>
        public string DomainName 
        { 
            get 
            {
                Domain domain = null;
                try
                {
                    domain = Domain.GetComputerDomain();
                }
                catch (ActiveDirectoryObjectNotFoundException)
                {
                    domain = null;
                }
                catch (Exception e)
                {
                    LastError = "DomainName exception: " + e.ToString();
                    domain = null;
                }
                return domain?.Name ?? string.Empty;
            } 
        }
        private PrincipalContext principalContext {get; set;}
        private Domain Domain { get; set; }
        private bool InDomain { get { return !string.IsNullOrEmpty(DomainName); } }
        /// <summary>
        /// Fills the Domain property only when the computer is in a domain.
        /// </summary>
        public AdManager()
        {
            if(InDomain)
            {
                GetDomain();
            }
        }
        static AdManager()
        {
            UserName = Environment.UserName;
        }
        /// <summary>
        /// Disposes the previous context and replaces it on each call. A machine context is used
        /// only when no domain is found.
        /// </summary>
        private void InitContext()
        {
            principalContext?.Dispose();
            principalContext = InDomain ? 
                new PrincipalContext(ContextType.Domain, DomainName) : 
                new PrincipalContext(ContextType.Machine);
        }
        private Domain GetDomain()
        {
            try
            {
                Domain = Domain.GetComputerDomain();
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                Domain = null;
            }
            catch (Exception e)
            {
                LastError = "GetDomain() exception: " + e.ToString();
                Domain = null;
            }
            return Domain;
        }
        /// <summary>
        /// valid is true only for a non-null principal, and FullName takes the principal's Name. A
        /// principal without a Guid gives an empty GUID, because a null Guid? prints as an empty
        /// string.
        /// </summary>
        private AdUser _userPrincipalToADUser(UserPrincipal up)
        {
            AdUser valueResult = default(AdUser);
            valueResult.Domain = (up == null) ? string.Empty : DomainName;
            valueResult.FamilyName = up?.Surname ?? string.Empty;
            valueResult.FullName = up?.Name ?? string.Empty;
            valueResult.GUID = up?.Guid.ToString() ?? string.Empty;
            valueResult.Email = up?.EmailAddress ?? string.Empty;
            valueResult.Phone = up?.VoiceTelephoneNumber ?? string.Empty;
            valueResult.SystemName = up?.SamAccountName ?? string.Empty;
            valueResult.Name = up?.GivenName ?? string.Empty;
            valueResult.valid = (up != null);
            return valueResult;
        }
        private AdGroup _groupPrincipalToADGroup(GroupPrincipal gp)
        {
            AdGroup valueResult = default(AdGroup);
            valueResult.Domain = (gp == null) ? string.Empty : DomainName;
            valueResult.DisplayName = gp?.DisplayName ?? string.Empty;
            valueResult.Name = gp?.Name ?? string.Empty;
            valueResult.GUID = gp?.Guid.ToString() ?? string.Empty;
            valueResult.SystemName = gp?.SamAccountName ?? string.Empty;
            valueResult.Description = gp?.Description ?? string.Empty;
            valueResult.valid = (gp != null);
            return valueResult;
        }
        /// <summary>
        /// Every failure returns an empty or partial list and puts the cause in LastError instead
        /// of throwing.
        /// </summary>
        private List<AdGroup> GetUserGroups(string userName)
        {
            InitContext();

            List<AdGroup> result = new List<AdGroup>();

            if (string.IsNullOrEmpty(userName))
            {
                LastError = "GetUserGroups(): Empty user name specified";
                return result;
            }

            UserPrincipal user = null;
            try
            {
                user = UserPrincipal.FindByIdentity(principalContext, userName);
            }
            catch (Exception)
            {
                LastError = "GetUserGroups(): User '" + userName + "' not found";
                return result;
            }
            if(user != null)
            {
                try
                {
                    using var groups = user.GetGroups();
                    // The foreach casts each member to GroupPrincipal; a member that is not a
                    // group throws into the catch, which returns the groups collected so far.
                    foreach (GroupPrincipal p in groups)
                    {
                        AdGroup adg = _groupPrincipalToADGroup(p);
                        // Each group is disposed right after it is copied, and the user is
                        // disposed in finally.
                        p.Dispose();
                        if(adg.valid)
                            result.Add(adg);
                    }
                }
                catch (Exception e)
                {
                    LastError = "GetUserGroups('" + userName + "'): " + e.ToString();
                    return result;
                }
                finally
                {
                    user.Dispose();
                }
            }
            else
            {
                LastError = "GetUserGroups(): Error getting group list for user '" + userName +"'";
                return result;
            }
            return result;
        }
        /// <summary>
        /// An error and a user with no groups both give an empty list; only LastError tells them
        /// apart.
        /// </summary>
        public List<string> GetUserGroupGUIDs(string userName)
        {
            return GetUserGroups(userName).Select(g => g.GUID).ToList();
        }
        public List<AdGroup> GetGroups()
        {
            InitContext();

            List<AdGroup> result = new List<AdGroup>();

            // Disposes the context that the field still holds until the next InitContext replaces
            // it. Search errors are not caught here and reach the caller.
            using (principalContext)
            {
                using (PrincipalSearcher ps = new PrincipalSearcher(new GroupPrincipal(principalContext)))
                {
                    foreach (GroupPrincipal p in ps.FindAll())
                    {
                        AdGroup adg = _groupPrincipalToADGroup(p);
                        if(adg.valid)
                            result.Add(adg);
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// A failed lookup is recorded in LastError and, like a GUID with no match, returns an
        /// AdUser with valid false.
        /// </summary>
        public AdUser GetUserByGUID(string guid)
        {
            InitContext();
            
            UserPrincipal user = null;
            try
            {
                user = UserPrincipal.FindByIdentity(principalContext, IdentityType.Guid, guid);
            }
            catch (Exception e)
            {
                LastError = "GetUser('" + guid + "'): " + e.ToString();
            }

            return _userPrincipalToADUser(user);
        }
    }
}
