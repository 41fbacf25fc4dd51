/*
 * Lays out the info-bar tables and period choices as enums, and prepares status rows for display.
 * PrepareStatusData adds text copies of the date columns and two computed numbers to a status
 * DataTable in place.
 */
using System;
using System.Data;

namespace SYNORA
{
  public class InfoBarController : BaseController
  {
    /// <summary>
    /// Counts the InfoBarTables members. It is 5 now and changes when a member is added or removed.
    /// </summary>
    public static readonly int INFO_BAR_TABLES_COUNT = Enum.GetValues(typeof(InfoBarTables)).Length;

    public enum InfoBarTables
    {
      Infobar = 0,
      Biggest6DTO,
      ProducedAmounts,
      Details,
      DTOsTG,
    }

    public enum ProductionSituationInfoPeriods
    {
      LastTeam = 0,
      CurrentTeam,
      LastHours,
      WholeOrder
    }

    public enum Biggest6DTOPeriods
    {
      LastTeam = 0,
      CurrentTeam,
      Today,
      ThisWeek
    }

    /// <summary>
    /// Returns at once on null. Calling it twice on the same table throws, because Columns.Add
    /// rejects a name that already exists.
    /// </summary>
    protected static void PrepareStatusData(ref DataTable data)
    {
      if (data == null)
      {
        return;
      }
      var addColumns = new[] { "DTOBeginTimeStr", "OrderStartTimeStr", "OrderEndTimeStr", "CalculatedEndtimeStr", "IdealEndTimeStr", "PlannedEndtimeStr" };
      foreach (var column in addColumns)
      {
        data.Columns.Add(column, typeof(String));
      }
      var addColumnsNumeric = new[] { "ApprovedAmountPieces", "LeftOnOrder" };
      foreach (var column in addColumnsNumeric)
      {
        data.Columns.Add(column, typeof(double));
      }
      foreach (DataRow row in data.Rows)
      {
        // A DBNull time becomes an empty string, so the display column never holds DBNull.
        row["DTOBeginTimeStr"] = !Convert.IsDBNull(row["DTOBeginTime"]) ? row["DTOBeginTime"] : "";
        row["OrderStartTimeStr"] = !Convert.IsDBNull(row["OrderStartTime"]) ? row["OrderStartTime"] : "";
        row["OrderEndTimeStr"] = !Convert.IsDBNull(row["OrderEndTime"]) ? row["OrderEndTime"] : "";
        row["CalculatedEndtimeStr"] = !Convert.IsDBNull(row["CalculatedEndtime"]) ? row["CalculatedEndtime"] : "";
        // When NotCalcOrderTime is true, the ideal end time is replaced by " - " whatever its
        // value.
        if (Convert.ToBoolean(row["NotCalcOrderTime"]))
        {
          row["IdealEndTimeStr"] = " - ";
        }
        else
        {
          row["IdealEndTimeStr"] = !Convert.IsDBNull(row["IdealEndTime"]) ? row["IdealEndTime"] : "";
        }
        row["PlannedEndtimeStr"] = !Convert.IsDBNull(row["PlannedEndtime"]) ? row["PlannedEndtime"] : "";
        double approvedAmountPieces = 0D;
        // The direct casts need both columns to hold boxed doubles. For example, 120 / 4 gives 30
        // pieces. A null or non-positive AmountPerUnit leaves 0.
        if (!Convert.IsDBNull(row["approvedAmount"]) && !Convert.IsDBNull(row["AmountPerUnit"]) && (double)row["AmountPerUnit"] > 0)
        {
          approvedAmountPieces = (double)row["approvedAmount"] / (double)row["AmountPerUnit"];
        }
        row["ApprovedAmountPieces"] = approvedAmountPieces;
        double approvedAmount = 0D;
        double estimatedAmount = 0D;
        double AmountLeftOrder = 0D;
        // DBNull turns into an empty string, which fails TryParse, so LeftOnOrder stays 0 unless
        // both amounts parse. For example, 500 - 320 gives 180.
        if (Double.TryParse((row["approvedAmount"] ?? "").ToString(), out approvedAmount))
        {
          if (Double.TryParse((row["EstimatedAmount"] ?? "").ToString(), out estimatedAmount))
          {
            AmountLeftOrder = approvedAmount - estimatedAmount;
          }
        }
        row["LeftOnOrder"] = AmountLeftOrder;
      }
    }
  }
}
