/*
 * Reads and writes operator station data and related settings by calling SQL Server stored
 * procedures, plus two inline queries, through the shared DbClient helper. Each method builds its
 * own SqlParameter list and returns the raw DataTable, DataRow or scalar. Optional filters follow
 * one pattern: a parameter is added only when its value is set, so an empty string, zero or the
 * text "0" leaves the procedure's own default in force. A few methods build on others: GetAll
 * forwards to GetOperatorStations, and GetOSNameById reads through GetById. No state is kept
 * between calls, and every method is static.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using BRATAFEN.BL.Common.DB;
using BRATAFEN.BL.Standard.Machines;
using BRATAFEN.Data;

namespace SYNORA
{
    public class OperatorStationController : BaseController
    {
        /// <summary>
        /// Lightweight projection of one station row, filled by Row2EntityWithPermission from the
        /// OperatorStation_Id, Name and SortOrderNo columns.
        /// </summary>
        public class OperatorStationEntity
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public int SortOrder { get; set; }
        }


        /// <summary>
        /// Maps one result row to a permission flag and an entity. The direct (int) casts throw
        /// InvalidCastException if a column holds DBNull or a non-int type. The flag is true only
        /// for exactly 1, so 0, 2 or -1 all give false. A DBNull Name becomes an empty string,
        /// since DBNull.ToString returns empty.
        /// </summary>
        private static (bool hasPermission, OperatorStationEntity) Row2EntityWithPermission(DataRow row)
        {
            var hasPermission = (int)row["UserHasPermissions"] == 1;
            return (
                hasPermission,
                new OperatorStationEntity
                {
                    Id = (int)row["OperatorStation_Id"],
                    SortOrder = (int)row["SortOrderNo"],
                    Name = row["Name"].ToString()
                });
        }

        /// <summary>
        /// Returns every station the procedure yields for the user, each paired with that user's
        /// permission flag, in the procedure's row order. The default depId "0" means no department
        /// filter, and the depId parameter is then left out. A null or empty table gives an empty
        /// list, never null.
        /// </summary>
        public static List<(bool hasPermission, OperatorStationEntity operatorStation)> GetAllByDepartmentIdsAndUserId(int userId, string depId = "0")
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("userId", userId),
            };
            if (depId != "0")
            {
                parameters.Add(new SqlParameter("depId", depId));
            }

            var dt = DbClient.GetDataTable("dbo.spAX_Std_GetOsesByDepartmentIdAndUserId", parameters);
            if (dt == null || dt.Rows.Count == 0) return new List<(bool hasPermission, OperatorStationEntity operatorStation)>();
            // Select() with no filter returns all rows as an array, and each row is mapped through
            // Row2EntityWithPermission.
            return dt.Select().Select(Row2EntityWithPermission).ToList();
        }

        /// <summary>
        /// Summary in additional selection criteria
        /// LOG-3125 OS Select Improvements
        /// </summary>
        public static DataTable GetAll(string LoggedinOS = "", int prodPlaceId = 0, int departmentId = 0)
        {                        
            // The int department id is passed as text, and GetOperatorStations drops it when it is
            // "0", so departmentId 0 means no filter. The argument order differs from this
            // method's own signature, with department before production place.
            return GetOperatorStations(LoggedinOS, departmentId.ToString(), prodPlaceId);
        }

        /// <summary>
        /// Uses the same filters as GetOperatorStations but calls the drop-down procedure, and the
        /// department stays an int. A null or empty station string and any id of zero or below are
        /// left out, e.g. ("", 5, 0) sends only ProdPlaceId = 5.
        /// </summary>
        public static DataTable GetAllForDDL(string LoggedinOS = "",int prodPlaceId = 0, int departmentId = 0)
        {
            var parameters = new List<SqlParameter>();
            
            if (!string.IsNullOrEmpty(LoggedinOS))
            {
                parameters.Add(new SqlParameter("LoggedinOS", LoggedinOS));
            }

            if (prodPlaceId > 0)
            {
                parameters.Add(new SqlParameter("ProdPlaceId", prodPlaceId));
            }

            if (departmentId > 0)
            {
                parameters.Add(new SqlParameter("DepartmentId", departmentId));
            }

            return DbClient.GetDataTable("dbo.OperatorStation_GetAllForDDL", parameters);
        }


        /// <summary>
        /// Returns the first row of the lookup. When no row comes back, Rows[0] throws
        /// IndexOutOfRangeException rather than returning null, so callers such as GetOSNameById
        /// need an existing id.
        /// </summary>
        public static DataRow GetById(int ID)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("Id", ID)
            };

            var dt = DbClient.GetDataTable("dbo.GetOperatorStationByID", parameters);
            return dt.Rows[0];
        }

        /// <summary>
        /// Unlike the other filters here, Department_Id is always sent, with 0 when not given.
        /// AttachedOnly is passed straight to the procedure.
        /// </summary>
        public static DataTable GetAttachedScrapTypes(int Id, bool AttachedOnly, int Dep_Id = 0)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@OperatorStation_Id", Id),
                new SqlParameter("@AttachedOnly", AttachedOnly),
                new SqlParameter("@Department_Id", Dep_Id)                
            };

            return DbClient.GetDataTable("dbo.spAX_Std_ScrapType_OperatorStation_Get", parameters);
        }

        /// <summary>
        /// Stores the scrap types for a station in one call, with the whole list as a single string
        /// argument. Any exception is caught and turned into false, so the caller gets no error
        /// details, and true only means the call completed.
        /// </summary>
        public static bool SaveAttachedScrapTypes(int Id, string ScrapTypeList)
        {            
            try
            {
                var parameters = new List<SqlParameter>
                {
                    new SqlParameter("@OperatorStation_Id", Id),
                    new SqlParameter("@ST_List", ScrapTypeList)
                };

                DbClient.ExecuteNonQuery("dbo.spAX_Std_ScrapType_OperatorStation_Insert", parameters);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates a station and returns the int scalar read back from the insert procedure through
        /// GetValueOrDefault. Calendar ids of 0 or less and negative colors are sent as DBNull, so
        /// color 0 is kept as a real value while calendar 0 means none. A null serverId falls back
        /// to 1, and the two external ids are added only when non-empty.
        /// </summary>
        public static int Insert(
            string name,
            int departmentId,
            string description,
            int calendarId,
            int color,
            string notes,
            object serverId,
            bool manualOrderHandle,
            bool enableDataImport,
            bool enableDataExport,
            string impMachineId,
            MultipleOrderState multipleOrders,
            bool useStartCounter,
            string unit,
            string maintSysExternalID,
            bool isTaktUsed)
        {
            List<SqlParameter> parameters = new List<SqlParameter>
            {
                new SqlParameter("@Name", name),
                new SqlParameter("@Department_Id", departmentId),
                new SqlParameter("@Description", description),
                new SqlParameter("@Calendar_Id", calendarId > 0 ? (object)calendarId : DBNull.Value),
                new SqlParameter("@Color", color >= 0 ? (object)color : DBNull.Value),
                new SqlParameter("@Notes", notes),
                new SqlParameter("@Server_Id", serverId ?? 1),
                new SqlParameter("@ManualOrderHandle", manualOrderHandle),
                new SqlParameter("@EnableDataImport", enableDataImport),
                new SqlParameter("@EnableDataExport", enableDataExport),
                new SqlParameter("@MultipleOrders", (int) multipleOrders),
                new SqlParameter("@UseStartCounter", useStartCounter),
                new SqlParameter("@Unit", unit),
                new SqlParameter("@isTaktUsed", isTaktUsed),
            };
            if (!string.IsNullOrEmpty(impMachineId))
            {
                parameters.Add(new SqlParameter("@ImpMachineId", impMachineId));
            }
            if (!string.IsNullOrEmpty(maintSysExternalID))
            {
                parameters.Add(new SqlParameter("@MaintSysExternalID", maintSysExternalID));
            }

            return DbClient.GetValueOrDefault<int>("dbo.spOperatorStationInsert", parameters);
        }

        /// <summary>
        /// Mirrors Insert with the station id first, but serverId is a plain int that is always
        /// sent as given, with no fallback. Success means the procedure's int scalar is above zero,
        /// read through GetValue rather than GetValueOrDefault.
        /// </summary>
        public static bool Update(
            int id,
            int departmentId,
            string name,
            string description,
            int calendarId,
            int color,
            string notes,
            int serverId,
            bool manualOrderHandle,
            bool enableDataImport,
            bool enableDataExport,
            string impMachineId,
            MultipleOrderState multipleOrders,
            bool useStartCounter,
            string unit,
            string maintSysExternalID,
            bool isTaktUsed)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@OperatorStation_Id", id),
                new SqlParameter("@Department_Id", departmentId),
                new SqlParameter("@Name", name),
                new SqlParameter("@Description", description),
                new SqlParameter("@Calendar_Id", calendarId > 0 ? (object)calendarId : DBNull.Value),
                new SqlParameter("@Color", color >= 0 ? (object)color : DBNull.Value),
                new SqlParameter("@Notes", notes),
                new SqlParameter("@Server_Id", serverId),
                new SqlParameter("@ManualOrderHandle", manualOrderHandle),
                new SqlParameter("@EnableDataImport", enableDataImport),
                new SqlParameter("@EnableDataExport", enableDataExport),
                new SqlParameter("@MultipleOrders", (int)multipleOrders),
                new SqlParameter("@UseStartCounter", useStartCounter),
                new SqlParameter("@Unit", unit),
                new SqlParameter("@isTaktUsed", isTaktUsed)
            };
            if (!string.IsNullOrEmpty(impMachineId))
            {
                parameters.Add(new SqlParameter("@ImpMachineId", impMachineId));
            }
            if (!string.IsNullOrEmpty(maintSysExternalID))
            {
                parameters.Add(new SqlParameter("@MaintSysExternalID", maintSysExternalID));
            }
            return DbClient.GetValue<int>("dbo.spOperatorStationUpdate", parameters) > 0;
        }

        /// <summary>
        /// Returns true once ExecuteNonQuery returns, so the result does not show whether a row
        /// existed.
        /// </summary>
        public static bool Delete(int ID)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@OperatorStation_Id", ID)
            };

            DbClient.ExecuteNonQuery("dbo.spOperatorStationDelete", parameters);
            return true;
        }

        /// <summary>
        /// Depends on GetById, so an unknown id throws, and a DBNull name yields an empty string.
        /// </summary>
        public static string GetOSNameById(int id)
        {
            var row = GetById(id);
            return row["Name"].ToString();
        }

        public static bool IsVeryLongByOrder(int orderId)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@OrderId", orderId),
            };
            const string s = @"select os.TooLong from Orders o 
            join OperatorStation os on os.OperatorStation_Id = o.OperatorStation_Id 
            where o.Order_ID = @OrderId";
            return DbClient.GetValueOrDefault<bool>(s, parameters, CommandType.Text);
        }

        public static DataTable GetOSsWithPresentOrder(string logedInOs)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@LogedInOs", logedInOs),
            };
            return DbClient.GetDataTable("dbo.spAX_Std_OperatorStationGetWithPresentOrder", parameters);
        }

        /// <summary>
        /// Gets the local printer path for the operator station of the order
        /// </summary>
        /// <param name="orderId">Order Id</param>
        /// <returns>Printer path</returns>
        public static string GetPrinterPathByOrder(int orderId)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@OrderId", orderId)
            };

            // ISNULL turns a stored NULL path into '' and TOP 1 limits the result to one value.
            // The ?? below turns any null result, such as no matching order, into an empty string,
            // so callers always get a string.
            var query =
                "select TOP 1 isnull(os.PrinterPath, '') from Orders o join OperatorStation os on os.OperatorStation_Id = o.OperatorStation_Id where o.Order_ID = @OrderId";
            return DbClient.GetValueOrDefault<string>(query, parameters, CommandType.Text) ?? string.Empty;
        }

        /// <summary>
        /// Uses the same depId convention as GetAllByDepartmentIdsAndUserId, but returns the raw
        /// table instead of mapped entities.
        /// </summary>
        public static DataTable GetByUser(int userId, string depId = "0")
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("userId", userId),
            };

            if (depId != "0")
            {
                parameters.Add(new SqlParameter("depId", depId));
            }

            return DbClient.GetDataTable("dbo.spAX_Std_OperatorStation_GetByUser", parameters);
        }

        public static DataTable GetLoggedInOSWithOrdersTable(string LoggedInOS)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("LoggedInOS", LoggedInOS),
            };

            return DbClient.GetDataTable("dbo.spAX_STD_OperatorStation_GetByPlannedOrders", parameters);
        }

        /// <summary>
        /// Stores the user's current station, department and site selection plus the AllOS flag.
        /// Null strings are replaced by empty strings first, so each parameter carries a value.
        /// Always returns true once the call returns.
        /// </summary>
        public static bool SaveLoggedInOS(int User_ID, string LoggedInOS, string LoggedInDp, string LoggedInSite, bool AllOS)
        {
            if (LoggedInOS == null) LoggedInOS = string.Empty;
            if (LoggedInDp == null) LoggedInDp = string.Empty;
            if (LoggedInSite == null) LoggedInSite = string.Empty;

            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@LoggedInOS", LoggedInOS),
                new SqlParameter("@LastLoggedInDp", LoggedInDp),
                new SqlParameter("@LastLoggedInSite", LoggedInSite),
                new SqlParameter("@userId", User_ID),
                new SqlParameter("@AllOS", AllOS)
            };
            DbClient.ExecuteNonQuery("dbo.spAx_Std_SaveLoggedInOS", parameters);

            return true;
        }

        /// <summary>
        /// Central lookup behind GetAll. The department is a string and is skipped when null, empty
        /// or "0". For example, GetAll("", 0, 4) arrives here as ("", "4", 0) and sends only
        /// DepartmentId = "4".
        /// </summary>
        public static DataTable GetOperatorStations(string LoggedinOS = "", string LoggedinDepartment = "",int prodPlaceId = 0)
        {
            var parameters = new List<SqlParameter>();

            if (!string.IsNullOrEmpty(LoggedinOS))
            {
                parameters.Add(new SqlParameter("LoggedinOS", LoggedinOS));
            }

            if (prodPlaceId > 0)
            {
                parameters.Add(new SqlParameter("ProdPlaceId", prodPlaceId));
            }

            if (!string.IsNullOrEmpty(LoggedinDepartment) && LoggedinDepartment != "0")
            {
                parameters.Add(new SqlParameter("DepartmentId", LoggedinDepartment));
            }

            return DbClient.GetDataTable("dbo.OperatorStation_GetAll", parameters);
        }

        public static DataTable GetOSUnionPP(int user_id = 0, string LoggedInDepartment = "")
        {
            var parameters = new List<SqlParameter>();
            if (user_id != 0)
            {
                parameters.Add(new SqlParameter("@User_id", user_id));
            }
            if (!string.IsNullOrEmpty(LoggedInDepartment))
            {
                parameters.Add(new SqlParameter("@DepartmentIds", LoggedInDepartment));
            }

            return DbClient.GetDataTable("[dbo].[spAX_Std_GetOSUnionPP]", parameters);
        }

        public static int GetOSIdByPPId(int ProdPlace_Id)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@ProdPlace_Id", ProdPlace_Id)
            };

            // The id is read as an int through GetValue, not GetValueOrDefault.
            return DbClient.GetValue<int>("dbo.sp_Ax_Std_GetOSIdByPPId", parameters);
        }

        /// <summary>
        /// Returns the first row, converted implicitly to the collection type, or a new empty
        /// collection when no row exists, so callers never receive null for an empty result.
        /// </summary>
        public static Common.NamedObjectCollection GetOS(int Os_Id)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@OperatorStation_Id", Os_Id)
            };
            DataTable dt = DbClient.GetDataTable("dbo.sp_Ax_Std_GetOS", parameters);
            return dt.Rows.Count == 0 ? new Common.NamedObjectCollection() : dt.Rows[0];
        }

        public static string CheckIfOsesHaveImpMachineID(string ImpMachineID, int Os_Id = -1) // -1 is used when a new os is added. because an os always has an id greater than zero.
        {
            var parameters = new List<SqlParameter>()
            {
                new SqlParameter("@Os_Id", Os_Id),
                new SqlParameter("@ImpMachineID", ImpMachineID)
            };
            // The id is always sent, -1 included. A null result becomes an empty string, so an
            // empty return means the procedure gave back nothing.
            return DbClient.GetValueOrDefault<string>("dbo.sp_Ax_Std_GetOSByImpMachineID", parameters) ?? string.Empty;
        }
    }
}
