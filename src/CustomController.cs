/*
 * Runs customer-specific stored procedures for order labels and for the man-hours of an order. The
 * label procedure names are kept as constants. Each method only builds parameters and makes one or
 * two calls, so all validation happens in the database. AddPrintLabelGalnenex is the only method
 * with branching. It sends a number range and a label count as separate calls to the same
 * procedure, and each call happens only when both of its values are present.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using PDT.BL.Common.Classes;
using PDT.BL.Common.DB;
namespace SYNORA
{
    public  class CustomController: BaseController
    {
        /// <summary>
        /// Procedure names used by the label methods below.
        /// </summary>
        public const string spOrderForLabelQuaroro = "dbo.spAx_Cust_Quaroro_GetOrderForLabel";
        public const string spGetOrderForLabelCyvinia = "dbo.spAx_Cust_Cyvinia_GetOrderForLabel";
        public const string spSetOrderPrintLabel = "dbo.spAx_Cust_Cyvinia_SetOrderPrintLabel";
        public const string spAddPrintLabel = "dbo.spAx_Cust_Galnenex_AddPrintLabel";

        public static DataTable GetOrderForLabelQuaroro(int orderId)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("OrderId",orderId)
            };
            return DbClient.GetDataTable(spOrderForLabelQuaroro, parameters);
        }

        public static DataTable GetOrderForLabelCyvinia(int orderId)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("OrderId",orderId)
            };
            return DbClient.GetDataTable(spGetOrderForLabelCyvinia, parameters);
        }
        /// <summary>
        /// Sends the label count and the amount per pallet for one order to the print-label
        /// procedure.
        /// </summary>
        public static void SetOrderPrintLabel(int orderId, int numberOfLabel, int amountPerPallet)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("Order_Id",orderId),
                new SqlParameter("NumberOfLabels", numberOfLabel),
                new SqlParameter("AmountPerPallet", amountPerPallet)
            };

            DbClient.ExecuteNonQuery(spSetOrderPrintLabel, parameters);
        }

        /// <summary>
        /// The two blocks run independently. From 1 and to 10 with the rest null makes one call
        /// carrying only FromNum and ToNum. All four values make two calls, and a lone fromNum
        /// makes none.
        /// </summary>
        public static void AddPrintLabelGalnenex(int orderId, int? fromNum, int? toNum, int? numberOfLabel, int? amountPerPallet)
        {
            if (fromNum != null && toNum != null)
            {
                var parameters = new List<SqlParameter>
                {
                    new SqlParameter("Order_Id", orderId),
                    new SqlParameter("FromNum",fromNum),
                    new SqlParameter("ToNum",toNum)
                };

                DbClient.ExecuteNonQuery(spAddPrintLabel, parameters);
            }
            // This block uses the same procedure as the range call above, but sends only the count
            // pair.
            if (numberOfLabel != null && amountPerPallet != null)
            {
                var parameters = new List<SqlParameter>
                {
                    new SqlParameter("Order_Id", orderId),
                    new SqlParameter("NumberOfLabels", numberOfLabel),
                    new SqlParameter("AmountPerPallet", amountPerPallet)
                };
                DbClient.ExecuteNonQuery(spAddPrintLabel, parameters);
            }
        }

        /// <summary>
        /// Replaces the man-hour figure of an order with newManHour in a single procedure call.
        /// </summary>
        public static void Fendatia_ChangeManHourForCompletedOrder(int orderId, double newManHour)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@Order_Id", orderId),
                new SqlParameter("@ManHour", newManHour)
            };

            DbClient.ExecuteNonQuery("dbo.spAX_Cust_Fendatia_ChangeManHourForOrder", parameters);
        }

        /// <summary>
        /// Returns the man-hour rows of one order as the procedure delivers them.
        /// </summary>
        public static DataTable GetManHoursForOrder_Fendatia(int orderId)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("Order_Id", orderId)
            };

            return DbClient.GetDataTable("dbo.spAx_Cust_Fendatia_GetManHoursForOrder", parameters);
        }
    }
}
