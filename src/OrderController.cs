/*
 * Reads and changes order records in SQL Server for one static controller, mostly by handing
 * stored procedure names and parameter lists to DbClient, and in a few places by building ADO.NET
 * commands directly on a connection and transaction the caller can pass in by ref. RunCommand
 * inserts or updates an order and, inside a transaction, follows an update with UpdateOrderBatch
 * on the same transaction. StartStopOrder loads the order row, rejects invalid state changes, then
 * runs the start, pause or complete procedure together with StartOrderBatch or StopOrderBatch, and
 * StopOrderBatch then launches UpdatePUTime on its own thread. A SqlTransactionHandling value
 * decides whether a method begins its own transaction, and whether it commits and closes or leaves
 * both open for the caller. Scanned values are turned into order id lists by matching a chosen
 * column and trying active, then not yet started, then completed orders.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.VisualBasic;
using NodaTime;
using PDT.BL.Common.Extensions;
using PDT.BL.Common.Classes;
using SYNORA.Common;

namespace SYNORA
{
    /// <summary>
    /// Business layer functions for Orders
    /// </summary>
    public class OrderController : BaseController
    {
        /// <summary>
        /// Picks the Orders column that the private GetOrderIdFromReportNo compares a scanned value
        /// against; the public overload maps setting names onto these members, and the private
        /// switch maps each member to a column name.
        /// </summary>
        private enum OrderBarcodeField
        {
            OrderId = 1,
            OrderNumber = 2,
            ArticleNumber = 3,
            ArticleDescription = 4,
            ReportNumber = 5,
            Notes = 6
        }
        #region "DML"

        /// <summary>
        /// Inserts or updates one order. The ref connection and transaction let the caller receive
        /// what this method opened and keep using it. StartNow and StartForLaterUse begin a new
        /// transaction here. Commit and StartNow commit and close at the end. NoTransaction runs
        /// the command without beginning one. It returns false when the transaction has already
        /// ended or the batch update reports an error. Any exception is logged, rolled back and
        /// rethrown. error is reset to 0 and afterwards holds only the code from UpdateOrderBatch.
        /// </summary>
        public static bool RunCommand(OrderCommand orderCommand, ref OrderParameters orderParams, ref SqlConnection connection, ref SqlTransaction transaction, ref int error, ZonedDateTime now, SqlTransactionHandling transactionHandling = SqlTransactionHandling.NoTransaction)
        {
            // A null connection is replaced with a new one built from DbClient.ConnectionString
            // and handed back through the ref; a connection that is passed in is reused and only
            // opened when it is not already open.
            connection = connection ?? new SqlConnection(DbClient.ConnectionString);

            if (connection.State != ConnectionState.Open)
                connection.Open();
            SqlCommand cmd = new SqlCommand
            {
                Connection = connection,
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = DbClient.TimeOut
            };

            cmd.Parameters.Clear();

            // Insert and Update get the full parameter set, including the @Order_id parameter that
            // Insert reads back. Any other command gets only Order_id, and Delete then throws in
            // the switch below before any transaction is begun or any SQL is run.
            if (orderCommand == OrderCommand.Insert || orderCommand == OrderCommand.Update)
                SetOrderSQLParams(orderCommand, orderParams, now, cmd);
            else
                cmd.Parameters.AddWithValue("Order_id", orderParams.OrderId);

            switch (orderCommand)
            {
                case OrderCommand.Insert:
                    cmd.CommandText = "dbo.InsertOrder";
                    break;
                case OrderCommand.Update:
                    cmd.CommandText = "dbo.UpdateOrder";
                    break;
                case OrderCommand.Delete:
                    // Deletes go through OrderDelete, which calls dbo.DeleteOrder by itself
                    // without taking part in a caller's transaction.
                    throw new ArgumentException("Use OrderController.OrderDelete(OrderId) method instead");
            }

            error = 0;

            try
            {
                // The transaction begun here overwrites whatever the ref held, so a caller using
                // StartForLaterUse gets the new transaction back and must finish it itself.
                if (transactionHandling == SqlTransactionHandling.StartNow ||
                    transactionHandling == SqlTransactionHandling.StartForLaterUse)
                {
                    transaction = connection.BeginTransaction();
                }
                
                // The transaction is attached in every mode. Under NoTransaction the command runs
                // with whatever the ref holds, which is null unless the caller passed one in.
                cmd.Transaction = transaction;
                if (transactionHandling == SqlTransactionHandling.NoTransaction)
                    cmd.ExecuteNonQuery();
                else
                {
                    // ADO.NET sets SqlTransaction.Connection to null once a transaction is
                    // committed or rolled back, so an ended transaction makes the method return
                    // false before anything runs.
                    if (transaction.Connection == null)
                        return false;

                    cmd.ExecuteNonQuery();
                    // An update made inside a transaction is followed by dbo.UpdateOrderBatch on
                    // the same connection and transaction. A nonzero @err from it rolls back the
                    // order update as well, closes the connection, and leaves the code in error.
                    if (orderCommand == OrderCommand.Update &&
                        !UpdateOrderBatch(orderParams, now, ref error, SqlTransactionHandling.UseCurrent, connection,
                            transaction))
                    {
                        transaction.Rollback();
                        connection.Close();
                        return false;
                    }
                }

                // For Insert the procedure writes the new id into the InputOutput @Order_id
                // parameter. That id is copied into the ref orderParams, and DBNull becomes 0. For
                // example, a returned 1234 sets orderParams.OrderId to 1234, while a NULL leaves
                // the caller with 0.
                if (orderCommand == OrderCommand.Insert)
                    orderParams.OrderId = Convert.ToInt32(Information.IsDBNull(cmd.Parameters["@Order_id"].Value)
                        ? 0
                        : cmd.Parameters["@Order_id"].Value);
                // Only Commit and StartNow finish the work here. StartForLaterUse and UseCurrent
                // leave both the transaction and the connection open for the caller to commit or
                // roll back.
                if ((transactionHandling == SqlTransactionHandling.Commit) || (transactionHandling == SqlTransactionHandling.StartNow))
                {
                    transaction.Commit();
                    connection.Close();
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);

                // On failure the ref transaction is rolled back whenever it is non-null, including
                // one the caller began. The connection is closed in every case, and the exception
                // is rethrown, so exceptions never turn into a false return.
                if (transaction != null)
                    transaction.Rollback();

                connection.Close();
                throw;
            }

            return true; //in in case of no error.
        }

        /// <summary>
        /// Fills the inputs for dbo.InsertOrder and dbo.UpdateOrder. Several "no value" conventions
        /// become DBNull: an empty ProductNumber, a ProductId of 0, null actual or planned times,
        /// and a Priority of 0. All other fields are passed through unchanged. It returns the same
        /// OrderParams it received, and RunCommand does not use that return value.
        /// </summary>
        private static OrderParameters SetOrderSQLParams(OrderCommand Command, OrderParameters OrderParams, ZonedDateTime now, SqlCommand cmd)
        {
            cmd.Parameters.AddWithValue("ProductNo", string.IsNullOrEmpty(OrderParams.ProductNumber) ? Convert.DBNull : OrderParams.ProductNumber);
            cmd.Parameters.AddWithValue("Order_No", OrderParams.OrderNumber);
            if (OrderParams.ProductId == 0)//Means that there is no corresponding record in the article table.
                cmd.Parameters.AddWithValue("Article_Id", DBNull.Value);
            else
                cmd.Parameters.AddWithValue("Article_Id", OrderParams.ProductId);
            if (OrderParams.StartTime == null)
            {
                cmd.Parameters.AddWithValue("StartTime", DBNull.Value);
            }
            else
            {
                // Actual start and end times go through RoundToSeconds and are then passed as
                // local wall-clock DateTime values with Kind Unspecified, so the zone offset is
                // dropped. The planned times further down are converted without rounding.
                var startTime = ((ZonedDateTime) OrderParams.StartTime).RoundToSeconds();
                cmd.Parameters.AddWithValue("StartTime", startTime.ToDateTimeUnspecified());
            }
            if (OrderParams.EndTime == null)
            {
                cmd.Parameters.AddWithValue("EndTime", DBNull.Value);
            }
            else
            {
                var endTime = ((ZonedDateTime) OrderParams.EndTime).RoundToSeconds();
                cmd.Parameters.AddWithValue("EndTime", endTime.ToDateTimeUnspecified());
            }
            cmd.Parameters.AddWithValue("RiggTime", OrderParams.ChangeOverTime);
            cmd.Parameters.AddWithValue("EstimatedAmount", OrderParams.EstimatedAmount);
            cmd.Parameters.AddWithValue("First", OrderParams.First);
            cmd.Parameters.AddWithValue("Second", OrderParams.Second);
            cmd.Parameters.AddWithValue("Notes", OrderParams.Notes);
            cmd.Parameters.AddWithValue("OperatorStation_Id", OrderParams.OperatorStationId );
            // A null description is sent as an empty string, while an empty ProductNumber above is
            // sent as DBNull, so the two fields store "missing" differently.
            cmd.Parameters.AddWithValue("ProductDes", OrderParams.ProductDescription == null ? "" : OrderParams.ProductDescription);
            cmd.Parameters.AddWithValue("AmountPerUnit", OrderParams.AmountPerUnit);
            cmd.Parameters.AddWithValue("OPUnitTime", OrderParams.GoalCycleTime);
            cmd.Parameters.AddWithValue("AmountPerPulseStart", OrderParams.AmountPerPulseStart);
            cmd.Parameters.AddWithValue("NumberOfPersons", OrderParams.NumberOfPersonsPlanned);
            cmd.Parameters.AddWithValue("ArticleType", OrderParams.ProductType );
            cmd.Parameters.AddWithValue("CustomerName", OrderParams.CustomerName);
            cmd.Parameters.AddWithValue("MaterialCostPerUnit", OrderParams.MaterialCostPerUnit);
            cmd.Parameters.AddWithValue("OrderSpecificCost", OrderParams.OrderSpecificCost);
            cmd.Parameters.AddWithValue("OperationNo", OrderParams.OperationNumber);
                                      
            // MasterOrder_Id is added only for a value that is both non-null and nonzero;
            // otherwise the parameter is left out entirely rather than sent as NULL.
            if (OrderParams.MasterOrderId != null && OrderParams.MasterOrderId != 0)
                cmd.Parameters.AddWithValue("MasterOrder_Id", OrderParams.MasterOrderId);
            
            // The direction is InputOutput only for Insert, so RunCommand can read the generated
            // id back. On Update the same parameter only identifies the row to change.
            var pOrderId = new SqlParameter()
            {
                ParameterName = "@Order_id",
                Value = OrderParams.OrderId,
                Direction = Command == OrderCommand.Insert ? ParameterDirection.InputOutput : ParameterDirection.Input
            };
            cmd.Parameters.Add(pOrderId);

            //Convert to Unspecified Zone
            cmd.Parameters.AddWithValue("Now", now.ToDateTimeUnspecified());
            cmd.Parameters.AddWithValue("StartTime_planned", OrderParams.StartTimePlanned == null ? Convert.DBNull : ((ZonedDateTime)(OrderParams.StartTimePlanned)).ToDateTimeUnspecified());
            cmd.Parameters.AddWithValue("EndTime_planned", OrderParams.EndTimePlanned == null ? Convert.DBNull : ((ZonedDateTime)(OrderParams.EndTimePlanned)).ToDateTimeUnspecified());
            // A Priority of 0 means no priority and is stored as NULL. Any other value, negatives
            // included, is passed as given.
            cmd.Parameters.AddWithValue("Priority", OrderParams.Priority == 0 ? Convert.DBNull : OrderParams.Priority);
            cmd.Parameters.AddWithValue("AmountPerScrapFactor", OrderParams.AmountPerScrapFactor);
            cmd.Parameters.AddWithValue("AmountPerScrapUnit", OrderParams.AmountPerScrapUnit);
            cmd.Parameters.AddWithValue("DistributionFactor", OrderParams.DistributionFactor);

            return OrderParams;
        }



        /// <summary>
        /// Delete data by OrderID in Orders table.
        /// </summary>
        /// <param name="OrderId"></param>
        /// <returns></returns>
        public static bool OrderDelete(int OrderId)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("Order_id", OrderId)
            };
            // Returns true exactly when the value DbClient.ExecuteNonQuery reports for
            // dbo.DeleteOrder is 0; any other value gives false.
            return DbClient.ExecuteNonQuery("dbo.DeleteOrder", @params) == 0;
        }
        #endregion

        /// <summary>
        /// Get the order row by order id
        /// </summary>
        /// <param name="OrderId"></param>
        /// <returns>the first row found or null</returns>
        public static DataRow GetOrderById(int OrderId)
        {
            try
            {
                var @params = new List<SqlParameter>
                {
                    new SqlParameter("OrderId", OrderId)
                };
                // Only the first row is returned and any further rows are ignored. No rows gives
                // null, and any exception is logged and rethrown unchanged.
                var rows = DbClient.GetDataTable("dbo.spAX_Std_GetOrderById", @params).Rows;
                if (rows.Count > 0)
                    return rows[0];
                return null;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                throw;
            }
        }

        public static string GetJaldatorSiteId(int OrderId)
        {
            // Reads column CS12 from GetOrderById. A missing order makes GetOrderById return null,
            // and indexing it then throws NullReferenceException. A DBNull value becomes an empty
            // string through DBNull.ToString.
            return GetOrderById(OrderId)["CS12"].ToString();
        }


        /// <summary>
        /// Update Order
        /// </summary>
        /// <param name="OrderParams">order prameters to update in DB</param>
        /// <param name="now">encapsulates the current local time and timezone</param>
        /// <param name="err">varaiable for transaction error code</param>
        /// <returns></returns>
        private static bool UpdateOrderBatch(OrderParameters OrderParams, ZonedDateTime now, ref int err, SqlTransactionHandling TransEnum = SqlTransactionHandling.NoTransaction,
            SqlConnection Con = null, SqlTransaction Trans = null)
        {
            // Runs dbo.UpdateOrderBatch on the connection and transaction it is given, with no
            // opening, committing or closing of its own. StartTime and EndTime are sent only when
            // they are set and are not rounded, unlike in SetOrderSQLParams. It returns true only
            // when the output @err is 0.
            int orderID = OrderParams.OrderId;
            SqlCommand cmd = new SqlCommand("dbo.UpdateOrderBatch", Con, Trans) {CommandType = CommandType.StoredProcedure, CommandTimeout = DbClient.TimeOut};
            cmd.Parameters.AddWithValue("@Order_Id", orderID);
            cmd.Parameters.AddWithValue("Now", now.ToDateTimeUnspecified());
            if (OrderParams.StartTime != null)
                cmd.Parameters.AddWithValue("@StartTime", OrderParams.StartTime.Value.ToDateTimeUnspecified());
            if (OrderParams.EndTime != null)
                cmd.Parameters.AddWithValue("@EndTime", OrderParams.EndTime.Value.ToDateTimeUnspecified());
            cmd.Parameters.Add(new SqlParameter("@err", SqlDbType.Int) { Direction = ParameterDirection.Output });
            try
            {
                cmd.ExecuteNonQuery();
                // If the procedure leaves @err NULL, the (int) cast of DBNull throws
                // InvalidCastException. That lands in the catch below, which sets err to -3 and
                // rethrows so RunCommand rolls back.
                err = (int)cmd.Parameters["@err"].Value;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                err = -3; //un expected Error
                throw;
            }
            return (err == 0);
        }

        /// <summary>
        /// Check if planned and estimated amounts changed from planned.For the showing message of planned times diff (Direct online plc)
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static bool OrderCheckPlanedEstimatedDiff(int orderId, ref int val)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("OrderId", orderId)
            };

            // val receives the procedure's scalar as it is, and the method returns true for any
            // nonzero value; for example a result of 2 leaves val at 2 and returns true.
            val = DbClient.GetValue<int>("dbo.Order_IsProcedureNeeded", @params,CommandType.StoredProcedure);

            return (val != 0);
        }

        /// <summary>
        /// Get orders overlaps as Completed
        /// </summary>
        /// <param name="beginTime">Start Time of searched order</param>
        /// <param name="endTime">End Time of searched order</param>
        /// <param name="orderId">Id of the searched order</param>
        /// <param name="osId">Id of the operator's stations</param>
        /// <returns></returns>
        public static DataTable GetCompletedOverlaps(DateTime beginTime, DateTime endTime, int orderId, int osId)
        {
            // The times are plain DateTime values passed unchanged, with no rounding or zone
            // conversion, unlike the ZonedDateTime-based methods.
            var @params = new List<SqlParameter>
            {
                new SqlParameter("beginTime", beginTime), new SqlParameter("endTime", endTime),
                new SqlParameter("orderId", orderId), new SqlParameter("osId", osId)
            };
            return DbClient.GetDataTable("dbo.Orders_GetCompletedOverlaps", @params);

        }

        /// <summary>
        /// Get orders overlaps as Active or Planned
        /// </summary>
        /// <param name="beginTime">Start Time of searched order</param>
        /// <param name="orderId">Id of the searched order</param>
        /// <param name="osId">Id of the operator's stations</param>
        /// <returns></returns>
        public static DataTable GetActiveAndPlannedOverlaps(DateTime beginTime, int orderId, int osId)
        {
            // Takes only a begin time, and passes it unchanged with the order and station ids to
            // the procedure.
            var @params = new List<SqlParameter>
            {
                new SqlParameter("beginTime", beginTime), new SqlParameter("orderId", orderId),
                new SqlParameter("osId", osId)
            };
            return DbClient.GetDataTable("dbo.Orders_GetActiveAndPlannedOverlaps", @params);
        }

        /// <summary>
        /// Pause all active orders for given OS
        /// </summary>
        /// <param name="osId">OS Id</param>
        /// <param name="now">current Date and Time</param>
        public static void PauseByOS(int osId, DateTime now)
        {
            // The whole pause happens inside the procedure for every order on the station; no
            // batch handling or UpdatePUTime call is made from here, unlike the Pause path of
            // StartStopOrder.
            var @params = new List<SqlParameter>
            {
                new SqlParameter("OSId", osId), new SqlParameter("now", now)
            };
            DbClient.ExecuteNonQuery("dbo.Orders_PauseByOS", @params);
        }

        /// <summary>
        /// check manual order was finished by validating order state 
        /// "Order is not manual or active or completed"
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public static bool IsManualOrderHandle(int orderId)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("OrderID", orderId)
            };
            // The procedure's result is read through DbClient.GetValueOrDefault as a bool and
            // returned unchanged.
            return DbClient.GetValueOrDefault<bool>("dbo.Order_IsManualHandle", @params, CommandType.StoredProcedure);
        }

        /// <summary>
        /// Ends the order.
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="userId"></param>
        /// <param name="endTime"></param>
        public static void OrderEnd(int orderId, int userId, DateTime endTime)
        {
            // endTime is sent as the procedure's TimeNow parameter together with the order and
            // user ids, outside any transaction.
            var @params = new List<SqlParameter>
            {
                new SqlParameter("TimeNow", endTime),  new SqlParameter("order_Id", orderId), new SqlParameter("userId", userId)
            };
            DbClient.ExecuteNonQuery("dbo.spAX_Cast_Jaldator_EndOrder", @params);
        }

        /// <summary>
        /// Return order nr from order id
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public static string GetOrderNo(int orderId)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("orderId", orderId)
            };

            // Plain parameterized text query against Orders rather than a stored procedure.
            return DbClient.GetValue<string>("select Order_No from Orders where Order_ID = @orderId", @params);
        }

        /// <summary>
        /// Returns order numbers list from order ids
        /// </summary>
        /// <param name="IDs"></param>
        /// <returns></returns>
        public static List<string> GetOrderNums(IEnumerable<int> IDs)
        {
            // All ids travel as one comma-joined string parameter; for example {3, 7, 12} becomes
            // "3,7,12", and an empty sequence becomes "".
            var paramString = string.Join(",", IDs);
            var @params = new List<SqlParameter>
            {
                new SqlParameter("OrderIDs", paramString)
            };

            var dt = DbClient.GetDataTable("dbo.spAX_std_GetOrderNums", @params);

            // Order_No values come back in the row order the procedure returns. A DBNull value
            // becomes a null entry, because Field<string> maps DBNull to null. No rows gives an
            // empty list, never null.
            if(dt.Rows.Count!=0)
                return dt.Rows.OfType<DataRow>().Select(dr => dr.Field<string>("Order_No")).ToList();

            return new List<string>();
        }

        /// <summary>
        /// Check if there are two active Orders on same OS different from specific Id given as parameter
        /// </summary>
        /// <param name="orderId">Active Order id must be excluded from checking</param>
        /// <param name="osId">OS ID to check for active orders</param>
        /// <returns></returns>
        public static bool CheckStartedOrder(int orderId = 0, int osId = 0)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("orderId", orderId),
                new SqlParameter("OSId", osId)
            };
            // With both defaults left at 0, the procedure receives 0 for the excluded order and
            // for the station.
            return DbClient.GetValue<bool>("dbo.spAX_Std_Order_CheckStartedOrder", @params ,CommandType.StoredProcedure);
        }

        /// <summary>
        /// remove last batch in case when it was started user not get the chance to stop it by calling spAx_std_OrderStop with current flows
        /// </summary>
        /// <param name="orderId"></param>
        public static void RemoveLastBatch(int orderId)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("orderId", orderId)
            };
            // Deletes the order's last batch in one procedure call, outside any transaction.
            DbClient.ExecuteNonQuery("dbo.spAX_Std_OrderBatch_DeleteLastBatch", @params);

        }

        /// <summary>
        /// Only the first row from dbo.sp_Ax_Std_GetActiveOrderByOsID is used. The method returns
        /// -2 when there are none and 0 otherwise, and the ref values stay untouched on -2. A
        /// DBNull Order_No yields "" and id 0 even if Order_id has a value. areMultipleAllowed is
        /// true only for a non-null MultipleOrdersType above 0, and the (int) casts expect integer
        /// columns.
        /// </summary>
        public static int GetActiveOrderWithArticle(int osId, ref string strOrderNo, ref int iOrderId, ref string strProductNo, ref bool areMultipleAllowed)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@OperatorStation_Id", osId)
            };
            var dt = DbClient.GetDataTable("dbo.sp_Ax_Std_GetActiveOrderByOsID", @params);

            if (dt.Rows.Count == 0)
            {
                return -2; // no active orders.
            }

            if (!Information.IsDBNull(dt.Rows[0]["Order_No"]))
            {
                strOrderNo = dt.Rows[0]["Order_No"].ToString();
                iOrderId = (int)dt.Rows[0]["Order_id"];
            }
            else
            {
                strOrderNo = "";
                iOrderId = 0;
            }

            strProductNo = !Information.IsDBNull(dt.Rows[0]["ProductNo"]) ? dt.Rows[0]["ProductNo"].ToString() : "";
            areMultipleAllowed = !Information.IsDBNull(dt.Rows[0]["MultipleOrdersType"]) && (int)dt.Rows[0]["MultipleOrdersType"] > 0;
            
            return 0;
        }

        /// <summary>
        /// Get the active order of the given OS
        /// </summary>
        /// <param name="osId"></param>
        /// <param name="order_No"></param>
        /// <param name="order_Id"></param>
        /// <returns></returns>
        public static int GetActiveOrder(int osId, ref string order_No, ref int order_Id)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@OperatorStation_Id", osId)
            };
            // Uses the same procedure and return codes as GetActiveOrderWithArticle, but reads
            // only the number and id of the first active order.
            var dt = DbClient.GetDataTable("dbo.sp_Ax_Std_GetActiveOrderByOsID", @params);
            if (dt.Rows.Count == 0)
            {
                return -2; // no active orders.
            }

            if (!dt.Rows[0].IsNull("Order_No"))
            {
                order_No = dt.Rows[0]["Order_No"].ToString();
                order_Id = (int)dt.Rows[0]["Order_id"];
            }
            else
            {
                order_No = "";
                order_Id = 0;
            }

            return 0;
        }
        
        /// <summary>
        /// SWEC-82989: Getting count of active orders
        /// </summary>
        /// <param name="osId"></param>
        /// <returns></returns>
        public static int GetActiveOrdersCount(int osId)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@OperatorStation_Id", osId)
            };
            // Row count from the same procedure the two methods above use, so 0 here corresponds
            // to their -2 result.
            var dt = DbClient.GetDataTable("dbo.sp_Ax_Std_GetActiveOrderByOsID", @params, CommandType.StoredProcedure);

            return dt.Rows.Count;
        }

        /// <summary>
        /// Required by the OrderByOrder feature
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="activeOrderNo"></param>
        /// <param name="activeOrderId"></param>
        /// <returns></returns>
        public static int GetSingleActiveOrderByOrderId(int orderId, ref string activeOrderNo, ref int activeOrderId)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@orderId", orderId)
            };
            // Has the same shape as GetActiveOrder: -2 for no rows, 0 otherwise, and a DBNull
            // Order_No clears both ref values.
            var dt = DbClient.GetDataTable("dbo.spAx_Std_GetSingleActiveOrderByOrderId", @params);
            if (dt.Rows.Count == 0)
            {
                return -2; // no active orders.
            }

            if (!Information.IsDBNull(dt.Rows[0]["Order_No"]))
            {
                activeOrderNo = dt.Rows[0]["Order_No"].ToString();
                activeOrderId = (int)dt.Rows[0]["Order_id"];
            }
            else
            {
                activeOrderNo = "";
                activeOrderId = 0;
            }

            return 0;
        }

        public static int GetOSIdByOrderId(int orderId)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@OrderId", orderId)
            };
            // The station id is read with a text query through GetValueOrDefault and returned
            // unchanged.
            return DbClient.GetValueOrDefault<int>(
                    "select OperatorStation_Id from Orders where Order_ID = @OrderId", @params);
        }


        #region GetData
        /// <summary>
        /// Return all orders ordered by Start time.
        /// </summary>
        /// <param name="osId">1 to return all orders for all OSes or OS_Id other</param>
        /// <param name="isPrioritized">selects planned with priority set or not </param>
        /// <param name="fromIndex">0-based, filter orders by seleceted parameter fromIndex (priority is outer filter)</param>
        /// <param name="toIndex">will be extended automatically in case is less</param>
        /// <param name="filter">is used to filter by OrderID/OrderNo/ProductId/ProductNo/Description/StartTime</param>
        /// <returns></returns>
        public static DataTable GetForPrioDlg(int osId, bool isPrioritized, int fromIndex, int toIndex, string filter)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("osId", osId), new SqlParameter("isPrioritized", isPrioritized),
                new SqlParameter("fromIndex", fromIndex), new SqlParameter("toIndex", toIndex),
                new SqlParameter("filter", filter)
            };
            // All five arguments, including the filter text, are passed to the procedure
            // unchanged; fromIndex, toIndex and filter are not checked or adjusted here.
            return DbClient.GetDataTable("dbo.spAx_Std_Orders_GetForPrioDlg", @params);
        }

        /// <summary>
        /// Get OrderId from Active & Completed orders
        /// The method will return all orders if more otherwise just one order!
        /// </summary>
        /// <param name="ReportNo"></param>
        /// <param name="setting"></param>
        /// <param name="oses">accessible os ids</param>
        /// <returns></returns>
        public static string GetOrderIdFromReportNo(string ReportNo, string setting, string oses)
        {
            // Settings outside the listed names keep the ReportNumber default. The CS1 case also
            // trims the scanned text down to the part between the first W and the next Q before
            // the lookup.
            OrderBarcodeField barcodeField = OrderBarcodeField.ReportNumber;
            switch (setting)
            {
                case "cArticleDes":
                    barcodeField = OrderBarcodeField.ArticleDescription;
                    break;
                case "cArticleNo":
                    barcodeField = OrderBarcodeField.ArticleNumber;
                    break;
                case "cBarcode":
                    barcodeField = OrderBarcodeField.ReportNumber;
                    break;
                case "cNotes":
                    barcodeField = OrderBarcodeField.Notes;
                    break;
                case "cOrder_no":
                    barcodeField = OrderBarcodeField.OrderNumber;
                    break;
                case "cOrderId":
                    barcodeField = OrderBarcodeField.OrderId;
                    break;
                case "CS1":
                    barcodeField = OrderBarcodeField.ReportNumber;
                    // CS1 trace: "ab w123q9 " becomes "AB W123Q9". The W sits at index 3, so
                    // startIndex is 4, and the Q is at index 7. Because 7 > 4, ReportNo becomes
                    // "123". With no W, startIndex is 0, or with Q right after W, QIndex equals
                    // startIndex. In both cases ReportNo keeps its original, untrimmed value.
                    string reportNo = ReportNo.ToUpper().Trim();
                    int startIndex = reportNo.ToUpper().IndexOf('W') + 1;
                    int QIndex = reportNo.ToUpper().IndexOf('Q', startIndex);
                    if (startIndex > 0 && QIndex > startIndex)
                    {
                        ReportNo = reportNo.Substring(startIndex, QIndex - startIndex);
                    }
                    break;
            }
            return GetOrderIdFromReportNo(ReportNo, barcodeField, oses);
        }

        /// <summary>
        /// Builds one SELECT that collects the ids of matching orders on the allowed stations into
        /// a comma list, and runs it up to three times with a different status filter in the {0}
        /// slot each time. The result is a string such as "57,42", or whatever the last query
        /// returned when nothing matched.
        /// </summary>
        private static string GetOrderIdFromReportNo(string ReportNo, OrderBarcodeField setting, string oses)
        {

            string strSql = null;
            String strFieldName = null;
            string activeOrders = " and Active = 1";
            string notCompletedOrders = " and Completed = 0 and Active = 0";
            string completedOrders = " and Completed = 1";
            String ret = "";

            switch (setting)
            {
                case OrderBarcodeField.OrderId:
                    strFieldName = "Order_Id";
                    break;
                case OrderBarcodeField.OrderNumber:
                    strFieldName = "Order_No";
                    break;
                case OrderBarcodeField.ArticleNumber:
                    strFieldName = "ProductNo";
                    break;
                case OrderBarcodeField.ArticleDescription:
                    strFieldName = "ProductDes";
                    break;

                case OrderBarcodeField.ReportNumber:
                    strFieldName = "ReportNo";
                    break;

                case OrderBarcodeField.Notes:
                    strFieldName = "CAST([Notes] AS NVARCHAR(MAX))";
                    break;

                default:
                    strFieldName = "ReportNo";
                    break;
            }
            // Keeps only the comma-separated items that parse as integers, and int.TryParse allows
            // surrounding spaces. For example, "1, 2,x,3" becomes "1,2,3". These values are then
            // put into the IN list as text, because that list is not sent as a parameter.
            var safeOses = string.Join(",", (oses ?? "").Split(',').Where(s => int.TryParse(s, out _)).Select(s => int.Parse(s)));
            // Coalesce starts the list without a leading comma and puts a comma before each later
            // id. TOP 100 limits it to at most 100 matching rows, and the scanned value itself is
            // sent as @ReportNo.
            strSql = "declare @ids nvarchar(max) SELECT top 100  @ids = Coalesce(@ids + ',','') + cast(Order_Id as nvarchar) FROM Orders WHERE " + strFieldName + "=@ReportNo{0}AND OperatorStation_Id IN (" + safeOses + ") order by starttime desc select @ids";
            var @params = new List<SqlParameter>
            {
                new SqlParameter("ReportNo", ReportNo)
            };
            //The strSql depend on getting the active or non completed orders first if there is then 
            //the complete orders. if you change this the total production number in BDE will not hit for the same shift.
            //combines Orders
            ret = DbClient.GetValueOrDefault<string>(string.Format(strSql, activeOrders), @params);

            // The first non-empty result wins, so a returned list never mixes active, not yet
            // started and completed orders. After the third query the value is returned as is,
            // even when it is null or empty.
            if (!string.IsNullOrEmpty(ret))
                return ret;
            ret = DbClient.GetValueOrDefault<string>(string.Format(strSql, notCompletedOrders), @params);
            if (!string.IsNullOrEmpty(ret))
                return ret;
            ret = DbClient.GetValueOrDefault<string>(string.Format(strSql, completedOrders), @params);

            return ret;

        }

        /// <summary>
        /// Checks if an Order can be completed
        /// An Order can be completed if there are no rows in the cast_std_dto table for the D1Code=1
        /// if the order has still rows the cCantStopOrder2 message will be displayed
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public static bool IsOrderCanBeStopped(int orderId)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("orderId", orderId)
            };

            // Returns true only when the procedure's count is exactly 0.
            return DbClient.GetValue<int>("dbo.spAX_Std_Order_CountMDT", @params, CommandType.StoredProcedure ) == 0;
        }

        public static void RevertOrder(int orderId, DateTime now)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("orderId", orderId), new SqlParameter("now", now)
            };

            // The whole revert, including the now timestamp, is handed to the procedure in one
            // call outside any transaction.
            DbClient.ExecuteNonQuery("dbo.spAx_Std_OrderRevert", @params);
        }

        /// <summary>
        /// Get the single document details by using orderId
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static DataRow GetDocumentById(int id)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("Id", id)
            };
            // Only the first row is used; no rows gives null.
            var dt = DbClient.GetDataTable("dbo.spAX_Std_Order_Document_GetById", @params);

            if (dt.Rows.Count > 0)
                return dt.Rows[0];

            return null;
        }

        public static string GetOrdersDocumentIds(int orderId)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@Order_Id", orderId)
            };
            // FOR XML PATH('') joins every matching id with a trailing comma, so documents 4 and 9
            // give "4,9,". No documents gives NULL from the query, which is returned as "".
            var orderDocIds = DbClient.GetValueOrDefault<string>(@"SELECT Cast(Id as nvarchar(5)) + ',' 
                FROM dbo.Order_Document 
                WHERE Order_Id = @Order_Id FOR XML PATH('')", @params);

            return orderDocIds ?? "";
        }
        #endregion
        #region ExecuteDb

        public static string GetNewOrderNo(int productId, string productNo = "")
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("Article_Id", productId),
                 new SqlParameter("Article_No", (string.IsNullOrEmpty(productNo) ? (object)DBNull.Value : productNo)),
            };

            // An empty or null productNo is sent as DBNull, while productId always goes as given,
            // 0 included.
            return DbClient.GetValue<string>("dbo.GetNewOrderNo", @params, CommandType.StoredProcedure);
        }
        /// <summary>
        /// Check if Order number exists
        /// </summary>
        /// <param name="orderNo"></param>
        /// <returns>returns number of rows of the given order Nr, or an empty string if there is none</returns>
        public static string CheckOrderNo(string orderNo)
        {
            try
            {
                // The transaction exists only to run the SELECT on. It is never committed and ends
                // when the using block disposes the connection.
                using (var conn = new SqlConnection(DbClient.ConnectionString))
                {
                    conn.Open();
                    SqlTransaction tran = conn.BeginTransaction();
                    SqlCommand cmd = conn.CreateCommand();
                    cmd.Transaction = tran;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = "SELECT Count(Order_No) FROM dbo.Orders o WHERE o.Order_No = @OrderNo";
                    cmd.Parameters.AddWithValue("@OrderNo", orderNo);
                    cmd.CommandTimeout = DbClient.TimeOut;
                    int result = (int) cmd.ExecuteScalar();

                    // A count above 0 comes back as text, for example "2"; no match comes back as
                    // "".
                    if (result > 0)
                        return result.ToString();
                    return "";
                }
            }

            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Counts distinct downtime occasions with Flag 0 on production places of the order's
        /// operator station, and returns true for any count above 0. The caller's connection and
        /// transaction are used only when both are usable. The nolock hints read rows other
        /// transactions have not committed yet.
        /// </summary>
        public static bool UncodedDtoExists(int orderId, SqlConnection con, SqlTransaction trans)
        {
            SqlConnection tmpConn = con;
            SqlTransaction tmpTrans = trans;
            try
            {
                // An open connection passed with a null transaction still gets a new connection
                // here, closed below with the transaction begun on it.
                if (tmpConn == null || tmpConn.State == ConnectionState.Closed || tmpTrans == null)
                {
                    tmpConn = new SqlConnection(DbClient.ConnectionString);
                    tmpConn.Open();
                    tmpTrans = tmpConn.BeginTransaction();
                }

                SqlCommand cmd = tmpConn.CreateCommand();
                cmd.Transaction = tmpTrans;
                cmd.CommandType = CommandType.Text;
                // orderId is an int formatted into the text, so no parameter is added for it.
                cmd.CommandText = "SELECT Count(DISTINCT d.DTOccasion_Id) FROM dbo.DowntimeOccasion d with(nolock) INNER JOIN dbo.ProdPlace p with(nolock) on d.ProdPlace_Id = p.ProdPlace_Id INNER JOIN dbo.Orders o with(nolock) on o.OperatorStation_Id = p.OperatorStation_Id WHERE d.Flag = 0 AND o.Order_id = " + orderId.ToString();
                cmd.CommandTimeout = DbClient.TimeOut;
                int result = (int)cmd.ExecuteScalar();

                // Comparing with the original arguments tells which objects were created here.
                // Only those are rolled back and closed, on success and in the catch, so the
                // caller's transaction and connection stay open.
                if (tmpTrans != trans)
                {
                    tmpTrans.Rollback();
                }

                if (tmpConn != con)
                {
                    tmpConn.Close();
                }
                return (result > 0);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                if (tmpTrans != trans)
                {
                    tmpTrans.Rollback();
                }

                if (tmpConn != con)
                {
                    tmpConn.Close();
                }
                throw;
            }
        }

        /// <summary>
        /// Start/Stop/Complete an order and a batch
        /// If con != null it is expected that transaction to be != null
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="changeOrderStateCommand"></param>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="errorMessage"></param>
        /// <param name="now"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="transactionHandling"></param>
        /// <returns></returns>
        public static bool StartStopOrder(int orderId, ChangeOrderStateCommand changeOrderStateCommand, ref SqlConnection connection, ref SqlTransaction transaction, out string errorMessage, ZonedDateTime now, ZonedDateTime? startTime = null, ZonedDateTime? endTime = null, SqlTransactionHandling transactionHandling = SqlTransactionHandling.NoTransaction, bool gblnDisableOrderCompleteIfUncodedDtoExists = false, int userId = 0)
        {
            //Check params and set up default ones if needed
            //Creade new connection, transaction and open them if needed
            if (connection == null || connection.State == ConnectionState.Closed || transactionHandling == SqlTransactionHandling.StartNow || transactionHandling == SqlTransactionHandling.NoTransaction || transaction == null)
            {
                // A new connection and transaction are created whenever the passed pair can't be
                // used, or when transactionHandling is StartNow or NoTransaction. The refs then
                // hold the new objects, so a connection passed with NoTransaction is replaced
                // rather than reused.
                connection = new SqlConnection(DbClient.ConnectionString);
                connection.Open();
                transaction = connection.BeginTransaction();
            }
            //Check if the order exists anymore
            string commandText = "SELECT COUNT(*) AS CNT from Orders where Order_ID = " + orderId.ToString();
            // orderId is formatted into the text as an int. This command, with its transaction, is
            // reused below for loading the order row.
            SqlCommand cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = commandText;
            cmd.CommandTimeout = DbClient.TimeOut;
            errorMessage = "";

            object val = cmd.ExecuteScalar();
            // COUNT(*) of 0 means the row is gone. Either message here makes the method roll back,
            // close and return false further down.
            if (val == null) //DBNull
            {
                errorMessage = "Cannot access Orders table.";
            }
            else if ((int)val == 0)
            {
                errorMessage = "Record was deleted by another user.";
            }

            // Only a Complete with the flag set runs the uncoded downtime check. It passes this
            // method's connection and transaction, so UncodedDtoExists uses them instead of
            // opening its own.
            if (string.IsNullOrEmpty(errorMessage) && changeOrderStateCommand == ChangeOrderStateCommand.Complete && gblnDisableOrderCompleteIfUncodedDtoExists && UncodedDtoExists(orderId, connection, transaction)) //Checks if the there are uncoded DTOs that does't allow for completing the order
            {
                errorMessage = pdtTek.TekText.GetString(Thread.CurrentThread.CurrentUICulture.Name, "cCantStopOrderMDTExists");
            }

            //Get the current order details required for the update and also check how to update the order 

            bool isCompleted;
            bool isActive;
            using (DataTable dt = new DataTable())
            {
                if (string.IsNullOrEmpty(errorMessage)) //ok so far
                {
                    // The same command now loads the whole order row into dt. Its state flags
                    // drive both the checks below and the choice of batch handling later.
                    cmd.CommandText = "Select * from dbo.Orders WHERE Order_ID = @Order_Id";
                    
                    cmd.Parameters.Add(new SqlParameter("@Order_id", orderId));

                    try
                    {
                        using (SqlDataAdapter adapter = new SqlDataAdapter())
                        {
                            adapter.SelectCommand = cmd;
                            adapter.Fill(dt);
                        }
                    }
                    catch (InvalidOperationException ioe)
                    {
                        Log.Debug($"{nameof(StartStopOrder)}() falied to find order id={orderId}", ioe);
                        return false;
                    }
                    // Pause is refused for an order that is not active. Complete is refused only
                    // for an order that is completed and not active. Start has no state check
                    // here.
                    switch (changeOrderStateCommand)
                    {
                        case ChangeOrderStateCommand.Pause:
                            if (!Convert.ToBoolean(dt.Rows[0]["Active"])) //SWEC-82814:Pause: check if order is in paused state, only ACTIVE orders can be paused
                            {
                                //order was paused by user
                                errorMessage = pdtTek.TekText.GetString(Thread.CurrentThread.CurrentUICulture.Name, "cOrderPausedAlready");
                            }
                            break;
                        case ChangeOrderStateCommand.Complete:
                            //SWEC-36558: check if order complete: it is not allowed to complete order again
                            if (Convert.ToBoolean(dt.Rows[0]["Completed"]) && !Convert.ToBoolean(dt.Rows[0]["Active"]))
                            {
                                //order completed by user
                                errorMessage = pdtTek.TekText.GetString(Thread.CurrentThread.CurrentUICulture.Name, "cOrderCompletedAlready");
                            }
                            break;
                    }
                }// end if (string.IsNullOrEmpty(errorMessage))


                // Any message rolls back and closes even a connection and transaction the caller
                // passed with UseCurrent, so after false the caller's refs point at an ended
                // transaction.
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    transaction.Rollback();
                    connection.Close();
                    return false;
                }

                // The flags are read after the using block's checks, so the Complete branch below
                // knows whether the order had a running or finished batch.
                isCompleted = Convert.ToBoolean(dt.Rows[0]["Completed"]);
                isActive = Convert.ToBoolean(dt.Rows[0]["Active"]);
            }

            //Complete order update string
            string strSql = "";
            string message = "";
            // Missing start or end times default to now. Both pass through RoundToSeconds and lose
            // their zone. @Updated below gets now without rounding.
            DateTime dtStarttime = (startTime ?? now).RoundToSeconds().ToDateTimeUnspecified();
            DateTime dtEndtime = (endTime ?? now).RoundToSeconds().ToDateTimeUnspecified();

            switch (changeOrderStateCommand)
            {
                case ChangeOrderStateCommand.Start:
                    // Each EXEC names its parameters positionally, and only the parameters each
                    // text names are added below. Start takes the order id, start time, user and
                    // updated time; Pause takes the order id and updated time; Complete takes the
                    // order id, end time and updated time.
                    strSql = "Exec dbo.spAx_Std_OrderStart  @Order_id, @StartTime, @User_id, @Updated";
                    break;
                case ChangeOrderStateCommand.Pause:
                    strSql = "Exec dbo.spAx_Std_StopOrder @Order_id, @Updated";
                    break;
                case ChangeOrderStateCommand.Complete:
                    strSql = "Exec dbo.spAx_Std_CompleteOrder @Order_id, @EndTime, @Updated";
                    break;
            }

            cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = strSql;
            cmd.CommandTimeout = DbClient.TimeOut;
            cmd.Parameters.Add(new SqlParameter("@Order_id", orderId));
            cmd.Parameters.Add(new SqlParameter("@Updated", now.ToDateTimeUnspecified()));
            switch (changeOrderStateCommand)
            {
                case ChangeOrderStateCommand.Start:
                    cmd.Parameters.Add(new SqlParameter("@StartTime", dtStarttime));
                    // The Exec text names @User_id, so it is always declared; no user (0) goes as NULL.
                    cmd.Parameters.Add(new SqlParameter("@User_id", userId != 0 ? (object)userId : DBNull.Value));
                    break;
                case ChangeOrderStateCommand.Complete:
                    cmd.Parameters.Add(new SqlParameter("@EndTime", dtEndtime));
                    break;
            }

            //Execute the update
            //and update the order batches if needed
            try
            {
                switch (changeOrderStateCommand)
                {
                    case ChangeOrderStateCommand.Start:
                        cmd.ExecuteNonQuery();
                        // On Start the order procedure runs first and the batch is started after
                        // it. A failed batch start rolls back both, and its message is appended to
                        // errorMessage.
                        if (!StartOrderBatch(orderId, userId, ref message, startTime ?? now, SqlTransactionHandling.UseCurrent, connection, transaction))
                        {
                            transaction.Rollback();
                            connection.Close();
                            errorMessage += message;
                            return false;
                        }
                        break;
                    case ChangeOrderStateCommand.Pause:
                        // On Pause the batch is stopped before the order procedure runs, so a
                        // failed batch stop leaves the order untouched once the rollback runs.
                        if (!StopOrderBatch(orderId, ref message, endTime ?? now,
                                SqlTransactionHandling.UseCurrent, connection, transaction))
                        {
                            transaction.Rollback();
                            connection.Close();
                            errorMessage += message;
                            return false;
                        }
                        cmd.ExecuteNonQuery();
                        break;
                    case ChangeOrderStateCommand.Complete:
                        // On Complete the batch is stopped only when the row was completed or
                        // active. For example, an order that is neither goes straight to
                        // dbo.spAx_Std_CompleteOrder without StopOrderBatch.
                        if ((isCompleted || isActive) &&
                                    !StopOrderBatch(orderId, ref message, endTime ?? now,
                                    SqlTransactionHandling.UseCurrent, connection, transaction))
                        {
                                transaction.Rollback();
                                connection.Close();
                                errorMessage += message;
                                return false;
                        }
                        cmd.ExecuteNonQuery();
                        break;
                }

                // Commit and NoTransaction commit and close here. StartNow and UseCurrent leave
                // the transaction and connection open for the caller to end through the ref
                // parameters.
                if ((transactionHandling == SqlTransactionHandling.Commit) ||
                    (transactionHandling == SqlTransactionHandling.NoTransaction))
                {
                    //Commit and close connection
                    transaction.Commit();
                    connection.Close();
                }
            }
            catch (Exception e)
            {
                // Exceptions from the commands are logged, rolled back and rethrown.
                // StartOrderBatch and StopOrderBatch catch their own exceptions and return false,
                // so their failures take the rollback branches above instead.
                Log.Exception(e);
                transaction.Rollback();
                connection.Close();
                throw;
            }

            return true;
        }// end function StartStopOrder()

        public static bool StartOrderBatch(int orderId, int userId, ref string errorMessage, ZonedDateTime startTime, SqlTransactionHandling transactionHandling = SqlTransactionHandling.NoTransaction, SqlConnection connection = null, SqlTransaction transaction = null)
        {
            bool batchSuccessfullyCompleted = false;
            try
            {
                SqlCommand batchCmd = connection.CreateCommand();
                batchCmd.Transaction = transaction;
                batchCmd.CommandType = CommandType.StoredProcedure;
                batchCmd.CommandText = "dbo.spAx_Std_StartOrderBatch";
                batchCmd.CommandTimeout = DbClient.TimeOut;
                // As an Output-only parameter, its initial false value is not sent. DbType Boolean
                // maps to SQL bit.
                batchCmd.Parameters.Add(new SqlParameter("@BatchCompleted", batchSuccessfullyCompleted)
                {
                    DbType = DbType.Boolean,
                    Direction = ParameterDirection.Output
                });
                batchCmd.Parameters.Add(new SqlParameter("@order_id", orderId));
                batchCmd.Parameters.Add(new SqlParameter("@User_id", userId));
                batchCmd.Parameters.Add(new SqlParameter("@Now", startTime.RoundToSeconds().ToDateTimeUnspecified()));
                batchCmd.ExecuteNonQuery();

                // A NULL output makes Convert.ToBoolean throw InvalidCastException, which the
                // catch turns into false with that exception's message.
                batchSuccessfullyCompleted = Convert.ToBoolean(batchCmd.Parameters["@BatchCompleted"].Value);
                if (!batchSuccessfullyCompleted)
                {
                    errorMessage = "The last batch is not completed";
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                errorMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs dbo.spAx_Std_StopOrderBatch on the given connection and transaction, then starts
        /// UpdatePUTime on a separate thread. That thread runs through DbClient outside this
        /// transaction and can begin before the caller commits. Exceptions come back as false with
        /// the message in errorMessage.
        /// </summary>
        public static bool StopOrderBatch(int orderId, ref string errorMessage, ZonedDateTime endTime, SqlTransactionHandling transactionHandling = SqlTransactionHandling.NoTransaction, SqlConnection connection = null, SqlTransaction transaction = null)
        {
            try
            {
                SqlCommand batchCmd = connection.CreateCommand();
                batchCmd.Transaction = transaction;
                batchCmd.CommandType = CommandType.StoredProcedure;
                batchCmd.CommandText = "dbo.spAx_Std_StopOrderBatch";
                batchCmd.Parameters.Add(new SqlParameter("@endTime", endTime.RoundToSeconds().ToDateTimeUnspecified()));
                batchCmd.Parameters.Add(new SqlParameter("@order_id", orderId));
                batchCmd.CommandTimeout = DbClient.TimeOut;
                batchCmd.ExecuteNonQuery();

                RunUpdatePUTime(orderId);

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                errorMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Every exception from the procedure call is caught and dropped without logging, so a
        /// failed PU time update is not visible to any caller.
        /// </summary>
        public static void UpdatePUTime(int order_Id)
        {
            try
            {
                var @params = new List<SqlParameter>
                {
                    new SqlParameter("@Order_Id", order_Id)
                };
                DbClient.ExecuteNonQuery("[dbo].[spAx_Std_UpdatePUTime]", @params);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Start new thread for the call of the spAx_Std_UpdatePUTime SP
        /// This is needed not to hang the main thread (the UI one)
        /// This is fire and forget thread creating
        /// </summary>
        /// <param name="order_Id"></param>
        public static void RunUpdatePUTime(int order_Id)
        {            
            // A new Thread is a foreground thread by default, so a running update keeps the
            // process alive until the procedure returns. Nothing waits for it or sees its result.
            var thread = new Thread(() =>
            {
                UpdatePUTime(order_Id);
            });
            thread.Start();            
        }

        #endregion

        public static double GetOrderAmounts(int order_id, DateTime now)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@Order_Id", order_id),
                new SqlParameter("@Now", now)
            };

            // The count is read as a double with the given now, outside any transaction.
            return DbClient.GetValue<double>("dbo.spAx_Std_GetProducedByOrderId", @params, CommandType.StoredProcedure);
        }

        public static DataSet GetFilteredOrdersForView(int orderFilterType = 1,
            int status = 0,
            int topN = Int32.MaxValue, string loggedInOS = "", List<int> orderIds = null, 
            DateTime? startTime = null, DateTime? endTime = null, DateTime? plannedStartTime = null, DateTime? plannedEndTime = null, string orderNo = "", string productNo = "", int osId = 0)
        {
            // Only status, topN and the machine's local DateTime.Now are always sent. Every other
            // filter is added only when set. For example, orderIds [5, 8] go as "5,8", and an
            // orderFilterType of 0 or below leaves out @OrderFilterSelectionType.
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@orderStatus", status),
                new SqlParameter("@TopNRec", topN),
                new SqlParameter("@Now", DateTime.Now)
            };

            if (!string.IsNullOrEmpty(loggedInOS))
                @params.Add(new SqlParameter("@LoggedinOS", loggedInOS));
            if (orderIds != null && orderIds.Any())
                @params.Add(new SqlParameter("@OrderId", String.Join(",", orderIds)));
            if (orderFilterType > 0)
                @params.Add(new SqlParameter("@OrderFilterSelectionType", orderFilterType));
            if (startTime.HasValue)
                @params.Add(new SqlParameter("@DateBeg", startTime.Value));
            if (endTime.HasValue)
                @params.Add(new SqlParameter("@DateEnd", endTime.Value));
            if (plannedStartTime.HasValue)
                @params.Add(new SqlParameter("@PlannedDateBeg", plannedStartTime.Value));
            if (plannedEndTime.HasValue)
                @params.Add(new SqlParameter("@PlannedDateEnd", plannedEndTime.Value));
            if (!string.IsNullOrEmpty(orderNo))
                @params.Add(new SqlParameter("@Order_No", orderNo));
            if (!string.IsNullOrEmpty(productNo))
                @params.Add(new SqlParameter("@ProductNo", productNo));
            if (osId > 0)
                @params.Add(new SqlParameter("@OperatorStationId", osId));

            return DbClient.GetDataSet("dbo.spAx_Std_Orders_GetForView_OPT_1", @params,
                CommandType.StoredProcedure);
        }

        /// <summary>
        /// Updates the order todays produced amount for given order.
        /// </summary>
        /// <param name="order_Id"></param>
        /// <param name="amount"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        public static bool ChangeTodayTotalAmount(int order_Id, double amount, ZonedDateTime time, bool? useStartCounter, SqlTransaction transaction = null)
        {
            // A null useStartCounter is sent as DBNull. The time goes as a local wall-clock
            // DateTime with Kind Unspecified, and the method returns true when DbClient reports
            // more than 0 affected rows.
            var @params = new List<SqlParameter>
            {
                new SqlParameter("amount", amount),
                new SqlParameter("order_Id", order_Id),
                new SqlParameter("time", time.ToDateTimeUnspecified()),
                new SqlParameter("useStartCounter", useStartCounter.HasValue ? useStartCounter.Value : Convert.DBNull )
            };
            return DbClient.ExecuteNonQuery("dbo.spAx_std_PUTimeEnd_UpdateProduced", @params, CommandType.StoredProcedure, transaction) > 0;
        }

        public static DataTable GetOrdersMaterial(int Order_Id)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("Order_Id", Order_Id)
            };
            // Reads from a table-valued function through a text query, passing the order id as a
            // parameter.
            var strSql = "SELECT * FROM [dbo].[fn_GetOrderMaterialsProdScrapAmount](@Order_Id)";
            return DbClient.GetDataTable(strSql,@params, CommandType.Text);
        }

        /// <summary>
        /// Builds one text batch and runs it in a single call, optionally on the caller's
        /// transaction. It returns true whenever no exception escapes from DbClient.
        /// </summary>
        public static bool SaveOrdersMaterial(int orderId, double nrOperators, List<Tuple<int, double>> materials, SqlTransaction transaction = null)
        {
            StringBuilder sqlText = new StringBuilder();
            List<SqlParameter> dbParams = new List<SqlParameter>(){new SqlParameter("@order_Id", orderId)};

            // A negative nrOperators, such as -1, skips the persons update; 0 is still written.
            if (nrOperators >= 0)
            {
                dbParams.Add(new SqlParameter("@nrPersons", nrOperators));
                sqlText.AppendLine("UPDATE dbo.Orders SET NumberOfPersonsUsed = @nrPersons WHERE Order_Id = @order_Id;");                
            }

            if (materials != null && materials.Any())
            {
                // Each tuple is (SequenceNumber, UsedAmount) and gets its own numbered parameter
                // pair. For example, two materials produce @SequenceNumber0/@UsedAmount0 and
                // @SequenceNumber1/@UsedAmount1 and two UPDATE lines, all sharing @order_Id.
                for (int i = 0; i <= materials.Count() - 1; i++)
                {
                    dbParams.Add(new SqlParameter(string.Format("@UsedAmount{0}", i), materials[i].Item2));
                    dbParams.Add(new SqlParameter(string.Format("@SequenceNumber{0}", i), materials[i].Item1));
                    sqlText.AppendLine(string.Format("UPDATE dbo.Orders_Material SET UsedAmount=@UsedAmount{0} ", i) +
                        string.Format("WHERE Order_Id = @order_Id AND SequenceNumber=@SequenceNumber{0};", i));
                }
            }

            // With nothing to update, no database call is made at all.
            if (!string.IsNullOrEmpty(sqlText.ToString()))
                DbClient.ExecuteNonQuery(sqlText.ToString(), dbParams, CommandType.Text, transaction);

            return true;
        }

        public static DataTable GetOrdersPlannedRealTime(int orderId, ZonedDateTime now, SqlTransaction transaction = null)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("Order_Id", orderId),
                new SqlParameter("now", now.ToDateTimeUnspecified())
            };
            var strSql = "SELECT * FROM [dbo].[fn_GetOrdersPlannedRealTime](@Order_Id, @now)";
            // Reads the function's rows for the order and now, converted to a zone-less DateTime,
            // on the optional transaction.
            return DbClient.GetDataTable(strSql, @params, CommandType.Text, true, 0, transaction);
        }

        public static bool SaveOrdersProdTimeNotes(int Order_id, string notes)
        {
            // Reads the current Notes and writes them back with the new text appended directly,
            // with no separator. For example, "abc" plus "def" gives "abcdef". It returns true
            // whenever no exception escapes.
            string sqltext ="DECLARE @Note nvarchar(4000) ";
            sqltext +="SET @Note = (SELECT Notes from Orders where Order_Id = @order_Id)";
            // A NULL Notes counts as empty. The result is limited to 4000 characters.
            sqltext +="SET @Note = isnull(@Note, '') + @Notes ";
            sqltext +="UPDATE Orders SET Notes = @Note where Order_ID = @order_Id ";
            var @params = new List<SqlParameter>
            {
                new SqlParameter("order_Id", Order_id),
                new SqlParameter("Notes", notes)
            };
            DbClient.ExecuteNonQuery(sqltext, @params, CommandType.Text, null);

            return true;
        }

        public static DataSet GetOrdersForTG(DateTime startTime, DateTime endTime, string loggedInOS, DateTime? nowDate = null)
        {
            // nowDate defaults to the machine's local DateTime.Now; the other values are passed
            // unchanged.
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@FromTime", startTime), new SqlParameter("@ToTime", endTime),
                new SqlParameter("@LoggedinOS", loggedInOS), new SqlParameter("@now", nowDate ?? DateTime.Now)
            };
            return DbClient.GetDataSet("[dbo].[spAx_Std_Orders_GetForTimeGraph]", @params);
        }

        public static DataTable GetOrdersByOSes(string OSes)
        {
            // A null or empty OSes returns null rather than an empty table, so callers must check
            // for null.
            if (!string.IsNullOrEmpty(OSes))
            {
                var @params = new List<SqlParameter>
                {
                    new SqlParameter("@OsId", OSes)
                };
                return DbClient.GetDataTable("dbo.sp_Ax_Std_GetStartedOrdersByOSes", @params);
            }

            return null;
        }

        /// <summary>
        /// used in change order dialog.
        /// </summary>
        /// <param name="OrderId"></param>
        /// <returns></returns>
        public static bool CheckIfOrderExists(string OrderId)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@OrderId", OrderId)
            };
            // Converts the number DbClient.ExecuteNonQuery returns for the procedure to bool, so
            // any nonzero value gives true.
            return Convert.ToBoolean(DbClient.ExecuteNonQuery("dbo.spAx_Std_CheckIfOrderExists", @params));
        }

        public static bool IsHavePauseChangeOverOnOs(int orderId)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@OrderId", orderId)
            };
            // True for any procedure result above 0.
            return DbClient.GetValue<int>("dbo.spAx_Std_CheckIfPauseChangeOverOnOs", @params, CommandType.StoredProcedure) > 0;
        }

        public static int? GetPpId(int orderId)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@Order_id", orderId)
            };
            var ppId = DbClient.GetValueOrDefault<int>("dbo.spAx_Std_ProdplaceGetByOrder", @params, CommandType.StoredProcedure);
            // A result of 0 becomes null, so "no production place" and an id of 0 cannot be told
            // apart.
            return ppId == 0 ? null : (int?) ppId;
        }

        public static DataTable GetMultipleOrdersChangeAmountData(string orderIds)
        {
            // Whitespace-only input returns null without a call; a null orderIds throws on Trim.
            if (orderIds.Trim() == "")
            {
                return null;
            }
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@OrderIds", orderIds)
            };
            return DbClient.GetDataTable("dbo.spAx_Std_GetMultipleOrdersChangeAmountData", @params);
        }

        public static bool BatchlessOrdersExist(string orderIds)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@OrderIds", orderIds)
            };
            // True only for a result of exactly 1. The procedure name is used without the dbo
            // schema prefix.
            return DbClient.GetValueOrDefault<int>("spAx_Std_BatchlessOrdersExist", @params, CommandType.StoredProcedure) == 1;
        }
        
        public static void ChangeAmountData(int orderId, double amount, DateTime now)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@OrderId", orderId), new SqlParameter("@Amount", amount), new SqlParameter("@now", now)
            };
            // Passes one order's amount and now to the procedure, outside any transaction.
            DbClient.ExecuteNonQuery("dbo.spAx_std_PUTimeEnd_UpdateProduced_Multiple", @params);
        }

        public static Orders.PrintLabelData GetPrintLabelData(int orderId)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("OrderId", orderId)
            };
            var dt = DbClient.GetDataTable("dbo.spAx_Std_GetPrintLabelData", @params);
            // A null table or no rows gives null. Otherwise only the first row is turned into
            // label data, with estimatedamount read as a nullable double.
            if (dt == null || dt.Rows.Count == 0)
                return null;
            var dr = dt.Rows[0];

            return new Orders.PrintLabelData(dr.Field<string>("sitename"), dr.Field<string>("departmentname"), dr.Field<string>("operatorstationname"),
                dr.Field<string>("impmachineid"), dr.Field<string>("order_no"), dr.Field<string>("operation"), dr.Field<string>("productNo"),
                dr.Field<string>("productDes"), dr.Field<double?>("estimatedamount"));
        }

        public static NamedObjectCollection GetActiveOrderForOs(int os_Id)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@OperatorStation_Id", os_Id)
            };
            var dt = DbClient.GetDataTable("dbo.spAx_Std_GetActiveOrderForOs", @params);
            if (dt.Rows.Count == 0)
            {
                return new NamedObjectCollection();
            }

            // The DataRow is handed back through a conversion that NamedObjectCollection provides,
            // and no rows gives an empty collection rather than null.
            return dt.Rows[0];
        }

        /// <summary>
        /// Filled by GetOrderStartEndCountersInfo. The default value, with OrderId 0, null amounts
        /// and false, is what that method returns when there is no row or the read fails.
        /// </summary>
        public struct OrderCountersInfo {
            public Int32 OrderId;
            public double? StartAmount;
            public Boolean StartCounterActive;
            public double? EndAmount;
            public string Unit;
        }

        public static bool ChangeOrderCommonFields(ref OrderParameters order, ref string errorMessage)
        {
            // A missing station or a blank order number returns false without any database call
            // and leaves errorMessage unchanged.
            if (order.OperatorStationId == 0 || string.IsNullOrWhiteSpace(order.OrderNumber))
            {
                return false;
            }
            try
            {
                var orderId = new SqlParameter("@Order_Id", order.OrderId)
                {
                    Direction = ParameterDirection.InputOutput,
                    SqlDbType = SqlDbType.Int,
                    Value = order.OrderId
                };
                // An OrderId of 0 is sent as NULL. Whatever id the procedure writes back is stored
                // in order.OrderId, and a NULL written back makes the (int) cast throw. That is
                // caught below as false with the cast's message.
                if (order.OrderId == 0)
                    orderId.Value = DBNull.Value;
                string commandText = "dbo.spAx_Std_ChangeExistingOrder";
                // ProductNumber and ProductDescription go as given. A null Value on a SqlParameter
                // is not sent as DBNull, unlike the DBNull mapping in SetOrderSQLParams.
                var @params = new List<SqlParameter>
                {
                    new SqlParameter("@OperatorStation_Id", order.OperatorStationId), orderId,
                    new SqlParameter("@UserId", order.UserId), new SqlParameter("@EstimatedAmount", order.EstimatedAmount),
                    new SqlParameter("@Order_No", order.OrderNumber),
                    new SqlParameter("@ProductNo", order.ProductNumber),
                    new SqlParameter("@ProductDes", order.ProductDescription),
                    new SqlParameter("@AmountPerPulseStart", order.AmountPerPulseStart),
                    new SqlParameter("@AmountPerUnit", order.AmountPerUnit),
                    new SqlParameter("@MaterialCostPerUnit", order.MaterialCostPerUnit),
                    new SqlParameter("@OPUnitTime", order.GoalCycleTime)
                };
                DbClient.ExecuteNonQuery(commandText, @params);
                order.OrderId = (int)orderId.Value;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                errorMessage = e.Message;
                return false;
            }
            return true;
        }

        public static OrderCountersInfo GetOrderStartEndCountersInfo(int orderId)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@order_Id", orderId)
            };
            try
            {
                var dt = DbClient.GetDataTable("dbo.spAx_Std_GetOrderStartEndCountersInfo", @params);
                if (dt.Rows.Count == 0)
                    return default(OrderCountersInfo);
                var dr = dt.Rows[0];
                // Null StartAmount and EndAmount become 0 here, so they are null only in the
                // default struct. StartCounterActive is true only when the value read is 1.
                return new OrderCountersInfo()
                {
                    OrderId = orderId,
                    StartAmount = dr.CastAs("StartAmount", default(double?)) ?? 0,
                    StartCounterActive = (dr.CastAs("StartCounterActive", 0) == 1),
                    EndAmount = dr.CastAs("EndAmount", default(double?)) ?? 0,
                    Unit = dr.CastAs("Unit", default(string))
                };
            }
            catch (Exception e)
            {
                // A failed read is logged and gives the same default as a missing row; OrderId 0
                // marks both cases.
                Log.Exception(e);
                return default(OrderCountersInfo);
            }
        }

        public static void FixStartEndCountersMismatch(int orderId)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@order_Id", orderId), new SqlParameter("@now", DateTime.Now)
            };
            try
            {
                // Sends the machine's local DateTime.Now. Exceptions are logged and swallowed, so
                // callers can't tell whether the fix ran.
                DbClient.ExecuteNonQuery("dbo.spAx_Std_FixStartEndCountersMismatch", @params);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Customer specific function. takes one order id decides and returns if the provided order Is first on given OS or not.
        /// </summary>
        public static bool IsOrderFirstOperation(int orderId)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@OrderId", orderId)
            };

            // The procedure's result is read through GetValueOrDefault as a bool and returned
            // unchanged.
            return DbClient.GetValueOrDefault<bool>("dbo.spAx_Std_IsFirstOperation", @params, CommandType.StoredProcedure);
        }

        /// <summary>
        /// Customer specific function. takes one order id decides and returns if the previous order for the same article started and ended.
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public static bool IsPreviousOrderFinished(int orderId)
        {
            var @params = new List<SqlParameter>
            {
                new SqlParameter("@OrderId", orderId)
            };

            // The procedure's result is read through GetValueOrDefault as a bool and returned
            // unchanged.
            return DbClient.GetValueOrDefault<bool>("dbo.spAx_Cust_Jaldator_IsPreviousOrderFinished", @params, CommandType.StoredProcedure);
        }

    }//end class OrderController

}//end namespace SYNORA
