/*
 * Wraps the user and group rights stored procedures. Each static method packs its arguments into
 * SQL parameters and runs one procedure through DbClient. It then returns a table or a number, or
 * writes a new id back through a ref argument. Creating or updating a user stores GetPasswordHash
 * of the user name and password rather than the password as given. GetUsersFiltered and
 * GetUsersAll read the same list, whose rows mix users (TerminalPoint true) and groups
 * (TerminalPoint false), with a user's Parent holding its group's ID. No state is kept between
 * calls.
 */
using BRATAFEN.BL.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace SYNORA
{
    public class UserRightController : BaseController
    {
        public UserRightController()
        {

        }

        /// <summary>
        /// Unlike the other lookups, the user id is sent as a string, unchanged.
        /// </summary>
        public static DataTable GetByUserId(string userId)
        {
            var spParams = new List<SqlParameter> { new SqlParameter("user_id", userId) };

            return DbClient.GetDataTable("dbo.spAX_Std_UserRightGet", spParams);
        }

        public static DataTable GetFinalUserGrantedRights(int user_id)
        {
            var spParams = new List<SqlParameter>
            {
                new SqlParameter("User_id", user_id)
            };

            return DbClient.GetDataTable("dbo.spAX_Std_UserGrantedRightsFinalGet", spParams);
        }

        /// <summary>
        /// Returns the full user list when the filter is empty. Otherwise it keeps users whose name
        /// contains the filter in any letter case, together with the groups those users sit in, so
        /// each match still appears under its group. For example, filter "an" matching user Anna,
        /// whose Parent is 5, also returns the group row with ID 5.
        /// </summary>
        public static DataTable GetUsersFiltered(string filter = "")
        {
            var getUsersAllResult = DbClient.GetDataTable("dbo.spAX_Std_UserGetAll");

            if (filter.Length == 0)
            {
                return DbClient.SortDataInDataTable(getUsersAllResult, "TerminalPoint", "Name");
            }

            var usersRows = getUsersAllResult.AsEnumerable().Where(user =>
                user.Field<bool>("TerminalPoint") && user.Field<string>("Name").ToLower().Contains(filter.ToLower())
            );

            // Not materialized, so the Parent values are collected again for each row tested on
            // the next line.
            var groupIds = usersRows.Select(user => user.Field<int>("Parent"));

            var groupsRows = getUsersAllResult.AsEnumerable().Where(grp => !grp.Field<bool>("TerminalPoint") && groupIds.Contains(grp.Field<int>("ID")));

            var results = usersRows.Union(groupsRows);

            // CopyToDataTable throws on an empty sequence, so when nothing matches, the fetched
            // table is emptied and returned with its columns intact.
            if (results.Count() == 0)
            {
                getUsersAllResult.Clear();

                return getUsersAllResult;
            }

            // Sorted the same way as the unfiltered list: by TerminalPoint, then Name.
            return DbClient.SortDataInDataTable(results.CopyToDataTable(), "TerminalPoint", "Name");
        }

        public static DataTable GetGroupRights(int UserGroup_Id, bool Admin)
        {
            var spParams = new List<SqlParameter>
            {
                new SqlParameter("UserGroup_Id", UserGroup_Id),
                new SqlParameter("Admin", Admin)
            };
            return DbClient.GetDataTable("dbo.spAX_Std_UserGroupRightsGet", spParams);
        }

        public static DataTable GetGroupCustomReports(int UserGroup_Id)
        {
            var spParams = new List<SqlParameter>
            {
                new SqlParameter("UserGroup_Id", UserGroup_Id)
            };
            return DbClient.GetDataTable("dbo.spAX_Std_UserGroupCustomReportsGet", spParams);
        }

        public static DataTable GetUserGrantedRights(int User_id)
        {
            var spParams = new List<SqlParameter> {
                new SqlParameter("User_id", User_id)
            };

            return DbClient.GetDataTable("dbo.spAX_Std_UserGrantedRightsGet", spParams);
        }

        /// <summary>
        /// A missing id is sent as DBNull rather than left out, so the parameter always reaches the
        /// procedure.
        /// </summary>
        public static DataTable GetUserSettingsById(int? User_Id = null)
        {
            var spParams = new List<SqlParameter>
            {
                new SqlParameter("User_id", User_Id.HasValue ? (object)User_Id.Value : DBNull.Value)
            };
            return DbClient.GetDataTable("dbo.spAX_Std_UserSettingsGetById", spParams);
        }

        public static DataTable GetUserGroupsConnected(int User_Id)
        {
            var spParams = new List<SqlParameter>
            {
                new SqlParameter("User_id", User_Id)
            };
            return DbClient.GetDataTable("dbo.spAX_Std_GetConnectedUserGroupsForUser", spParams);
        }

        public static DataTable GetDepartmentsForUser(int User_Id)
        {
            var spParams = new List<SqlParameter>
            {
                new SqlParameter("User_id", User_Id)
            };
            return DbClient.GetDataTable("dbo.spAX_Std_GetDepartmentsForUser", spParams);
        }

        /// <summary>
        /// With no default value the parameter is left out entirely rather than sent as DBNull.
        /// </summary>
        public static DataTable GetDefaulRights(object defaultValue = null)
        {
            var spParams = new List<SqlParameter>();
            if (defaultValue != null)
            {
                spParams.Add(new SqlParameter("defaultValue", defaultValue));
            }
            return DbClient.GetDataTable("dbo.spAX_Std_DefaultUserRightsGet", spParams);
        }

        #region Insert/Update/Delete
        /// <summary>
        /// The optional favourites, AD groups and default departments default to empty strings and
        /// are sent as they are.
        /// </summary>
        public static void CreateNewUserGroup(string groupName, int color, string selectedRights, Boolean isAdmin, ref int UserGroup_id, string selectedMenuFavoriteItems = "", string ADGroups = "", string DefDepartments = "")
        {
            var spParams = new List<SqlParameter>();
            spParams.Add(new SqlParameter("@groupName", groupName));
            spParams.Add(new SqlParameter("@color", color));
            spParams.Add(new SqlParameter("@selectedRights", selectedRights));
            spParams.Add(new SqlParameter("@isAdmin", isAdmin));
            spParams.Add(new SqlParameter("@selectedMenuFavoriteItems", selectedMenuFavoriteItems));
            spParams.Add(new SqlParameter("@ADGroups", ADGroups));
            spParams.Add(new SqlParameter("@DefaultDeps", DefDepartments));

            // The value the procedure returns becomes the new group id, written back through the
            // ref argument.
            UserGroup_id = DbClient.GetValueOrDefault<int>("dbo.spAX_Std_UserGroupCreateNew", spParams, CommandType.StoredProcedure, null);
        }
        public static int UpdateUserGroup(int UserGroup_Id, string groupName, int color, string selectedRights, string selectedMenuFavoriteItems = "", string ADGroups = "", string DefDepartments = "")
        {
            var spParams = new List<SqlParameter>();
            spParams.Add(new SqlParameter("@UserGroup_Id", UserGroup_Id));
            spParams.Add(new SqlParameter("@groupName", groupName));
            spParams.Add(new SqlParameter("@color", color));
            spParams.Add(new SqlParameter("@selectedRights", selectedRights));
            spParams.Add(new SqlParameter("@selectedMenuFavoriteItems", selectedMenuFavoriteItems));
            spParams.Add(new SqlParameter("@ADGroups", ADGroups));
            spParams.Add(new SqlParameter("@DefaultDeps", DefDepartments));
            return DbClient.ExecuteNonQuery("dbo.spAX_Std_UserGroupUpdate", spParams);
        }

        public static int GetAvailableUserId()
        {
            return DbClient.GetValue<int>("dbo.spAX_Std_UserAvailableIdGet");
        }

        public static int CreateNewUser(ref int user_id, string selectedGroups, string connectedDeps, string selectedRights, string userName, string userFirstName, string userLastName,
            string userEmail, string userPhone, string userPassword, int EmployeeNumber, string UserSystemType = null, string ExternalUserId = null, string UserSystemUnit = null)
        {
            userPassword = GetPasswordHash(userName, userPassword);
            var spParams = new List<SqlParameter>();
            spParams.Add(new SqlParameter("@EmployeeNumber", EmployeeNumber));
            spParams.Add(new SqlParameter("@UserName", userName));
            spParams.Add(new SqlParameter("@UserFirstName", userFirstName));
            spParams.Add(new SqlParameter("@UserLastName", userLastName));
            // A null email or phone is sent as DBNull.
            spParams.Add(new SqlParameter("@UserEmail", userEmail == null ? DBNull.Value : (object)userEmail));
            spParams.Add(new SqlParameter("@UserPhone", userPhone == null ? DBNull.Value : (object)userPhone));
            spParams.Add(new SqlParameter("@UserPassword", userPassword));
            spParams.Add(new SqlParameter("@SelectedGroups", selectedGroups));
            spParams.Add(new SqlParameter("@ConnectedDepartments", connectedDeps));
            spParams.Add(new SqlParameter("@SelectedRights", selectedRights));
            // Unlike UpdateUser, these optional values are passed without turning null or empty
            // into DBNull.
            spParams.Add(new SqlParameter("@UserSystemType", UserSystemType));
            spParams.Add(new SqlParameter("@ExternalUserId", ExternalUserId));
            spParams.Add(new SqlParameter("@UserSystemUnit", UserSystemUnit));
            SqlParameter outParam = new SqlParameter("@User_ID", SqlDbType.Int);
            outParam.Direction = ParameterDirection.Output;
            spParams.Add(outParam);
            int returnCode = DbClient.ExecuteNonQuery("dbo.spAX_Std_UserCreateNew", spParams);
            if (returnCode == 0)
            { 
                // The output value is read through its string form and parsed as an int.
                user_id = int.Parse(outParam.Value.ToString());
            }

            return returnCode;
        }

        public static int UpdateUser(int userId, string selectedGroups, string connectedDeps, string selectedRights, string userName, string userFirstName, string userLastName,
            string userEmail, string userPhone, string userPassword, int EmployeeNumber, string UserSystemType = null, string ExternalUserId = null, string UserSystemUnit = null)
        {
            // Only an exact empty string skips hashing; it then goes out as DBNull below. A
            // non-empty or null password is hashed, and a null one hashes just the lower-cased
            // user name.
            if (!string.IsNullOrEmpty(userPassword) || userPassword == null)
            { userPassword = GetPasswordHash(userName, userPassword); }

            var spParams = new List<SqlParameter>();
            spParams.Add(new SqlParameter("@User_Id", userId));
            spParams.Add(new SqlParameter("@EmployeeNumber", EmployeeNumber));
            spParams.Add(new SqlParameter("@UserName", userName));
            spParams.Add(new SqlParameter("@UserFirstName", userFirstName));
            spParams.Add(new SqlParameter("@UserLastName", userLastName));
            spParams.Add(new SqlParameter("@UserEmail", userEmail == null ? DBNull.Value : (object)userEmail));
            spParams.Add(new SqlParameter("@UserPhone", userPhone == null ? DBNull.Value : (object)userPhone));
            spParams.Add(new SqlParameter("@UserPassword", string.IsNullOrEmpty(userPassword) ? DBNull.Value : (object)userPassword));
            spParams.Add(new SqlParameter("@SelectedGroups", selectedGroups));
            spParams.Add(new SqlParameter("@ConnectedDepartments", connectedDeps));
            spParams.Add(new SqlParameter("@SelectedRights", selectedRights));
            // An empty or null system type, external id or unit is sent as DBNull.
            spParams.Add(new SqlParameter("@UserSystemType", string.IsNullOrEmpty(UserSystemType) ? DBNull.Value : (object)UserSystemType));
            spParams.Add(new SqlParameter("@ExternalUserId", string.IsNullOrEmpty(ExternalUserId) ? DBNull.Value : (object)ExternalUserId));
            spParams.Add(new SqlParameter("@UserSystemUnit", string.IsNullOrEmpty(UserSystemUnit) ? DBNull.Value : (object)UserSystemUnit));

            return DbClient.ExecuteNonQuery("dbo.spAX_Std_UserUpdate", spParams);
        }
        public static void DeleteUserGroup(int UserGroup_id)
        {
            var spParams = new List<SqlParameter>();

            spParams.Add(new SqlParameter("@UserGroup_id", UserGroup_id));

            // The procedure's result is discarded, so callers get no count back.
            DbClient.ExecuteNonQuery("dbo.spAX_Std_UserGroupDelete", spParams);
        }
        /// <summary>
        /// Sends both the user being removed and the replacement user, and returns the
        /// DbClient.ExecuteNonQuery result unchanged.
        /// </summary>
        public static int DeleteUser(int User_Id, int replaceUser_id)
        {
            var spParams = new List<SqlParameter>();

            spParams.Add(new SqlParameter("@User_Id", User_Id));
            spParams.Add(new SqlParameter("@ReplaceUser_id", replaceUser_id));

            return DbClient.ExecuteNonQuery("dbo.spAX_Std_UserDelete", spParams);
        }
        public static int CheckUserDelete(int User_Id)
        {
            //checks if user's found in tables to get access by user
            var spParams = new List<SqlParameter>();

            spParams.Add(new SqlParameter("@User_Id", User_Id));

            // The answer is whatever count DbClient.ExecuteNonQuery returns for the check
            // procedure.
            return DbClient.ExecuteNonQuery("dbo.spAX_Std_CheckUserDelete", spParams);
        }
        #endregion
        #region Menu favorite item

        /// <summary>
        /// Admin is sent alongside the group id, as in GetGroupRights.
        /// </summary>
        public static DataTable GetMenuItemsByUserGroupId(int UserGroup_id, bool Admin)
        {
            var spParams = new List<SqlParameter>
            {
                new SqlParameter("UserGroup_Id", UserGroup_id),
                new SqlParameter("Admin", Admin)
            };
            return DbClient.GetDataTable("dbo.spAX_Std_MenuFavoriteAllItemGet", spParams);
        }

        public static DataTable GetSelectedMenuItemsByUserId(int User_id)
        {
            var spParams = new List<SqlParameter>
            {
                new SqlParameter("User_Id", User_id)
            };
            return DbClient.GetDataTable("dbo.spAX_Std_MenuFavoriteSelectedItemGet", spParams);
        }

        #endregion

        #region Change password

        /// <summary>
        /// Updates user's password
        /// </summary>
        public static int UpadeUserPassword(int userId, string newPassword)
        {
            // The new password is sent exactly as given. Unlike CreateNewUser and UpdateUser, this
            // method does not call GetPasswordHash, so any hashing is left to the caller.
            var spParams = new List<SqlParameter>();
            spParams.Add(new SqlParameter("@User_Id", userId));
            spParams.Add(new SqlParameter("@NewPassword", newPassword));
            return DbClient.ExecuteNonQuery("dbo.spAX_Std_UserPasswordUpdate", spParams);
        }
        #endregion

        #region Password hash generator

        /// <summary>
        /// Computes MD5 over the UTF-16 (Encoding.Unicode) bytes of the lower-cased login followed
        /// by the password. So "Admin" and "admin" give the same hash, while the password keeps its
        /// case. A null login throws.
        /// </summary>
        public static string GetPasswordHash(string login, string pwd)
        {
            byte[] data = null;

            using (System.Security.Cryptography.MD5 md5Hash = System.Security.Cryptography.MD5.Create())
            {
                data = md5Hash.ComputeHash(System.Text.Encoding.Unicode.GetBytes(login.ToLower() + pwd));
            }

            System.Text.StringBuilder stringHash = new System.Text.StringBuilder();

            foreach (byte b in data)
            {
                // X2 writes each byte as two upper-case hex digits (for example, 10 becomes "0A"),
                // so the 16 MD5 bytes always give 32 characters.
                stringHash.Append(b.ToString("X2"));
            }

            return stringHash.ToString();
        }
        #endregion

        public static bool isUserAdmininstator(int UserId)
        {
            var spParams = new List<SqlParameter>();
            spParams.Add(new SqlParameter("@User_Id", UserId));
            // True when DbClient.ExecuteNonQuery returns more than zero for the check procedure.
            return DbClient.ExecuteNonQuery("dbo.spAX_Std_IsUserAdministrator", spParams) > 0;
        }

        public static int getClosestUserCollegueId(int UserId)
        {
            var spParams = new List<SqlParameter>();
            spParams.Add(new SqlParameter("@User_Id", UserId));
            // The colleague id is taken directly from the DbClient.ExecuteNonQuery result.
            return DbClient.ExecuteNonQuery("dbo.spAX_Std_GetClosestUserCollegueId", spParams);
        }

        public static DataTable GetUsersAll()
        {
            var getUsersAllResult = DbClient.GetDataTable("dbo.spAX_Std_UserGetAll");

            // Gives the same sorted list as GetUsersFiltered with an empty filter.
            return DbClient.SortDataInDataTable(getUsersAllResult, "TerminalPoint", "Name");
        }

        /// <summary>
        /// Checks if a user can use AXM
        /// </summary>
        /// <param name="groupIDs">IDs of all groups user included in</param>
        public static bool checkUserGroupsAXMAllowed(string groupIDs)
        {
            var spParams = new List<SqlParameter>();
            spParams.Add(new SqlParameter("@groupIDs", groupIDs));
            // The scalar must come back as an int; null or any other type makes the cast throw.
            // Any value above zero means allowed.
            return (int)DbClient.ExecuteScalar("spAX_Std_IsAXMForUserGroupsAllowed", spParams, CommandType.StoredProcedure, null) > 0;
        }
    }
}
