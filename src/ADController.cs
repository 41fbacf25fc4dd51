/*
 * Synchronizes Active Directory groups and users with the database. ADManager reads groups, users
 * and memberships through one shared static PrincipalContext and wraps them as ADGroup and ADUser
 * values. ActiveDirectoryController turns these into table parameters and stored procedure calls.
 * GroupsUpdate pulls every group of the computer's domain and sends them in one call. UsersUpdate
 * looks each given user up by stored GUID, maps the user's AD group GUIDs onto the user groups the
 * database links to them, and updates or deletes that user's rights. Progress and cancellation run
 * through four static fields, and ActiveDirectoryUpdateController keeps pending, running and
 * last-update markers as user settings.
 */
using PDT.BL.Common.Classes;
using PDT.BL.Common.DB;
using PDT.BL.Common.Managers;
using PDT.Data.Managers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;

namespace SYNORA
{
    /// <summary>
    /// Holds the fields that users and groups share. Init leaves every string empty and valid
    /// false, so an object built from a null principal reads as not found rather than as null.
    /// </summary>
    public class ADObject
    {
        public string Name;
        public string GUID;
        public string SystemName;
        public string Domain;
        /// <summary>
        /// True only when the object was built from a non-null principal; the sync code skips, or
        /// treats as missing, any object where it stays false.
        /// </summary>
        public bool valid;
        public ADObject()
        {
            Init();
        }
        private void Init()
        {
            Name = GUID = SystemName = Domain = string.Empty;
            valid = false;
        }
    }
    public class ADUser : ADObject
    {
        public string FamilyName;
        public string FullName;
        public string Email;
        public string Phone;
        /// <summary>
        /// Unlike the AdService mapping, FullName takes DisplayName here. Principal values are
        /// copied as they are, so they may be null even when valid is true.
        /// </summary>
        public ADUser(UserPrincipal up, string domainName)
        {
            Init();
            if (up != null)
            {
                Domain = domainName;
                Email = up.EmailAddress;
                GUID = up.Guid.ToString();
                SystemName = up.SamAccountName;
                FullName = up.DisplayName;
                FamilyName = up.Surname;
                Name = up.GivenName;
                Phone = up.VoiceTelephoneNumber;     

                valid = true;
            }
        }
        /// <summary>
        /// Runs after the ADObject constructor has already cleared the base fields, and blanks the
        /// user-only fields in the same way.
        /// </summary>
        private void Init()
        {
            FamilyName = FullName = Email = Phone = string.Empty;
            valid = false;
        }
    }
    public class ADGroup : ADObject
    {
        public string DisplayName;
        public string Description;
        /// <summary>
        /// With a null principal only the empty defaults remain and valid stays false; principal
        /// values are copied as they are, so DisplayName and Description may be null even when
        /// valid is true.
        /// </summary>
        public ADGroup(GroupPrincipal gp, string domainName)
        {
            Init();
            if(gp != null)
            {
                Domain = domainName;
                DisplayName = gp.DisplayName;
                Name = gp.Name;
                GUID = gp.Guid.ToString();
                SystemName = gp.SamAccountName;
                Description = gp.Description;
                valid = true;
            }
        }
        /// <summary>
        /// Blanks only the two group-only fields, because the ADObject constructor has already
        /// cleared the base fields.
        /// </summary>
        public void Init()
        {
            DisplayName = Description = string.Empty;
        }
    }

    public static class ADManager
    {
        /// <summary>
        /// Shared by every ADManager method; each lookup disposes and replaces it first, so a
        /// context is not kept past the next call.
        /// </summary>
        private static PrincipalContext pContext;
        public static string UserName
        {
            get { return Environment.UserName; }
        }

        /// <summary>
        /// Asks for the computer's domain on every read. Any failure, including a machine outside a
        /// domain, gives an empty string, which isInDomain and GroupsUpdate treat as no domain.
        /// </summary>
        public static string DomainName
        {
            get 
            {
                try
                {
                    return Domain.GetComputerDomain().Name;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        public static bool isInDomain
        {
            get { return !string.IsNullOrEmpty(DomainName); }
        }

        /// <summary>
        /// The previous context is disposed. The context becomes null when the machine is not in
        /// a domain.
        /// </summary>
        public static void InitContext()
        {
            pContext?.Dispose();
            if (isInDomain)
                pContext = new PrincipalContext(ContextType.Domain, DomainName);
            else
                pContext = null;
        }

        /// <summary>
        /// Reads every group of the computer's domain and reports progress from 0 to 70, the first
        /// stage of GroupsUpdate's 0–100 scale.
        /// </summary>
        public static List<ADGroup> GetGroups()
        {
            InitContext();

            List<ADGroup> result = new List<ADGroup>();

            ActiveDirectoryController.GroupsUpdateProgess = 0;
            ActiveDirectoryController.GroupsUpdateProgessState = ProgressState.Started;
            double prog = 0;
            // The using disposes the shared context when the search ends, so the field points at a
            // disposed context until the next call replaces it.
            using (pContext)
            {
                using (PrincipalSearcher ps = new PrincipalSearcher(new GroupPrincipal(pContext)))
                {
                    // Runs the search once only to count the groups for the progress ratio; the
                    // loop below runs the same search again.
                    int cnt = ps.FindAll().Count();
                    foreach (GroupPrincipal p in ps.FindAll())
                    {
                        // A stop request set from outside ends the read here, sets the state to
                        // Idle and returns the groups read so far; GroupsUpdate then sees Idle and
                        // stops as well.
                        if(ActiveDirectoryController.GroupsUpdateProgessState == ProgressState.Stopped)
                        {
                            ActiveDirectoryController.GroupsUpdateProgessState = ProgressState.Idle;
                            return result;
                        }
                        ADGroup adg = new ADGroup(p, DomainName);
                        if(adg.valid)
                            result.Add(adg);
                        
                        prog++;
                        // Scales the count into 0–70. For example, with 200 groups the 100th gives
                        // round(100 × 70 / 200) = 35. When cnt is 0 the loop body never runs, so
                        // there is no division by zero.
                        ActiveDirectoryController.GroupsUpdateProgess = (int)Math.Round(prog * 70 / cnt);
                    }
                }
            }
            ActiveDirectoryController.GroupsUpdateProgess = 70;
            return result;
        }
        /// <summary>
        /// An empty domain name falls back to the default domain context. If GetGroups throws,
        /// GetAuthorizationGroups is tried once. A lookup or read that fails throws, so a failure
        /// is never taken for a user without groups.
        /// </summary>
        public static List<ADGroup> GetUserGroups(string userName, string domainName)
        {
            pContext?.Dispose();
            if (!string.IsNullOrEmpty(domainName))
                pContext = new PrincipalContext(ContextType.Domain, domainName);
            else
                pContext = new PrincipalContext(ContextType.Domain);

            List<ADGroup> result = new List<ADGroup>();

            if(pContext == null)
                return result;

            if (string.IsNullOrEmpty(userName))
                return result;

            UserPrincipal user;
            try
            {
                user = UserPrincipal.FindByIdentity(pContext, userName);
            }
            catch (Exception e)
            {
                BaseController.Log.Exception(e);
                throw;
            }
            // A name that matches no account gives an empty list. UsersUpdate handles that like a
            // user in no mapped group and deletes the user's rights.
            if (user == null)
            {
                return result;
            }
            PrincipalSearchResult<Principal> groups = null;
            try
            {
                groups = user.GetGroups();
            }
            catch(Exception e)
            {
                BaseController.Log.Warning("AD GetGroups() failed with exception '" + e.Message + "'. Trying another attempt...");
                try
                {
                    groups = user.GetAuthorizationGroups();
                }
                catch (Exception ee)
                {
                    BaseController.Log.Error("AD GetAuthorizationGroups() failed with exception '" + ee.Message + "'");
                    BaseController.Log.Exception(ee);
                    throw;
                }
            }
            try
            {
                foreach (var p in groups)
                {
                    // The group's Domain is set from the computer's domain, not from the
                    // domainName argument. A member that is not a GroupPrincipal fails the cast,
                    // which lands in the catch and is thrown on.
                    ADGroup adg = new ADGroup((GroupPrincipal)p, DomainName);
                    if(adg.valid)
                        result.Add(adg);

                    // This checks the user sync's stop flag, not the group one: stopping
                    // UsersUpdate cuts this list short, sets the state to Idle and returns the
                    // groups read so far.
                    if (ActiveDirectoryController.UsersUpdateProgessState == ProgressState.Stopped)
                    {
                        ActiveDirectoryController.UsersUpdateProgessState = ProgressState.Idle;
                        return result;
                    }
                }
            }
            catch (Exception e)
            {
                BaseController.Log.Exception(e);
                throw;
            }
            return result;
        }

        /// <summary>
        /// Uses the computer's domain. A failed lookup is swallowed, so both an error and an
        /// unknown name give an ADUser with valid false.
        /// </summary>
        public static ADUser GetUser(string userName)
        {
            InitContext();

            UserPrincipal user = null;
            try
            {
                user = UserPrincipal.FindByIdentity(pContext, userName);
            }
            catch
            {
            }

            return new ADUser(user, DomainName);
        }
        /// <summary>
        /// Looks the user up in the given domain, but the result's Domain is still the computer's
        /// domain name. Lookup errors are swallowed as in the other overload.
        /// </summary>
        public static ADUser GetUser(string userName, string domainName)
        {
            pContext?.Dispose();
            pContext = new PrincipalContext(ContextType.Domain, domainName);

            UserPrincipal user = null;
            try
            {
                user = UserPrincipal.FindByIdentity(pContext, userName);
            }
            catch
            {
            }

            return new ADUser(user, DomainName);
        }

        /// <summary>
        /// Unlike GetUser, errors propagate here; only a GUID that matches no account yields an
        /// ADUser with valid false.
        /// </summary>
        public static ADUser GetUserByGUID(string guid)
        {
            InitContext();
            
            UserPrincipal user = null;
            try
            {
                user = UserPrincipal.FindByIdentity(pContext, IdentityType.Guid, guid);
            }
            catch
            {
                // A failed lookup is not a missing user: the sync would delete the user's rights.
                throw;
            }

            return new ADUser(user, DomainName);
        }
    }

    public class ActiveDirectoryController : BaseController
    {
        /// <summary>
        /// Progress percentages read by whoever watches the sync. They hold -1 until a first run;
        /// each run resets its value to 0 and ends at 100 unless it is stopped early.
        /// </summary>
        public static int GroupsUpdateProgess = -1;
        public static int UsersUpdateProgess = -1;

        /// <summary>
        /// Set to Stopped from outside to cancel. A loop that sees Stopped (in GroupsUpdate also
        /// Idle) sets Idle and returns.
        /// </summary>
        public static ProgressState GroupsUpdateProgessState = ProgressState.Idle;
        public static ProgressState UsersUpdateProgessState = ProgressState.Idle;

        /// <summary>
        /// Returns true only when a domain is found, every group was read without a stop and the
        /// database call returned 0. Progress runs 0–70 while reading, 70–90 while filling the
        /// table, 90 before the database call and 100 at the end.
        /// </summary>
        public static bool GroupsUpdate()
        {
            GroupsUpdateProgessState = ProgressState.Started;
            bool result = false;
            GroupsUpdateProgess = 0;
            if (!String.IsNullOrEmpty(ADManager.DomainName))
            {
                //sync AD groups with databse
                var groups = ADManager.GetGroups();
                GroupsUpdateProgess = 70;
                DataTable groupsTable = new DataTable();

                // The column order and types shape the @Details table parameter, so each row is
                // added as GUID first, then name.
                groupsTable.Columns.Add("Guids", typeof(Guid));
                groupsTable.Columns.Add("ADGroupName", typeof(string));

                foreach (ADGroup g in groups)
                {
                    groupsTable.Rows.Add(g.GUID, g.Name);
                    // For example, with 40 groups the 10th row gives 70 + round(20 × 10 / 40) =
                    // 75.
                    GroupsUpdateProgess = 70 + (int)Math.Round(20.0 * groupsTable.Rows.Count / groups.Count);
                    // Idle counts as a stop here because GetGroups sets Idle when it stops early.
                    if (GroupsUpdateProgessState == ProgressState.Stopped || GroupsUpdateProgessState == ProgressState.Idle)
                    {
                        GroupsUpdateProgessState = ProgressState.Idle;
                        return result;
                    }
                }

                // A stop before the first group was read leaves nothing to check in the loop
                if (GroupsUpdateProgessState == ProgressState.Stopped || GroupsUpdateProgessState == ProgressState.Idle)
                {
                    GroupsUpdateProgessState = ProgressState.Idle;
                    return result;
                }
                GroupsUpdateProgess = 90;
                result = (UpdateGroupsInDB(groupsTable) == 0);
            }
            // Also reached when no domain is found, so the bar ends at 100 while the result stays
            // false.
            GroupsUpdateProgess = 100;
            GroupsUpdateProgessState = ProgressState.Idle;
            return result;
        }
        /// <summary>
        /// Обновление AD-групп
        /// </summary>
        /// <param name="ADGroupsTable"></param>
        /// <remarks>
        /// @Details AS [ds] READONLY
        /// </remarks>
        public static int UpdateGroupsInDB(DataTable ADGroupsTable)
        {
            // Returns whatever DbClient.ExecuteNonQuery reports; GroupsUpdate counts only 0 as
            // success.
            return DbClient.ExecuteNonQuery("dbo.spAX_Std_UpdateADGroups", new List<SqlParameter>()
            {
                {new SqlParameter("@Details", ADGroupsTable) }
            });
        }
        /// <summary>
        /// Update users and groups
        /// </summary>
        /// <param name="users"></param>
        public static void UsersUpdate(List<User> users)
        {
            // Returns before touching progress or state when there is nothing to sync.
            if(users == null || users.Count == 0)
                return;
            UsersUpdateProgessState = ProgressState.Started;
            UsersUpdateProgess = 0;
            // Sends DBNull for @GUIDs instead of a GUID list. The rows are read below through
            // their first column as the user group and ADGroup_GUID as the AD group.
            DataTable UserGroupsForADGroups = getUserGroupsForADGroups();
            double prog = 0;

            if(UserGroupsForADGroups.Rows.Count == 0)
            {
                // AD groups absent in DB, so users must be deleted
                foreach (var u in users)
                {
                    if (UsersUpdateProgessState == ProgressState.Stopped)
                    {
                        UsersUpdateProgessState = ProgressState.Idle;
                        return;
                    }
                    UserRightController.DeleteUser(u.Id, UserRightController.getClosestUserCollegueId(u.Id));
                    prog++;
                    // For example, with 4 users the second deletion gives round(2 × 100 / 4) = 50.
                    UsersUpdateProgess = (int)Math.Round(prog * 100 / users.Count);
                }
                UsersUpdateProgess = 100;
                UsersUpdateProgessState = ProgressState.Idle;
                return;
            }
            foreach (var u in users)
            {
                if (UsersUpdateProgessState == ProgressState.Stopped)
                {
                    UsersUpdateProgessState = ProgressState.Idle;
                    return;
                }
                string aduguid = u.ExternalUserId.ToString();   // normalized UI user Guid
                int userid = u.Id;                              // DB user ID of normalized UI user guid
                string uiuserLogin = u.Login;                   // user login
                // A failed lookup throws out of this method, and then the state stays Started,
                // because no line here resets it.
                var adu = getADUserByGuid(aduguid);     // Load AD user by normalized UI guid
                // A user found in AD advances prog by 1.0 in steps of 0.1, 0.7, 0.1 and 0.1, one
                // not found by only 0.2, so the bar can lag and then jump to 100. With 4 users the
                // first lookup gives round(100 × 0.1 / 4) = round(2.5) = 2, since Math.Round
                // rounds halves to even.
                prog += 0.1;
                UsersUpdateProgess = (int)Math.Round(100.0 * (prog / users.Count));

                // valid is false when no account has the stored GUID.
                if (adu.valid)
                {
                    if (UsersUpdateProgessState == ProgressState.Stopped)
                    {
                        UsersUpdateProgessState = ProgressState.Idle;
                        return;
                    }
                    //Update user rights based on AD groups membership
                    var authorizationGroups = getUserADGroups(uiuserLogin);

                    if(UsersUpdateProgessState == ProgressState.Stopped)
                    {
                        UsersUpdateProgessState = ProgressState.Idle;
                        return;
                    }
                    prog += 0.7;
                    UsersUpdateProgess = (int)Math.Round(100.0 * (prog / users.Count));

                    var userADGroupsGUIDs = authorizationGroups.Select(g => g.GUID).ToList();
                    // Keeps the mapping rows whose ADGroup_GUID is one of the user's group GUIDs.
                    // Both sides are compared as plain strings, so the stored text must match what
                    // Guid.ToString writes.
                    var res = UserGroupsForADGroups.AsEnumerable().Where(grow => userADGroupsGUIDs.Contains(grow.Field<string>("ADGroup_GUID").ToString())).ToList();

                    prog += 0.1;
                    UsersUpdateProgess = (int)Math.Round(100.0 * (prog / users.Count));

                    if(res.Count > 0)
                    {
                        // Joins the distinct values of the first column; for example, rows (5,
                        // g1), (5, g2) and (8, g3) give "5,8".
                        string newUserGroups = string.Join(",", res.GroupBy(grp=>grp[0]).Select(g=>g.First()[0].ToString()));

                        // departmnts
                        DataTable userADdepts = DepartmentController.GetByUserIdWithEmpty(userid);
                        // The user's current department IDs, joined as for example "3,12", are
                        // passed on unchanged.
                        string adDeps = string.Join(",", userADdepts.AsEnumerable().Select(d => d.Field<int>("Department_Id")).ToList());

                        // Names, email and phone come from AD, while rights, login and employee
                        // number come from the stored user.
                        UserRightController.UpdateUser(userid, newUserGroups, adDeps, u.Rights, 
                            uiuserLogin, adu.Name, adu.FamilyName,  adu.Email, adu.Phone, 
                            "", // Password wouldn't be synchronized
                            u.EmployeeNumber, 
                            UserController.SystemTypeAD, adu.GUID, 
                            getDomain());
                        if (UsersUpdateProgessState == ProgressState.Stopped)
                        {
                            UsersUpdateProgessState = ProgressState.Idle;
                            return;
                        }
                    }
                    else
                    {
                        //user is not any more authorized through AD groups - so delete his AD rights
                        if(UsersUpdateProgessState == ProgressState.Stopped)
                        {
                            UsersUpdateProgessState = ProgressState.Idle;
                            return;
                        }
                        // A user who is still in AD but in none of the mapped groups loses rights
                        // in the same way as one missing from AD.
                        UserRightController.DeleteUser(userid, UserRightController.getClosestUserCollegueId(userid));
                    }
                }
                else
                {
                    //DB and AD users are not identic - so forget his AD rights
                    if(UsersUpdateProgessState == ProgressState.Stopped)
                    {
                        UsersUpdateProgessState = ProgressState.Idle;
                        return;
                    }
                    UserRightController.DeleteUser(userid, UserRightController.getClosestUserCollegueId(userid));
                }
                prog += 0.1;
                UsersUpdateProgess = (int)Math.Round(100.0 * (prog / users.Count));
                if (UsersUpdateProgessState == ProgressState.Stopped)
                {
                    UsersUpdateProgessState = ProgressState.Idle;
                    return;
                }
            }
            UsersUpdateProgess = 100;
            UsersUpdateProgessState = ProgressState.Idle;
            return;
        }

        public static string getDomain()
        {
            return ADManager.DomainName;
        }
        /// <summary>
        /// An empty DomainName makes GetUserGroups use the default domain context.
        /// </summary>
        public static List<ADGroup> getUserADGroups(string UserName, string DomainName = "")
        {
            return ADManager.GetUserGroups(UserName, DomainName);
        }
        /// <summary>
        /// The GUIDs are joined with semicolons, for example ["a", "b"] becomes "a;b".
        /// </summary>
        public static DataTable getUserGroupsForADGroups(List<string> GroupGUIDs)
        {
            return DbClient.GetDataTable("dbo.spAX_Std_getUserGroupsForADGroups", new List<SqlParameter>()
            {
                new SqlParameter("@GUIDs", string.Join(";", GroupGUIDs))
            });
        }
        /// <summary>
        /// Passes DBNull instead of a list; UsersUpdate uses this form.
        /// </summary>
        public static DataTable getUserGroupsForADGroups()
        {
            return DbClient.GetDataTable("dbo.spAX_Std_getUserGroupsForADGroups", new List<SqlParameter>()
            {
                new SqlParameter("@GUIDs", DBNull.Value)
            });
        }

        /// <summary>
        /// An empty domain name falls back to the computer's domain.
        /// </summary>
        public static ADUser getADUser(string login, string domainName = "")
        {
            if(!string.IsNullOrEmpty(domainName))
                return ADManager.GetUser(login, domainName);
            return ADManager.GetUser(login);
        }
        public static ADUser getADUserByGuid(string guid)
        {
            return ADManager.GetUserByGUID(guid);
        }
        /*   GetDepartmentsForUserGroups   */
        public static DataTable GetGroupDefaultDepartments(int GroupId)
        {
            // A single ID goes through the same Group_Ids text parameter that
            // GetGroupsDefaultDepartments fills with a comma list, for example [3, 7] becomes
            // "3,7".
            return DbClient.GetDataTable("dbo.spAX_Std_GetDepartmentsForUserGroups", new List<SqlParameter>()
            {
                new SqlParameter("Group_Ids", GroupId.ToString())
            });
        }
        public static DataTable GetGroupsDefaultDepartments(List<int> GroupIds)
        {
            return DbClient.GetDataTable("dbo.spAX_Std_GetDepartmentsForUserGroups", new List<SqlParameter>()
            {
                new SqlParameter("Group_Ids", string.Join(",", GroupIds))
            });
        }
        public static DataTable GetAllDefaultDepartmentsForUser(int UserId)
        {
            // string.Join with a single int yields just its digits, for example 42 becomes "42".
            return DbClient.GetDataTable("dbo.spAX_Std_GetAllDefaultDepartmentsForUser", new List<SqlParameter>()
            {
                new SqlParameter("User_Id", string.Join(",", UserId))
            });
        }

        public static DataTable GetADGroupsForUserGroup(int GroupId, string GroupMasks)
        {
            return DbClient.GetDataTable("dbo.spAX_Std_GetADGroupsForUserGroup", new List<SqlParameter>()
            {
                new SqlParameter("Group_Id", GroupId),
                new SqlParameter("Masks", !string.IsNullOrEmpty(GroupMasks) ? GroupMasks : (object)DBNull.Value)
            });
        }

        /// <summary>
        /// Returns true only when the password is accepted and a user with that SamAccountName is
        /// found. isServerError is set only when the context cannot be created, and otherwise keeps
        /// the caller's value. Exceptions from ValidateCredentials or from the search are not
        /// caught.
        /// </summary>
        public static bool ValidateADCredentials(string userName, string password, string domainName, ref bool isServerError)
        {
            bool isValid;
            PrincipalContext pc;
            try
            {
                pc = new PrincipalContext(ContextType.Domain, domainName);
            }
            catch
            {
                isServerError = true;
                return false;
            }

            using (pc)
            {
                isValid = pc.ValidateCredentials(userName, password);
                // Logs the user name and the outcome, never the password.
                Log.Info(string.Format("User: {0}, validated : {1}", userName, isValid));

                if (isValid)
                {
                    using PrincipalSearcher ps= new PrincipalSearcher(new UserPrincipal(pc) { SamAccountName = userName });
                    using UserPrincipal user = ps.FindOne() as UserPrincipal;
                    if (user != null)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                return false;
            }
        }
    }

    public class ActiveDirectoryUpdateController
    {
        /// <summary>
        /// Flags are stored as "1" or "0" text in user settings; any other value, a missing one
        /// included, reads as false.
        /// </summary>
        public static bool IsUpdatePending()
        {
            return UserSettingsManager.GetValue("AdUpdatePending") == "1";
        }
        public static bool IsUpdateRunning()
        {
            return UserSettingsManager.GetValue("AdUpdate") == "1";
        }
        public static void StartUpdatePending()
        {
            UserSettingsManager.SetValue("AdUpdatePending", "1");
        }
        public static void StopUpdatePending()
        {
            UserSettingsManager.SetValue("AdUpdatePending", "0");
        }
        public static void SetUpdateRunning()
        {
            UserSettingsManager.SetValue("AdUpdate", "1");
        }
        public static void SetUpdateStopped()
        {
            UserSettingsManager.SetValue("AdUpdate", "0");
        }
        /// <summary>
        /// Returns the current time when the setting is missing or cannot be parsed, so
        /// IsLastUpdatedValid is needed to tell a real date from that fallback.
        /// </summary>
        public static DateTime GetLastUpdated()
        {
            DateTime dt;
            if (DateTime.TryParse(UserSettingsManager.GetValue("AdLastUpdate"), out dt))
                return dt;
            return DateTime.Now;
        }
        public static bool IsLastUpdatedValid()
        {
            DateTime dt;
            return DateTime.TryParse(UserSettingsManager.GetValue("AdLastUpdate"), out dt);
        }
        public static void SetLastUpdatedToNow()
        {
            // Written in a fixed year-month-day format that the TryParse calls above read back.
            UserSettingsManager.SetValue("AdLastUpdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }
    }
}
