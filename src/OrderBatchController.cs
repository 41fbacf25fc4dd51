/*
 * Wraps the order batch stored procedures: each static method packs its arguments into parameters
 * with the tuple helpers As and Pass and hands them to DbClient, returning a DataTable, a scalar
 * or nothing. Times are supplied by the caller and never read from a clock here. NodaTime
 * ZonedDateTime values are turned into plain DateTime before they reach the database, and results
 * are zoned again with the caller's zone. IsExportedOrderBatch is the only method that catches
 * exceptions; the others let errors from DbClient propagate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using NodaTime;
using BRATAFEN.BL.Common.DB;
using BRATAFEN.BL.Common.Extensions;
using BRATAFEN.BL.Standard.Machines;
using BRATAFEN.Data;

namespace SYNORA
{
    public class OrderBatchController : BaseController
    {
        public static DataTable OrderBatchGet(int order_id)
        {
            return DbClient.GetDataTable("dbo.spAX_Std_OrderBatchGet",
                ("OrderId", order_id).Pass());
        }

        /// <summary>
        /// Takes only the order id, like OrderBatchGet, but calls a separate procedure.
        /// </summary>
        public static DataTable OrderBatchGetActive(int order_id)
        {
            return DbClient.GetDataTable("dbo.spAX_Std_OrderBatch_GetActive",
                ("OrderId", order_id).Pass());
        }

        /// <summary>
        /// The timestamp is the caller's now, so the procedure works with the same time the caller
        /// used. All amounts are doubles passed unchanged.
        /// </summary>
        public static void ApproveAmount(int orderId, double approved, double weight, double scrapped, double fixtureWeight, int User_Id, DateTime now)
        {
            var parameters = (
                ("OrderId", orderId).As(),
                ("approved", approved).As(),
                ("weight", weight).As(),
                ("scrapped", scrapped).As(),
                ("fixtureWeight", fixtureWeight).As(),
                ("now", now).As(),
                ("User_Id", User_Id).As()).Pass();

            DbClient.ExecuteNonQuery("dbo.spAx_std_OrderBatch_ApproveAmount", parameters);
        }

        /// <summary>
        /// ids is one string handed over as is, and isEndingOrder defaults to false.
        /// </summary>
        public static void StopOrderBatch(int orderId, int userId, string ids, DateTime endTime, bool isEndingOrder = false)
        {
            var parameters = (
                ("OrderId", orderId).As(),
                ("endTime", endTime).As(),
                ("userId", userId).As(),
                ("ids", ids).As(),
                ("isEndingOrder", isEndingOrder).As()).Pass();

            DbClient.ExecuteNonQuery("dbo.spAx_Std_OrderBatch_Stop", parameters);
        }

        /// <summary>
        /// now comes from the caller along with the order id.
        /// </summary>
        public static DataTable GetUnits(int orderId, DateTime now)
        {
            return DbClient.GetDataTable("dbo.OrderBatch_GetUnits", (
                ("orderId", orderId).As(),
                ("now", now).As()).Pass());
        }

        /// <summary>
        /// Order ids are joined into one comma-separated string, e.g. [3, 7, 12] becomes "3,7,12".
        /// An empty list sends an empty string.
        /// </summary>
        public static DataTable GetApprovedAmountForJaldatorCase(List<int> orderIds)
        {
            return DbClient.GetDataTable("spAx_Std_GetApprovedByOrderIds",
                ("orderIds", string.Join(",",orderIds.Select(id=>id.ToString()))).Pass());
        }

        public static DataTable OrderBatchGetLast(int orderId)
        {
            return DbClient.GetDataTable("dbo.spAX_Std_OrderBatch_GetLast",
                ("OrderId", orderId).Pass());
        }

        /// <summary>
        /// orderBatchIds is a single string sent unchanged.
        /// </summary>
        public static void RemoveFromStoreToPallet(string orderBatchIds)
        {
            DbClient.ExecuteNonQuery("dbo.spAX_Std_OrderBatch_RemoveFromStoreToPallet",
                ("OrderBatch_Ids", orderBatchIds).Pass());
        }

        public static void MakeRollProductionEmpty(int orderBatchId)
        {
            DbClient.ExecuteNonQuery("dbo.spAX_Std_OrderBatch_MakeProductionEmpty",
                ("OrderBatch_Id", orderBatchId).Pass());
        }

        /// <summary>
        /// Gets the time in production for a specific date.
        /// </summary>
        /// <param name="time">the date as datetime</param>
        /// <returns>DataTable collect datas for 1) Planned production time 2) Real production time 3) Number of order reports.</returns>
       public static DataTable GetTimeInProductionAndBatch(DateTime time, int order_id, DateTime now, int batch_Id =0)
        {
          
            // The batch id is given with the condition batch_Id > 0, so the default 0 makes that
            // condition false. Order, time and now are always sent.
            var parameters = (
                ("orderId", order_id).As(),
                ("time",time).As(),
                ("now", now).As(),
                ("orderBatchId", batch_Id).AsIf(batch_Id > 0)).Pass();

            return DbClient.GetDataTable("spAX_Std_GetTimeInProductionInBatch", parameters);
        }

        public static bool IsDateInOrderBatch(int orderId, ZonedDateTime dt, ZonedDateTime now)
        {
            // ToDateTimeUnspecified keeps the local wall-clock time of each value and drops its
            // zone, so the procedure receives local times.
            var parameters = (
                ("OrderId", orderId).As(),
                ("Now", now.ToDateTimeUnspecified()).As(),
                ("Date", dt.ToDateTimeUnspecified()).As()).Pass();
            return DbClient.GetValue<bool>("dbo.spAX_Std_OrderBatchIsDateInsideBatch", parameters);
        }

        public static ZonedDateTime GetStartTime(int orderId, ZonedDateTime now)
        {
            var parameters = ("OrderId", orderId).Pass();
            var startTime = DbClient.GetValueOrDefault<DateTime?>("spAX_Std_OrderBatchGetStartTime", parameters);
            // When the zoned result is null, the caller's now is returned instead, so the method
            // always yields a value.
            return startTime.GetZoned(now.Zone) ?? now;
        }

        public static ZonedDateTime GetLastEndTime(int orderId, ZonedDateTime now, SqlTransaction transaction = null)
        {
            var parameters = ("OrderId", orderId).Pass();
            // The optional transaction is passed through so the read can join a caller's open
            // transaction. Null is the default.
            var lastEndTime = DbClient.GetValueOrDefault<DateTime?>("spAX_Std_OrderBatchGetLastEndTime", parameters, CommandType.StoredProcedure, transaction);
            return lastEndTime.GetZoned(now.Zone) ?? now;
        }

        /// <summary>
        /// Returns true only when the first returned row has ExportStatus070 equal to 100. No row
        /// logs an error and gives false. Any exception, including a failed cast, is logged under
        /// the procedure name and also gives false.
        /// </summary>
        public static bool IsExportedOrderBatch(int orderBatchId)
        {
            try
            {
                var parameters = ("orderBatchId", orderBatchId).Pass();
                var batches = DbClient.GetDataTable("spAx_Cust_OrderBatchGet", parameters);
                if (batches.Rows.Count == 0)
                {
                    Log.Error($"IsExportedOrderBatch({orderBatchId}) hasn't found any orderbatch");
                    return false;
                }

                return batches.Select().First().CastAs<int>("ExportStatus070") == 100;
            }
            catch (Exception exc)
            {
                Log.Exception("spAx_Cust_OrderBatchGet", exc);
                return false;
            }
        }

        public static bool SaveStartTime(int orderBatchId, DateTime dateTime)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("OrderBatch_Id", orderBatchId),
                new SqlParameter("StartTime", dateTime)
            };
            // Success is a scalar of exactly 0, and any other value gives false.
            return DbClient.GetValueOrDefault<int>("spAX_Std_OrderBatchSaveStartTime", parameters, CommandType.StoredProcedure) == 0;
        }

        public static bool SaveEndTime(int orderBatchId, DateTime dateTime)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("OrderBatch_Id", orderBatchId),
                new SqlParameter("EndTime", dateTime)
            };
            // Follows the same rule as SaveStartTime: true only for a scalar of 0.
            return DbClient.GetValueOrDefault<int>("spAX_Std_OrderBatchSaveEndTime", parameters, CommandType.StoredProcedure) == 0;
        }

        /// <summary>
        /// Sends the batch id, the number csNo and the text value to the procedure, and returns
        /// nothing.
        /// </summary>
        public static void UpdateCsField(int orderBatch_Id, int csNo, string value)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("OrderBatch_Id", orderBatch_Id),
                new SqlParameter("Cs_No", csNo),
                new SqlParameter("Value", value)
            };

            DbClient.ExecuteNonQuery("spAX_Std_UpdateCsField", parameters);
        }
    }
}
