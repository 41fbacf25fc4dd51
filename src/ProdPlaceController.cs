/*
 * Static data access for production places: lookups, dropdown lists, insert, update and delete,
 * downtime-type links, module configuration and counts, each built as a SqlParameter list passed
 * to DbClient. Optional filters follow one convention: an id of zero or less, or an empty string,
 * means the parameter is not sent at all, so the procedure's defaults apply. Some methods chain:
 * GetProdplaceIds calls GetAllForDDL, which forwards to GetProdPlaces with the department id
 * turned into a string. Insert and Update build almost the same parameter list, and both send
 * threshold values only when they are non-zero.
 */
namespace SYNORA
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using PDT.BL.Common.Classes;
    using PDT.BL.Common.DB;
    using PDT.BL.Standard.Machines.Controller;

    public class ProdPlaceController : BaseController
    {
        /// <summary>
        /// With all defaults no parameter is added and dbo.ProdPlace_GetAll runs unfiltered.
        /// </summary>
        public static DataTable GetAll(string LoggedinOS = "", int OperatorStationId = 0, int departmentId = 0)
        {
            List<SqlParameter> pList = new List<SqlParameter>();
            if (!string.IsNullOrEmpty(LoggedinOS))
            {
                pList.Add(new SqlParameter("LoggedinOS", LoggedinOS));
            }

            if (OperatorStationId > 0)
            {
                pList.Add(new SqlParameter("OperatorStation_Id", OperatorStationId));
            }

            if (departmentId > 0)
            {
                pList.Add(new SqlParameter("DepartmentId", departmentId));
            }

            return DbClient.GetDataTable("dbo.ProdPlace_GetAll", pList);
        }

        public static DataTable GetAllForDDL(string LoggedinOS = "", int OperatorStationId = 0, int departmentId = 0)
        {
            // Arguments are reordered for GetProdPlaces and departmentId becomes a string, so a
            // department of 0 turns into "0", which GetProdPlaces drops; MultipleOrders stays 0
            // and is never sent from here.
            return GetProdPlaces(LoggedinOS, departmentId.ToString(), OperatorStationId);
        }

        public static DataRow GetById(int ID)
        {
            List<SqlParameter> pList = new List<SqlParameter>
            {
                new SqlParameter("Id", ID),
            };
            var dt = DbClient.GetDataTable("dbo.GetProdPlaceByID", pList);
            // Only the first row is returned; if the procedure finds no match the table is empty
            // and Rows[0] throws instead of returning null.
            return dt.Rows[0];
        }

        public static Dictionary<int, int> GetPPHasOmTasks(List<int> IDs)
        {
            // The ids travel as one comma-separated string, e.g. [3, 7] becomes "3,7"; an empty
            // list sends an empty string.
            List<SqlParameter> pList = new List<SqlParameter>()
            {
                new SqlParameter("@PPIDs", string.Join(",", IDs)),
            };
            DataTable dt = DbClient.GetDataTable("[dbo].[spAX_Std_GetPPHasOmTasks]", pList);
            // Each result row maps ID to Task_Count; ids the procedure does not return are simply
            // absent keys, and a repeated ID in the result makes ToDictionary throw.
            return dt.Select().ToDictionary(row => Convert.ToInt32(row["ID"]), row => Convert.ToInt32(row["Task_Count"]));
        }

        public static DataTable GetAttachedDTTypes(int ProdPlace_Id, bool AttachedOnly, int OS_Id = 0)
        {
            // All three parameters are always sent, so OS_Id 0 reaches the procedure as 0 rather
            // than being left out.
            List<SqlParameter> pList = new List<SqlParameter>
            {
                new SqlParameter("ProdPlace_Id", ProdPlace_Id),
                new SqlParameter("AttachedOnly", AttachedOnly),
                new SqlParameter("@OS_Id", OS_Id)
            };
            return DbClient.GetDataTable("dbo.GetProdPlaceDTTypes", pList);
        }

        /// <summary>
        /// The downtime types go as a single DTT_List string whose format is set by
        /// dbo.SaveProdPlaceDTTypes.
        /// </summary>
        public static DataTable SaveAttachedDTTypes(int ProdPlace_Id, string DTTypeList)
        {
            List<SqlParameter> pList = new List<SqlParameter>
            {
                new SqlParameter("ProdPlace_Id", ProdPlace_Id),
                new SqlParameter("DTT_List", DTTypeList)
            };
            return DbClient.GetDataTable("dbo.SaveProdPlaceDTTypes", pList);
        }

        /// <summary>
        /// Returns the int that DbClient.GetValue reads back from dbo.spProdPlaceInsert; ShowOrder
        /// and DtoNumber default to -1, meaning not given.
        /// </summary>
        public static int Insert(string Name, int OperatorStation_Id, string Description, int Color, string Notes, string UserId, double OPEfficiency, double ScrappedGoalKass, double ScrappedGoalSec, double GoalPrc, double OEEGoal, double TechnicalAvailability, double DelayCounter, double ShortDelayCounter, double FixedCT, double StartDelayCounter, double DelayAlarm, double ShortDelayAlarm, double StartDelayAlarm, double MachineHourCost, double DownTimeHourCost, int ShowOrder = -1, int DtoNumber = -1)
        {
            List<SqlParameter> pList = new List<SqlParameter>();
            pList.Add(new SqlParameter("@Name", Name));
            pList.Add(new SqlParameter("@OperatorStation_Id", OperatorStation_Id));
            pList.Add(new SqlParameter("@Description", Description));
            // A negative Color is stored as NULL, so -1 means no color; 0 and above pass through
            // unchanged.
            pList.Add(new SqlParameter("@Color", Color >= 0 ? Color : (object)DBNull.Value));
            pList.Add(new SqlParameter("@Notes", Notes));
            pList.Add(new SqlParameter("@UserId", UserId));
            pList.Add(new SqlParameter("@OPEfficiency", OPEfficiency));
            pList.Add(new SqlParameter("@ScrappedGoalKass", ScrappedGoalKass));
            pList.Add(new SqlParameter("@ScrappedGoalSec", ScrappedGoalSec));
            pList.Add(new SqlParameter("@GoalPrc", GoalPrc));
            pList.Add(new SqlParameter("@OEEGoal", OEEGoal));
            pList.Add(new SqlParameter("@MachineHourCost", MachineHourCost));
            pList.Add(new SqlParameter("@DownTimeHourCost", DownTimeHourCost));
            pList.Add(new SqlParameter("@TechnicalAvailability", TechnicalAvailability));
            // The timestamp is the server's local DateTime.Now, not a ZonedDateTime as in the
            // pallet and report code.
            pList.Add(new SqlParameter("@Now", DateTime.Now));
            // -1 is the unset marker, so ShowOrder and DtoNumber are left for the procedure to
            // fill when not given.
            if (ShowOrder != -1)
            {
                pList.Add(new SqlParameter("@ShowOrder", ShowOrder));
            }

            if (DtoNumber != -1)
            {
                pList.Add(new SqlParameter("@DTOnumber", DtoNumber));
            }

            // Counters, fixed cycle time and alarms are sent only when non-zero; an exact 0 is
            // omitted, so the procedure's handling of a missing parameter applies instead.
            if (DelayCounter != 0)
            {
                pList.Add(new SqlParameter("@DelayCounter", DelayCounter));
            }

            if (ShortDelayCounter != 0)
            {
                pList.Add(new SqlParameter("@ShortDelayCounter", ShortDelayCounter));
            }

            if (FixedCT != 0)
            {
                pList.Add(new SqlParameter("@FixedCT", FixedCT));
            }

            if (StartDelayCounter != 0)
            {
                pList.Add(new SqlParameter("@StartDelayCounter", StartDelayCounter));
            }

            if (DelayAlarm != 0)
            {
                pList.Add(new SqlParameter("@DelayAlarm", DelayAlarm));
            }

            if (ShortDelayAlarm != 0)
            {
                pList.Add(new SqlParameter("@ShortDelayAlarm", ShortDelayAlarm));
            }

            if (StartDelayAlarm != 0)
            {
                pList.Add(new SqlParameter("@StartDelayAlarm", StartDelayAlarm));
            }

            return DbClient.GetValue<int>("dbo.spProdPlaceInsert", pList, CommandType.StoredProcedure);
        }

        /// <summary>
        /// Unlike Insert, ShowOrder and DtoNumber are always sent here, so a -1 reaches the
        /// procedure as -1.
        /// </summary>
        public static bool Update(int ID, int OperatorStation_Id, string Name, string Description, int Color, string Notes, string UserId, double OPEfficiency, double ScrappedGoalKass, double ScrappedGoalSec, double GoalPrc, double OEEGoal, double TechnicalAvailability, double DelayCounter, double ShortDelayCounter, double FixedCT, double StartDelayCounter, double DelayAlarm, double ShortDelayAlarm, double StartDelayAlarm, int ShowOrder, int DtoNumber, double MachineHourCost, double DownTimeHourCost)
        {
            List<SqlParameter> pList = new List<SqlParameter>();
            pList.Add(new SqlParameter("@ProdPlace_Id", ID));
            pList.Add(new SqlParameter("@OperatorStation_Id", OperatorStation_Id));
            pList.Add(new SqlParameter("@Name", Name));
            pList.Add(new SqlParameter("@Description", Description));
            pList.Add(new SqlParameter("@Color", Color >= 0 ? Color : (object)DBNull.Value));
            pList.Add(new SqlParameter("@Notes", Notes));
            pList.Add(new SqlParameter("@UserId", UserId));
            pList.Add(new SqlParameter("@OPEfficiency", OPEfficiency));
            pList.Add(new SqlParameter("@ScrappedGoalKass", ScrappedGoalKass));
            pList.Add(new SqlParameter("@ScrappedGoalSec", ScrappedGoalSec));
            pList.Add(new SqlParameter("@GoalPrc", GoalPrc));
            pList.Add(new SqlParameter("@OEEGoal", OEEGoal));
            pList.Add(new SqlParameter("@MachineHourCost", MachineHourCost));
            pList.Add(new SqlParameter("@DownTimeHourCost", DownTimeHourCost));
            pList.Add(new SqlParameter("@TechnicalAvailability", TechnicalAvailability));
            pList.Add(new SqlParameter("@Now", DateTime.Now));
            pList.Add(new SqlParameter("@ShowOrder", ShowOrder));
            pList.Add(new SqlParameter("@DTOnumber", DtoNumber));
            // Same non-zero rule as in Insert: a value of exactly 0 is not sent.
            if (DelayCounter != 0)
            {
                pList.Add(new SqlParameter("@DelayCounter", DelayCounter));
            }

            if (ShortDelayCounter != 0)
            {
                pList.Add(new SqlParameter("@ShortDelayCounter", ShortDelayCounter));
            }

            if (FixedCT != 0)
            {
                pList.Add(new SqlParameter("@FixedCT", FixedCT));
            }

            if (StartDelayCounter != 0)
            {
                pList.Add(new SqlParameter("@StartDelayCounter", StartDelayCounter));
            }

            if (DelayAlarm != 0)
            {
                pList.Add(new SqlParameter("@DelayAlarm", DelayAlarm));
            }

            if (ShortDelayAlarm != 0)
            {
                pList.Add(new SqlParameter("@ShortDelayAlarm", ShortDelayAlarm));
            }

            if (StartDelayAlarm != 0)
            {
                pList.Add(new SqlParameter("@StartDelayAlarm", StartDelayAlarm));
            }

            // The procedure's returned value decides the result: positive gives true, zero or
            // negative gives false.
            return DbClient.GetValue<int>("dbo.spProdPlaceUpdate", pList, CommandType.StoredProcedure) > 0;
        }

        public static bool Delete(int ID)
        {
            List<SqlParameter> pList = new List<SqlParameter>();
            pList.Add(new SqlParameter("@ProdPlace_Id", ID));
            DbClient.ExecuteNonQuery("dbo.spProdPlaceDelete", pList);
            // True is returned whenever ExecuteNonQuery returns, whatever the affected row count;
            // only an exception signals failure.
            return true;
        }

        /// <summary>
        /// Both parameters are always sent, including an empty loggedInOs and an mdtType of 0.
        /// </summary>
        public static DataTable GetMDT(int MDTType = 0, string loggedInOs = "")
        {
            List<SqlParameter> pList = new List<SqlParameter>
             {
                 new SqlParameter("loggedInOs", loggedInOs),
                 new SqlParameter("mdtType", MDTType)
             };
            return DbClient.GetDataTable("[dbo].spAx_Std_ProdPlaceGetMDT", pList);
        }

        public static DataTable GetProdPlaces(string LoggedinOS = "", string LoggedInDepartment = "", int OperatorStationId = 0, int MultipleOrders = 0)
        {
            List<SqlParameter> pList = new List<SqlParameter>();
            if (!string.IsNullOrEmpty(LoggedinOS))
            {
                pList.Add(new SqlParameter("LoggedinOS", LoggedinOS));
            }

            if (OperatorStationId > 0)
            {
                pList.Add(new SqlParameter("OperatorStation_Id", OperatorStationId));
            }

            if (MultipleOrders > 0)
            {
                pList.Add(new SqlParameter("MultipleOrders", MultipleOrders));
            }

            // The department arrives as a string, so both empty and "0" mean no department filter,
            // matching how GetAllForDDL converts an int 0.
            if (!string.IsNullOrEmpty(LoggedInDepartment) && (LoggedInDepartment != "0"))
            {
                pList.Add(new SqlParameter("DepartmentId", LoggedInDepartment));
            }

            return DbClient.GetDataTable("dbo.ProdPlace_GetAllForDDL", pList);
        }

        public static DataTable GetAXSModuleConfiguration(string moduleType, int prodPlaceID)
        {
            List<SqlParameter> pList = new List<SqlParameter>();
            pList.Add(new SqlParameter("@ModuleType", moduleType));
            // The id is sent as a string, not as an int.
            pList.Add(new SqlParameter("@ProdPlaceId", prodPlaceID.ToString()));
            return DbClient.GetDataTable("spAx_std_GetAXSModuleConfiguration", pList);
        }

        /// <summary>
        /// Builds a comma list from the dropdown rows, e.g. ids 3, 7 and 9 become "3,7,9,", and
        /// TrimEnd removes the last comma; no rows gives an empty string.
        /// </summary>
        public static string GetProdplaceIds(string LoggedinOS = "")
        {
            var ProdPlaces = GetAllForDDL(LoggedinOS);
            string IDs = "";
            foreach (DataRow pp in ProdPlaces.Rows)
            {
                IDs = IDs + pp["ProdPlace_Id"]?.ToString() + ",";
            }
            return IDs.TrimEnd(',');
        }

        /// <summary>
        /// Runs the count procedure with no parameters.
        /// </summary>
        public static int GetProdPlaceCount() => DbClient.GetValue<int>("[dbo].[spAx_Std_GetProdPlaceCount]");

        public static int? GetPpIdByOsId(int osId)
        {
            List<SqlParameter> pList = new List<SqlParameter>()
            {
                new SqlParameter("@Os_id", osId),
            };

            int result = DbClient.GetValueOrDefault<int>("dbo.spAx_Std_ProdplaceGetByOsId", pList, CommandType.StoredProcedure);
            // A result of 0 is read as not found and turned into null, so a prod place whose id
            // really is 0 would also come back as null.
            return result == 0 ? (int?)null : result;
        }

        public static int GetConnectedToPpOTCount(int ppId)
        {
            List<SqlParameter> pList = new List<SqlParameter>()
                {
                new SqlParameter("@ppId", ppId),
                };
            // Returns whatever GetValueOrDefault yields for the connected count of this prod
            // place.
            return DbClient.GetValueOrDefault<int>("dbo.spAx_Std_GetConnectedToPpOTCount", pList, CommandType.StoredProcedure);
        }
    }
}
