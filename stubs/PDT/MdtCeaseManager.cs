// Replaces the maker's manual-downtime manager (PDT.BL.AXS.Managers.MdtCeaseManager), which can't be had:
// opens and ends manual downtime (pause/cease) occasions with parameterised SQL.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using PDT.BL.Common.DB;

namespace PDT.BL.AXS.Managers
{
    public interface IMdtCeaseManager
    {
        int ProdplaceId { set; }
        DateTime StartTime { set; }
        int DtTypeId { set; }
        void StopMdt();
        int StartMdt();
    }

    public class MdtCeaseManager : IMdtCeaseManager
    {
        public static MdtCeaseManager Instance { get; } = new MdtCeaseManager();

        public int ProdplaceId { get; set; }
        public DateTime StartTime { get; set; }
        public int DtTypeId { get; set; }

        List<SqlParameter> Parameters() => new List<SqlParameter>
        {
            new SqlParameter("ProdplaceId", ProdplaceId), new SqlParameter("StartTime", StartTime), new SqlParameter("DtTypeId", DtTypeId)
        };

        /// <summary>Ends, at StartTime, the open manual downtime of the type on the place.</summary>
        public void StopMdt() => new DatabaseClient().ExecuteNonQuery(new SqlText(
            "UPDATE DowntimeOccasion o JOIN DTType_DTOccasion c ON c.DTOccasion_Id = o.DTOccasion_Id " +
            "SET o.EndTime = @StartTime, o.Updated = @StartTime " +
            "WHERE o.ProdPlace_Id = @ProdplaceId AND c.DTType_Id = @DtTypeId AND o.IsMDT = 1 AND o.EndTime IS NULL"), Parameters());

        /// <summary>Opens a manual downtime of the type on the place at StartTime, coded with the type, for the order
        /// running on the place's station; returns its id.</summary>
        public int StartMdt() => new DatabaseClient().GetValue<int>(
            "INSERT INTO DowntimeOccasion (ProdPlace_Id, BeginTime, Updated, Flag, IsMDT, Color, Order_Id, Order_No) " +
            "SELECT @ProdplaceId, @StartTime, @StartTime, 1, 1, t.Color, o.Order_Id, o.Order_No FROM DowntimeType t " +
            "LEFT JOIN (SELECT o.Order_Id, o.Order_No FROM Orders o JOIN ProdPlace p ON p.OperatorStation_Id = o.OperatorStation_Id " +
            "WHERE p.ProdPlace_Id = @ProdplaceId AND o.Active = 1 ORDER BY o.StartTime DESC LIMIT 1) o ON 1 = 1 " +
            "WHERE t.DTType_Id = @DtTypeId; " +
            "INSERT INTO DTType_DTOccasion (DTOccasion_Id, DTType_Id) VALUES (LAST_INSERT_ID(), @DtTypeId); " +
            "SELECT LAST_INSERT_ID()", Parameters(), System.Data.CommandType.Text);
    }
}
