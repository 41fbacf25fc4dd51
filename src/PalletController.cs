/*
 * Static data-access helpers for pallets: each method packs its arguments into SqlParameters and
 * hands them to DbClient, which runs a stored procedure or, for reprints, an inline SQL statement.
 * Two queries list rolls attached to pallets or still free, filtered by operator station and
 * order. Finishing marks the pallets in an ids string ready for export and print. Reprint listing
 * works per order and reprint requests per pallet, and no state is kept between calls.
 */
namespace SYNORA
{
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using NodaTime;
    using PDT.BL.Common.Classes;
    using PDT.BL.Common.DB;
    using PDT.BL.Standard.Machines.Controller;

    public class PalletController : BaseController
    {
        /// <summary>
        /// The exists guard stops a pallet being queued twice, so repeated reprint requests for the
        /// same pallet leave a single PalletPrint row.
        /// </summary>
        private const string reprintSql = "if not exists(select * from PalletPrint where Pallet_Id = @palletId) insert into PalletPrint values(@palletId)";

        public static DataTable GetAttachedRolls(int osId, int orderId = 0)
        {
            List<SqlParameter> pList = new List<SqlParameter>();
            // Ids of zero or less are omitted rather than sent, e.g. GetAttachedRolls(0, 42) sends
            // only OrderId=42 and the procedure's defaults cover OSId.
            if (osId > 0)
            {
                pList.Add(new SqlParameter("OSId", osId));
            }

            if (orderId > 0)
            {
                pList.Add(new SqlParameter("OrderId", orderId));
            }

            return DbClient.GetDataTable("dbo.spAx_Std_Pallet_GetAttachedRolls", pList);
        }

        public static DataTable GetFreeRolls(int osId, int orderId = 0, bool GetOngoing = false)
        {
            List<SqlParameter> pList = new List<SqlParameter>();
            if (osId > 0)
            {
                pList.Add(new SqlParameter("OSId", osId));
            }

            if (orderId > 0)
            {
                pList.Add(new SqlParameter("OrderId", orderId));
            }

            // Unlike the ids, GetOngoing is always sent, so false reaches the procedure
            // explicitly.
            pList.Add(new SqlParameter("GetOngoing", GetOngoing));

            return DbClient.GetDataTable("dbo.spAx_Std_Pallet_GetFreeRolls", pList);
        }

        public static void FinishPallet(int osId, string ids, ZonedDateTime now)
        {
            // A null or empty ids string returns without touching the database.
            if (string.IsNullOrEmpty(ids))
            {
                return;
            }

            // now is sent as its local wall-clock time with the zone dropped by
            // ToDateTimeUnspecified.
            var pList = new List<SqlParameter>
             {
                new SqlParameter("OSId", osId),
                new SqlParameter("ids", ids),
                new SqlParameter("status", PalletExportStatus.ReadyToExportAndPrint),
                new SqlParameter("now", now.ToDateTimeUnspecified())
             };
            DbClient.ExecuteNonQuery("dbo.spAx_Std_Pallet_Finish", pList);
        }

        public static DataTable GetForReprint(int orderId)
        {
            var pList = new List<SqlParameter>
             {
                new SqlParameter("OrderId", orderId)
             };
            return DbClient.GetDataTable("dbo.spAX_Std_Pallets_GetForReprint", pList);
        }

        public static void ReprintPallet(int palletId)
        {
            var pList = new List<SqlParameter>
             {
                new SqlParameter("palletId", palletId)
             };
            // The only call here that runs plain SQL text instead of a stored procedure name.
            DbClient.ExecuteNonQuery(reprintSql, pList, CommandType.Text);
        }
    }
}
