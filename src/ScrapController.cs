/*
 * Wraps the stored procedures for scrapped amounts. Each static method builds a SQL parameter list
 * from plain arguments or a ScrapParameters value and hands it to DbClient. ZonedDateTime fields
 * go through ToDateTimeUnspecified first, so only the local date and time reach the database,
 * without zone or offset. Insert can join a caller's SqlTransaction, while Update and Delete turn
 * any exception into a false result.
 */
using NodaTime;
using PDT.BL.AXS.Managers;
using PDT.BL.Common.Classes;
using PDT.BL.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SYNORA
{
  public class ScrapController : BaseController
  {
    /// <summary>
    /// Carries one scrap record to the procedures. Insert reads most fields, the regular Update
    /// path reads a subset, and the bulk path reads only ScrapTypeId and DateTimeNow.
    /// </summary>
    public struct ScrapParameters
    {
      public int PUTimeScrappedId;
      public double Amount;
      public int OrderId;
      public ZonedDateTime PUTime;
      public string Note;
      public string Improvement;
      public string UserId;
      public ZonedDateTime ScrapTime;
      public int ScrapTypeId;
      public string AmountPerScrapUnit;
      public ZonedDateTime DateTimeNow;
    }

    public static DataTable GetForOrder(int OrderId, int Coef)
    {
      List<SqlParameter> MyParams = new List<SqlParameter>();
      MyParams.Add(new SqlParameter("@OrderId", OrderId));
      MyParams.Add(new SqlParameter("@Coef", Coef));
      return DbClient.GetDataTable("dbo.spAX_Std_PUTimeScrappedGetForOrder", MyParams);
    }

    public static int Insert(ScrapParameters ScrapParams, SqlTransaction transaction = null, bool useAmountPerUnit = false)
    {
      // This is kept in its own variable because its Value, read after execution, is the method's
      // result.
      SqlParameter pIDOutput = (
          "@PUTimeScrapped_Id",
            ScrapParams.PUTimeScrappedId,
            ParameterDirection.InputOutput,
            SqlDbType.Int
      ).As<int>();

      List<SqlParameter> MyParams = (
            pIDOutput,
            ("@Amount", ScrapParams.Amount).As<double>(),
            ("@Order_ID", ScrapParams.OrderId).As<int>(),
            ("@PUTime", ScrapParams.PUTime.ToDateTimeUnspecified()).As<DateTime>(),
            ("@Now", ScrapParams.DateTimeNow.ToDateTimeUnspecified()).As<DateTime>(),
            ("@Note", ScrapParams.Note).As<string>(),
            ("@Improvement", ScrapParams.Improvement).As<string>(),
            (
                ("@UserId", ScrapParams.UserId).As<string>(),
                ("@ScrapTime", ScrapParams.ScrapTime.ToDateTimeUnspecified()).As<DateTime>(),

                ("@ScrapType_Id", ScrapParams.ScrapTypeId).AsIf(ScrapParams.ScrapTypeId > 0),

                ("@ScrapType_Id", DBNull.Value).AsIf(ScrapParams.ScrapTypeId <= 0),
                ("@useAmountPerUnit", 1).AsIf(useAmountPerUnit)
            )
        ).Pass();

      DbClient.ExecuteNonQuery("dbo.InsertScrap", MyParams, CommandType.StoredProcedure, transaction);
      // The cast needs the procedure to leave an int here; a DBNull would make it throw
      // InvalidCastException.
      return (int)pIDOutput.Value;
    }

    public static bool Update(ScrapParameters ScrapParams, string selectedScraps)
    {
      try
      {
        List<SqlParameter> MyParams = new List<SqlParameter>();

        //regular update
        if (string.IsNullOrEmpty(selectedScraps))
        {
          MyParams.Add(new SqlParameter("@Amount", ScrapParams.Amount));
          MyParams.Add(new SqlParameter("@Order_ID", ScrapParams.OrderId));
          MyParams.Add(new SqlParameter("@PUTime", ScrapParams.PUTime.ToDateTimeUnspecified()));
          MyParams.Add(new SqlParameter("@ScrapType_Id", ScrapParams.ScrapTypeId));
          MyParams.Add(new SqlParameter("@Now", ScrapParams.DateTimeNow.ToDateTimeUnspecified()));
          MyParams.Add(new SqlParameter("@Note", ScrapParams.Note));
          MyParams.Add(new SqlParameter("@Improvement", ScrapParams.Improvement));
          MyParams.Add(new SqlParameter("@PUTimeScrapped_Id", ScrapParams.PUTimeScrappedId));

          DbClient.ExecuteNonQuery("dbo.UpdateScrap", MyParams);
        }
        //bulk update only of scrap type field
        else
        {
          MyParams.Add(new SqlParameter("@SelectedScraps_Id", selectedScraps));
          MyParams.Add(new SqlParameter("@ScrapType_Id", ScrapParams.ScrapTypeId));
          MyParams.Add(new SqlParameter("@Now", ScrapParams.DateTimeNow.ToDateTimeUnspecified()));

          DbClient.ExecuteNonQuery("dbo.UpdateScrapsScrapType", MyParams);
        }
        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// The id string is sent whole as one parameter. True means only that no exception was raised,
    /// not that rows were removed.
    /// </summary>
    public static bool Delete(string PUTimeScrapped_Ids)
    {
      try
      {
        List<SqlParameter> MyParams = new List<SqlParameter>();

        MyParams.Add(new SqlParameter("@PUTimeScrapped_Ids", PUTimeScrapped_Ids));

        DbClient.ExecuteNonQuery("dbo.DeleteScrap", MyParams);
        return true;
      }
      catch
      {
        return false;
      }
    }

    public static double? GetPuTimeScrappedAmountById(int puTimeScrappedId)
    {
      return DbClient.GetValueOrDefault<double?>("dbo.GetScrapAmountById",
                                                 ("@PUTimeScrapped_Id", puTimeScrappedId).As<int>().Pass());
    }

  }

}
