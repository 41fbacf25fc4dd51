/*
 * Reads and records reported quantities for an order: two readers return scrapped and reported
 * totals so far, and three writers insert a report row and manual end and scrap time entries.
 * Every writer takes an optional SqlTransaction, so a caller can put several inserts in one
 * transaction, and the ...ByScrap reader requires one so it can run inside that same transaction.
 * ZonedDateTime values are sent as local wall-clock time with the zone dropped.
 */
namespace SYNORA
{
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using Microsoft.VisualBasic;
    using NodaTime;
    using PDT.BL.Common.DB;
    using PDT.BL.Standard.Machines.Controller;

    public class ReportAmountController : BaseController
    {
        public static DataTable GetScrappedAndReportedUntilNowByOrderId(int OrderId)
        {
            var pList = new List<SqlParameter>
            {
                new SqlParameter("Order_Id", OrderId)
            };
            return DbClient.GetDataTable("dbo.spAX_Std_GetScrappedAndReportedForReportAmount", pList);
        }

        /// <summary>
        /// The transaction is passed through to DbClient, so this read runs on the caller's open
        /// transaction instead of a separate connection.
        /// </summary>
        public static DataTable GetScrappedAndReportedUntilNowByOrderIdAndScrap(int OrderId, SqlTransaction transaction)
        {
            var pList = new List<SqlParameter>
            {
                new SqlParameter("Order_Id", OrderId)
            };
            return DbClient.GetDataTable("dbo.spAX_Std_GetScrappedAndReportedForReportAmountByScrap", pList, CommandType.StoredProcedure, true, 0L, transaction);
        }

        public static void InsertToOrderReport(ZonedDateTime reportDate, int OrderId, int UserId, double ReportedApprovedAmount, double ReportedScrappedAmount, string Notes, string Signature, string Location = null, SqlTransaction transaction = null, string OrderAction = null, int ScrapTypeId = 0)
        {
            // OrderAction picks the event text by exact, case-sensitive match: "Finish" gives
            // "Order finished", "Pause" gives "Order paused", "Scrap add" is kept as is, and null
            // or anything else stays "Partly report".
            var reportEvent = "Partly report";
            switch (OrderAction)
            {
                case "Finish":
                    reportEvent = "Order finished";
                    break;
                case "Pause":
                    reportEvent = "Order paused";
                    break;
                case "Scrap add":
                    reportEvent = OrderAction;
                    break;
            }

            var pList = new List<SqlParameter>
            {
                new SqlParameter("Order_Id", OrderId),
                new SqlParameter("User_Id", UserId),
                new SqlParameter("ReportedApprovedAmount", ReportedApprovedAmount),
                new SqlParameter("ReportedScrappedAmount", ReportedScrappedAmount),
                new SqlParameter("ReportDate", reportDate.ToDateTimeUnspecified()),
                new SqlParameter("Notes", Notes),
                new SqlParameter("Signature", Signature),
                new SqlParameter("ReportEvent", reportEvent)
            };
            // ScrapTypeId 0 means no scrap type and the parameter is omitted.
            if (ScrapTypeId != 0)
            {
                pList.Add(new SqlParameter("ScrapTypeId", ScrapTypeId));
            }

            if (!string.IsNullOrEmpty(Location))
            {
                // Strings.Left keeps at most the first 100 characters, e.g. a 150-character
                // location is cut to 100 and shorter ones pass unchanged; null or empty locations
                // are not sent.
                pList.Add(new SqlParameter("Location", Strings.Left(Location, 100)));
            }

            DbClient.ExecuteNonQuery("[dbo].[spAx_Std_ReportedAmount_Insert]", pList, CommandType.StoredProcedure, transaction);
        }

        public static bool InsertToPUTimeEndManual(int order_Id, double amount, ZonedDateTime time, SqlTransaction transaction = null)
        {
            var pList = new List<SqlParameter>
            {
                new SqlParameter("amount", amount),
                new SqlParameter("order_Id", order_Id),
                new SqlParameter("time", time.ToDateTimeUnspecified()),
            };

            // True when ExecuteNonQuery reports at least one affected row; a count of 0 gives
            // false.
            return DbClient.ExecuteNonQuery("dbo.[spAx_std_PUTimeEndManual_Insert]", pList, CommandType.StoredProcedure, transaction) > 0;
        }

        public static bool InsertToPUTimeScrappedManual(int orderId, double amount, ZonedDateTime time, SqlTransaction transaction = null)
        {
            var pList = new List<SqlParameter>
            {
                new SqlParameter("amount", amount),
                new SqlParameter("order_Id", orderId),
                new SqlParameter("time", time.ToDateTimeUnspecified()),
            };

            // Same contract as the end-time insert, but through the scrapped-time procedure.
            return DbClient.ExecuteNonQuery("dbo.[spAx_std_PUTimeScrappedManual_Insert]", pList, CommandType.StoredProcedure, transaction) > 0;
        }
    }
}
