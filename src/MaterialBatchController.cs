/*
 * Wraps stored procedures that read and change the material batches of an order, along with the
 * WIP-area material requests tied to them. Each method builds SqlParameter objects named exactly
 * as the procedure's parameters and hands them to DbClient. Reads come back as a DataTable, a
 * scalar or a list of strings taken from rows. Writes go through ExecuteNonQuery, and several
 * accept an SqlTransaction so a caller can group multiple changes. The class holds no fields, so
 * calls share no in-memory state and need no set order. NodaTime times are sent as local
 * date-times with no offset.
 */
using NodaTime;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using BRATAFEN.BL.Common.Extensions;
using System.Linq;

namespace SYNORA
{
    public class MaterialBatchController : BaseController
    {
        /// <summary>
        /// The procedure parameter is named "code", not "barcode"; names must match the procedure's
        /// parameters, so renaming either side breaks the binding.
        /// </summary>
        public static DataTable GetByBarcode(int orderId, string barcode)
        {
            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("orderId", orderId),
                new SqlParameter("code", barcode)
            };

            return DbClient.GetDataTable("dbo.spAx_Std_MaterialBatch_GetByBarcode", sprocParams);
        }

        /// <summary>
        /// This procedure takes "order_Id" with an underscore, unlike the "orderId" used by the
        /// other procedures here, so the spelling must stay as written.
        /// </summary>
        public static DataTable GetById(int materialBatchId, int order_Id)
        {
            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("materialBatchId", materialBatchId),
                new SqlParameter("order_Id", order_Id)
            };

            return DbClient.GetDataTable("dbo.spAx_Std_MaterialBatch_GetById", sprocParams);
        }

        public static DataTable GetByWholeOrder(int orderId)
        {
            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("orderId", orderId)
            };

            return DbClient.GetDataTable("dbo.spAx_Std_MaterialBatch_AllOrderBatch_Get", sprocParams);
        }

        /// <summary>
        /// Takes the same single input as GetByWholeOrder and GetListByOrder; the only difference
        /// is the procedure called, so any difference in the rows returned is decided in the
        /// database.
        /// </summary>
        public static DataTable GetByOrder(int orderId)
        {
            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("orderId", orderId)
            };

            return DbClient.GetDataTable("dbo.spAx_Std_MaterialBatch_OrderBatch_Get", sprocParams);
        }

        public static DataTable GetListByOrder(int orderId)
        {
            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("orderId", orderId)
            };

            return DbClient.GetDataTable("dbo.spAx_Std_MaterialBatch_GetList", sprocParams);
        }

        /// <summary>
        /// ids is passed through as one string, so its format is an agreement between the caller
        /// and the procedure. ToDateTimeUnspecified drops the zone and offset: 10:00 at +02:00 is
        /// sent as 10:00 with DateTimeKind.Unspecified. tran is optional here, whereas SetEmpty,
        /// SendBack and MaterialLeft require the argument.
        /// </summary>
        public static void StartOrder(ZonedDateTime now, int orderId, string ids, int userId, int materialInputs, SqlTransaction tran = null)
        {
            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("orderId", orderId),
                new SqlParameter("ids", ids),
                new SqlParameter("now", now.ToDateTimeUnspecified()),
                new SqlParameter("userId", userId),
                new SqlParameter("materialInputs", materialInputs)
            };
            DbClient.ExecuteNonQuery("dbo.spAx_Std_OrderStartWithMaterials", sprocParams, commandType: CommandType.StoredProcedure, tran: tran);
        }


        /// <summary>
        /// tran has no default, so every caller must name a transaction argument explicitly.
        /// </summary>
        public static void SetEmpty(int materialBatchId, int userId, int orderId, SqlTransaction tran)
        {
            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("materialBatchId", materialBatchId),
                new SqlParameter("userId", userId),
                new SqlParameter("orderId", orderId)
            };
            DbClient.ExecuteNonQuery("dbo.spAx_Std_MaterialBatch_SetEmpty", sprocParams, commandType: CommandType.StoredProcedure, tran: tran);
        }

        public static void SendBack(int materialBatchId, decimal BatchLeft, int orderId, int userId, int status, SqlTransaction tran)
        {
            // The list order differs from the signature order, which is harmless because
            // stored-procedure parameters bind by name; "BatchLeft" keeps its capital B to match
            // that name.
            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("materialBatchId", materialBatchId),
                new SqlParameter("BatchLeft", BatchLeft),
                new SqlParameter("status", status),
                new SqlParameter("orderId", orderId),
                new SqlParameter("userId", userId)
            };
            DbClient.ExecuteNonQuery("dbo.spAx_Std_MaterialBatch_SendBack", sprocParams, commandType: CommandType.StoredProcedure, tran: tran);
        }

        /// <summary>
        /// Sends the remaining amount and the total reported amount together in one call, both as
        /// decimal.
        /// </summary>
        public static void MaterialLeft(int materialBatchId, decimal batchLeft, decimal totalReported, int orderId, int userId, SqlTransaction tran)
        {
            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("materialBatchId", materialBatchId),
                new SqlParameter("batchLeft", batchLeft),
                new SqlParameter("orderId", orderId),
                new SqlParameter("userId", userId),
                new SqlParameter("totalReported", totalReported)
            };
            DbClient.ExecuteNonQuery("dbo.spAx_Std_MaterialBatch_UpdateBatchLeft", sprocParams, commandType: CommandType.StoredProcedure, tran: tran);
        }

        /// <summary>
        /// No transaction or command type is passed, so this call runs with DbClient's defaults and
        /// outside any transaction the caller holds.
        /// </summary>
        public static void MaterialUsed(int materialBatchId, decimal batchUsed, int orderId, int userId, ZonedDateTime now)
        {
            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("materialBatchId", materialBatchId),
                new SqlParameter("batchUsed", batchUsed),
                new SqlParameter("orderId", orderId),
                new SqlParameter("userId", userId),
                new SqlParameter("now", now.ToDateTimeUnspecified())
            };
            DbClient.ExecuteNonQuery("dbo.spAx_Std_MaterialBatch_AddUsageForOrder", sprocParams);
        }

        public static DataTable GetByOrderBatchId(int orderBatchId)
        {
            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("orderBatchId", orderBatchId)
            };
            return DbClient.GetDataTable("dbo.spAx_Std_MaterialBatch_GetByOrderBatchId", sprocParams);
        }


        /// <summary>
        /// The procedure's scalar result is read straight as a bool through GetValue&lt;bool&gt;.
        /// </summary>
        public static bool IsUnfinishedBatchesExist(int orderId, SqlTransaction tran = null)
        {
            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("orderId", orderId)
            };
            return DbClient.GetValue<bool>("dbo.spAx_Std_MaterialBatch_CheckUnfinishedBatches", sprocParams, commandType: CommandType.StoredProcedure, tran: tran);
        }

        public static DataTable GetFromPrevOrder(int orderId)
        {
            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("orderId", orderId)
            };
            return DbClient.GetDataTable("dbo.spAx_Std_MaterialBatch_GetFromPrevOrder", sprocParams);
        }

        /// <summary>
        /// The timestamp is DateTime.Now, the server's local clock at call time, not a
        /// caller-supplied ZonedDateTime as in MaterialUsed.
        /// </summary>
        public static void FinishedOrderUsageCorrection(int materialBatchId, decimal batchUsed, int orderId, int userId)
        {
            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("materialBatchId", materialBatchId),
                new SqlParameter("batchUsed", batchUsed),
                new SqlParameter("orderId", orderId),
                new SqlParameter("userId", userId),
                new SqlParameter("now", DateTime.Now)
            };
            DbClient.ExecuteNonQuery("dbo.spAx_Cust_Jaldator_MaterialBatch_AddUsageForFinishedOrder", sprocParams);
        }

        public static DataTable GetFinishedOrderUsageCorrection(int orderId)
        {

            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("orderId", orderId)
            };
            return DbClient.GetDataTable("dbo.spAx_Cust_Jaldator_MaterialBatch_GetUsageForFinishedOrder", sprocParams);
        }

        /// <summary>
        /// The parameter is sent as "ExportStatus" with a capital E to match the procedure's
        /// parameter name.
        /// </summary>
        public static void RemoveBatch(int materialBatchId, int exportStatus, int orderId)
        {
            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("materialBatchId", materialBatchId),
                new SqlParameter("ExportStatus", exportStatus),
                new SqlParameter("orderId", orderId)
            };
            DbClient.ExecuteNonQuery("dbo.spAx_Std_MaterialBatch_OrderBatch_Remove", sprocParams);
        }

        public static List<string> GetListMaterialsForOrder(int orderId)
        {
            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("orderId", orderId)
            };
            var materials = DbClient.GetDataTable("dbo.spAX_Std_Material_GetListForOrder", sprocParams);
            // Select() with no filter returns every row. Each Material_Id is converted with
            // ToString, so a DBNull value becomes an empty string. Duplicates are kept, unlike in
            // GetOrderMaterialsWipAreaNames.
            return materials.Select().Select(row => row["Material_Id"].ToString()).ToList();
        }

        public static void UpgradeOrderMBs(int orderId, string ids, int userId, ZonedDateTime now, SqlTransaction tran)
        {
            var sprocParams = new List<SqlParameter>
            {
                new SqlParameter("orderId", orderId),
                new SqlParameter("ids", ids),
                new SqlParameter("now", now.ToDateTimeUnspecified()),
                new SqlParameter("userId", userId)
            };

            DbClient.ExecuteNonQuery("dbo.spAx_Std_AddOrRearrangeMBsInActiveOB",
                sprocParams,
                commandType: CommandType.StoredProcedure,
                tran: tran);
        }

        /// <summary>
        /// Any failure is logged and answered with an empty list, so callers cannot tell a database
        /// error from an order that has no WIP areas.
        /// </summary>
        public static List<string> GetOrderMaterialsWipAreaNames(int orderId, SqlTransaction tran)
        {
            try
            {
                var sprocParams = new List<SqlParameter>
                {
                    new SqlParameter("orderId", orderId)
                };
                // Distinct uses the default case-sensitive string comparison: rows "A", "A", "a"
                // give ["A", "a"].
                return DbClient.GetDataTable(
                        "dbo.spAx_Cust_Jaldator_GetWipAreaNamesForOrder",
                        sprocParams,
                        tran: tran)
                    .Select()
                    .Select(
                        row => row["WIPAreaName"].ToString())
                    .Distinct()
                    .ToList();
            }
            catch (Exception ex)
            {
                Log.Exception($"Cannot get WipNames for order {orderId}", ex);
                return new List<string>();
            }
        }

        /// <summary>
        /// The procedure's nullable DateTime is converted with GetZoned in osZone. Any exception is
        /// logged and answered with null rather than thrown.
        /// </summary>
        public static ZonedDateTime? RequestMaterialsOnWipArea(int orderId, string wipAreaName, DateTimeZone osZone, SqlTransaction tran)
        {
            try
            {
                return DbClient.GetValueOrDefault<DateTime?>("dbo.spAx_Cust_Jaldator_RequestWipAreaMaterialStock",
                        (("orderId", orderId).As(),
                            ("wipAreaName", wipAreaName).As()).Pass(),
                        commandType: CommandType.StoredProcedure,
                        tran: tran)
                    .GetZoned(osZone);
            }
            catch (Exception ex)
            {
                Log.Exception("Cannot request materials for wipAreaName " + wipAreaName, ex);
                return null;
            }
        }

        /// <summary>
        /// Follows the same pattern as RequestMaterialsOnWipArea, but is keyed only by the WIP area
        /// name; failures are logged and answered with null.
        /// </summary>
        public static ZonedDateTime? GetWipAreaLastUpdate(string wipAreaName, DateTimeZone osZone, SqlTransaction tran)
        {
            try
            {
                return DbClient.GetValueOrDefault<DateTime?>("dbo.spAx_Cust_Jaldator_GetWipAreaMaterialStockLastUpdateDate",
                        ("wipAreaName", wipAreaName).Pass(),
                        commandType: CommandType.StoredProcedure,
                        tran: tran)
                    .GetZoned(osZone);
            }
            catch (Exception ex)
            {
                Log.Exception("Cannot get update date for wipAreaName " + wipAreaName, ex);
                return null;
            }
        }

        /// <summary>
        /// Has no try/catch and no transaction, so unlike the WIP-area methods above, a database
        /// error reaches the caller.
        /// </summary>
        public static string GetOrderWipNumber(int orderId)
        {
            return DbClient.GetValueOrDefault<string>("dbo.spAX_Cust_Jaldator_GetOrderWipNumber",
                new List<SqlParameter> {new SqlParameter("orderId", orderId)});
        }
    }
}
