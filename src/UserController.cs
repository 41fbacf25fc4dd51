/*
 * Static data-access helpers for user records, logins and sessions. Most methods put their
 * arguments into a SqlParameter list and hand it to DbClient, which runs a stored procedure, a
 * scalar or table-valued function, or inline SQL. The method then turns the returned DataTable or
 * value into a string, list, flag or object. The class declares no fields apart from two
 * constants, which are compared with the origin type read by getUserOriginSystemType. Login,
 * logout and session methods pass DateTime.Now from the application server rather than letting the
 * database pick its own time. LoginUser hands back the id that LogoutUser later expects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.VisualBasic;
using NodaTime;
using PDT.BL.AXS.Managers.UserRights;
using PDT.BL.Common.Classes;
using PDT.BL.Common.DB;
using PDT.BL.Common.Extensions;

namespace SYNORA
{
    public class UserController : BaseController
    {
        /// <summary>
        /// Matched against getUserOriginSystemType's result with ordinary string equality, so the
        /// stored value must be exactly "AD" or "PDT", in that case.
        /// </summary>
        public const string SystemTypeAD = "AD";
        public const string SystemTypePDT = "PDT";

        public static DataTable GetForDropDown()
        {
            return DbClient.GetDataTable("dbo.GetUsersForDropDown");
        }

        public static DataTable GetAllUsersForDropDown()
        {
            return DbClient.GetDataTable("dbo.spAX_Std_GetUsersForDropDownListBox");
        }

        /// <summary>
        /// Appends each Email followed by ";", so the result keeps a trailing separator: rows "a@x"
        /// and "b@x" give "a@x;b@x;". A DBNull email adds a bare ";", and an empty table gives "".
        /// </summary>
        public static string GetAllUsersEmails()
        {
            var usersEmails = DbClient.GetDataTable("dbo.spAX_Std_GetUserEmails");
            var emails = "";
            foreach (DataRow dr in usersEmails.Rows)
                emails += dr["Email"] + "" + ";";
            return emails;
        }

        public static string GetUserPrinterPath(string User_Id)
        {
            var parameters = new List<SqlParameter> {new SqlParameter("@User_Id", User_Id)};
            var PrinterDataTable = DbClient.GetDataTable("[dbo].[spAX_Cust_Jaldator_UsersPrinterPathGet]", parameters);
            string PathName = null;
            // Returns null when there is no table or no row, but "" when the row exists and
            // PrinterPath is DBNull, so callers can tell a missing record from an empty path. Only
            // the first row is read.
            if (PrinterDataTable != null && PrinterDataTable.Rows.Count > 0)
                PathName = (Information.IsDBNull(PrinterDataTable.Rows[0]["PrinterPath"])
                    ? ""
                    : PrinterDataTable.Rows[0]["PrinterPath"]).ToString();
            return PathName;
        }

        public static UserLanguageCulture GetUserLanguageCulture(string User_Id)
        {
            var parameters = new List<SqlParameter> {new SqlParameter("@User_Id", User_Id)};
            var Datatable = DbClient.GetDataTable("[dbo].[spAX_Std_UsersLanguageGet]", parameters);
            // Returned even when the procedure finds no row; in that case Language and Culture are
            // not assigned here. DBNull columns become "".
            var LanguageCulture = new UserLanguageCulture();
            if (Datatable != null && Datatable.Rows.Count > 0)
            {
                LanguageCulture.Language = (Information.IsDBNull(Datatable.Rows[0]["Language"])
                    ? ""
                    : Datatable.Rows[0]["Language"]).ToString();
                LanguageCulture.Culture = (Information.IsDBNull(Datatable.Rows[0]["Culture"])
                    ? ""
                    : Datatable.Rows[0]["Culture"]).ToString();
            }

            return LanguageCulture;
        }

        public static void SaveUserLanguageCulture(string User_Id, UserLanguageCulture LanguageCulture)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@User_Id", User_Id));
            parameters.Add(new SqlParameter("@Language", LanguageCulture.Language));
            parameters.Add(new SqlParameter("@Culture", LanguageCulture.Culture));
            DbClient.ExecuteNonQuery("[dbo].[spAX_Std_UsersLanguageSave]", parameters);
        }

        /// <summary>
        /// The plain password is hashed with the username before it is sent, so the procedure
        /// compares hashes. An empty Domain is sent as DBNull, and so is SystemType ad; any other
        /// enum value is sent by its name. When no row matches, Validated stays false and null is
        /// returned rather than an empty list.
        /// </summary>
        public static List<User> ValidateUser(string Username, string PWD, out bool Validated, string Domain = "",
            UserSystemType SystemType = UserSystemType.ad)
        {
            Validated = false;
            PWD = UserRightController.GetPasswordHash(Username, PWD);

            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("userName", Username));
            parameters.Add(new SqlParameter("password", PWD));
            parameters.Add(new SqlParameter("domain", string.IsNullOrEmpty(Domain) ? (object)DBNull.Value : Domain));
            parameters.Add(new SqlParameter("SystemType", SystemType == UserSystemType.ad ? (object)DBNull.Value : SystemType.ToString()));
            var Users = DbClient.GetDataTable("dbo.spAX_STD_Users_Validate", parameters);
            if (Users.Rows.Count > 0)
            {
                Validated = true;
                return User.FromDataTable(Users);
            }

            return null;
        }

        /// <summary>
        /// Same lookup and result contract as ValidateUser, but without a password: matching uses
        /// only the name and the optional domain.
        /// </summary>
        public static List<User> ValidateUserByName(string Username, out bool Validated, string Domain = "")
        {
            Validated = false;

            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("userName", Username));
            parameters.Add(new SqlParameter("domain", string.IsNullOrEmpty(Domain) ? (object)DBNull.Value : Domain));
            var Users = DbClient.GetDataTable("dbo.spAX_STD_Users_ValidateByName", parameters);
            if (Users.Rows.Count > 0)
            {
                Validated = true;
                return User.FromDataTable(Users);
            }

            return null;
        }

        public static DataTable GetLoginInfo(int User_Id, DateTime Day)
        {
            // Drops the time of day, so the range runs from that day's midnight to the next
            // midnight. For example, 15:40 on any day becomes 00:00 of that day, with 00:00 of the
            // following day as todate.
            var s_Day = new DateTime(Day.Year, Day.Month, Day.Day);
            var parameters = new List<SqlParameter>() {new SqlParameter("userid", User_Id)};
            parameters.Add(new SqlParameter("fromdate", s_Day));
            parameters.Add(new SqlParameter("todate", s_Day.AddDays(1)));
            parameters.Add(new SqlParameter("now", DateTime.Now));
            return DbClient.GetDataTable("[dbo].[spUserOSWorkTimePeriod]", parameters);
        }

        public static int GetWorkTimeByPeriod(int User_Id, DateTime Start_Date, DateTime End_Date)
        {
            var parameters = new List<SqlParameter>() {new SqlParameter("userid", User_Id)};
            parameters.Add(new SqlParameter("fromdate", Start_Date));
            parameters.Add(new SqlParameter("todate", End_Date));
            parameters.Add(new SqlParameter("now", DateTime.Now));
            var dTable = DbClient.GetDataTable("[dbo].[spUserWorkTimePeriod]", parameters);
            var work_Hours = 0;
            // Yields 0 when there is no row or the column is DBNull. The unboxing cast requires
            // the column to hold an Int32 exactly; any other numeric type throws
            // InvalidCastException.
            if (dTable.Rows.Count > 0 && dTable.Rows[0] != null && !Information.IsDBNull(dTable.Rows[0]["periodWhours"]))
                work_Hours = (int) dTable.Rows[0]["periodWhours"];
            return work_Hours;
        }
        

        public static DateTime GetLoginTimeFirst(int user_id)
        {
            var parameters = new List<SqlParameter>() {new SqlParameter("userId", user_id)};
            // Ascending order plus TOP 1 selects the user's earliest recorded login across all
            // stations.
            var selectSql = @"SELECT TOP 1 logintime from opstationlogin where user_Id = @userId ORDER BY logintime ASC";
            return DbClient.GetValueOrDefault<DateTime>(selectSql, parameters);
        }

        public static string LoadCustomOSConfig(int User_ID)
        {
            var parameters = new List<SqlParameter> {new SqlParameter("User_Id", User_ID)};
            return DbClient.GetValue<string>("SELECT [dbo].[fn_GetCustomOsConfig](@User_Id)", parameters);
        }

        public static void SaveCustomOSConfig(int User_ID, string CustomOS)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@User_Id", User_ID));
            // Null and empty input are both sent as an empty string, so this call never passes
            // NULL for the selection.
            parameters.Add(new SqlParameter("@OsSelection", string.IsNullOrEmpty(CustomOS) ? string.Empty : CustomOS));
            DbClient.ExecuteNonQuery("[dbo].[UpdateCustomOsConfig]", parameters);
        }

        public static DataTable GetUserLoggedInDays(int user_Id)
        {
            var parameters = new List<SqlParameter> {new SqlParameter("@User_Id", user_Id)};
            // Table-valued function, so it is queried with SELECT * as text and every column it
            // returns is passed through.
            return DbClient.GetDataTable("SELECT * from [dbo].[fn_GetUserLoggedInDays](@User_Id)",
                parameters, CommandType.Text);
        }


        public static bool LoginUser(int userId, int osId, out int opStLoginId)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@userId", userId));
            parameters.Add(new SqlParameter("@osId", osId));
            parameters.Add(new SqlParameter("now", DateTime.Now));
            // Output parameter filled by the procedure; its Value is read only after
            // ExecuteNonQuery returns. The (int) cast throws if the procedure leaves it DBNull.
            var sqlParameter = new SqlParameter("opStLoginId", DbType.Int32);
            sqlParameter.Direction = ParameterDirection.Output;
            parameters.Add(sqlParameter);
            DbClient.ExecuteNonQuery("[dbo].[spLoginUserToOpStation]", parameters);
            opStLoginId = (int)sqlParameter.Value;
            // Always true when no exception is thrown; database failures surface only as
            // exceptions.
            return true;
        }

        public static bool LogoutUser(int opStLoginId, string reason, string sessionId)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("opStLoginId", opStLoginId));
            parameters.Add(new SqlParameter("LogOutType", reason));
            parameters.Add(new SqlParameter("Now", DateTime.Now));
            parameters.Add(new SqlParameter("SessionId", sessionId));
            DbClient.ExecuteNonQuery("[dbo].[spLogOutUser]", parameters);

            // Written only after the procedure call succeeds, so a failed logout leaves no log
            // line.
            Log.Info($"Logout: sessionid {sessionId}. {reason}");

            return true;
        }
        public static void SaveUserSession(string sessionValue,string SessionId)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@SessionValue", sessionValue));
            parameters.Add(new SqlParameter("@SessionId", SessionId));
            parameters.Add(new SqlParameter("@Now", DateTime.Now));
            DbClient.ExecuteNonQuery("[dbo].[spAX_Std_UsersSessionSave]", parameters);
        }
        public static void UpdateUserSessionLastAccess(List<string> SessionIds)
        {
            var parameters = new List<SqlParameter>();
            // Sends all ids as one comma-separated string: ["a","b"] becomes "a,b", and an empty
            // list becomes "".
            parameters.Add(new SqlParameter("@SessionIds", string.Join(",", SessionIds)));
            parameters.Add(new SqlParameter("@Now", DateTime.Now));
            DbClient.ExecuteNonQuery("[dbo].[spAX_Std_UpdateUserSessionsLastAccess]", parameters);
        }

        public static List<String> DeleteOldUserSessions(TimeSpan maxInactivityTime)
        {
            var parameters = new List<SqlParameter>();
            // TotalMinutes is a double and keeps fractions; 90 seconds is sent as 1.5.
            parameters.Add(new SqlParameter("@inactivityTimeInMinutes", maxInactivityTime.TotalMinutes));
            parameters.Add(new SqlParameter("@Now", DateTime.Now));
            DataTable dtSessionIds=DbClient.GetDataTable("[dbo].[spAX_Std_DeleteOldUserSessions]", parameters);
            if (dtSessionIds == null) return null;
            // Reads the SessionId of each returned row. A DBNull SessionId makes the string cast
            // throw. A null table gives null, whereas an empty table gives an empty list.
            return dtSessionIds.Select().Select(r => (string)r["SessionId"]).ToList();
        }
        public static DataTable LoadUserSession(string SessionId)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@SessionId", SessionId));
            // Passes the current time along with the id.
            parameters.Add(new SqlParameter("@Now", DateTime.Now));
            return DbClient.GetDataTable("[dbo].[spAX_Std_UserGetFromSession]", parameters);
        }

        public static bool IsUserAdmin(int userId)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@user_Id", userId));
            // The function's scalar result is converted to bool by DbClient.GetValue.
            return DbClient.GetValue<bool>("select [dbo].[fnAX_Std_Users_CheckIfAdminUser](@user_id)",parameters);
        }

        public static string getUserOriginSystemType(int userId)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@user_Id", userId));
            DataTable dt = DbClient.GetDataTable("[dbo].[spAX_Std_getUserOriginSystemType]", parameters);
            // No row yields "", which matches neither constant, so IsUserFromPDT and IsUserFromAD
            // both return false for an unknown user.
            if (dt.Rows.Count == 0) return "";
            return dt.Rows[0]["UserSystemType"].ToString();
        }
        public static bool IsUserFromPDT(int userId)
        {
            // Each of these checks makes its own database call; testing both PDT and AD costs two
            // round trips.
            return getUserOriginSystemType(userId)==SystemTypePDT;
        }  
        public static bool IsUserFromAD(int userId)
        {
            return getUserOriginSystemType(userId)==SystemTypeAD;
        }

        public static List<User> getUsersList()
        {
            DataTable dt = DbClient.GetDataTable("[dbo].[spAX_Std_getUsersList]");
            // A null table yields an empty list here, unlike the validate methods, which return
            // null.
            if (dt != null) return User.FromDataTable(dt);
            return new List<User>();
        }

        public static string GetUserName(int User_ID)
        {
            var parameters = new List<SqlParameter> {new SqlParameter("User_Id", User_ID)};
            // Inline parameterized query returning the single UserName value for the id.
            return DbClient.GetValue<string>("SELECT UserName FROM Users WHERE User_Id = @User_Id",
                parameters);
        }

        public static List<int> GetUserGroupIdsForUser(int User_Id)
        {
            var parameters = new List<SqlParameter> {new SqlParameter("User_Id", User_Id)};
            var dt = DbClient.GetDataTable("SELECT UserGroup_Id FROM Users_UserGroups WHERE User_Id = @User_Id",
                parameters, CommandType.Text);
            // Select() with no filter returns every row, mapped to its group id; the cast requires
            // an Int32 column.
            return dt.Select().Select(row => (int)row["UserGroup_Id"]).ToList();
        }

        public static bool IsUserExisting(string user)
        {
            var parameters = new List<SqlParameter> {new SqlParameter("Username", user)};
            var dt = DbClient.GetDataTable("SELECT User_Id FROM Users WHERE UserName = @Username", parameters, CommandType.Text);
            // If Rows were null, the lifted comparison null > 0 would be false; a null dt itself
            // would still throw.
            return dt.Rows?.Count > 0;
        }
    }
}
