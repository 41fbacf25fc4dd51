/*
 * Maps scrap-type operations onto stored procedures. Every method fills a SqlParameter list and
 * calls DbClient, returning a DataTable, a DataRow, a list of ScrapType, a scalar or nothing.
 * ScrapTypeParameters carries the fields written by InsertScrapType and UpdateScrapType, and
 * ScrapType is the lighter shape the two by-order lookups build from result rows. Department and
 * operator-station lists travel as single strings whose format the procedures decide. Only
 * DeleteScrapType catches exceptions; the other methods let them reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using NodaTime;
using PDT.BL.AXS.Managers;
using PDT.BL.Common.DB;
using PDT.BL.Common.Extensions;
using PDT.Data.Extensions;

namespace SYNORA
{
  public class ScrapTypeController : BaseController
  {
    /// <summary>
    /// InsertScrapType and UpdateScrapType each send the same eleven fields. ScrapType_Id is sent
    /// only by UpdateScrapType, and neither method sends Active or ShortName.
    /// </summary>
    public struct ScrapTypeParameters
    {
      public int ScrapType_Id;
      public string Name;
      public string Description;
      public int Color;
      public double ScrapCost;
      public bool Active;
      public bool TerminalPoint;
      public int Parent;
      public bool SecondRate;
      public string ShortName;
      public int DefaultSortOrderNo;
      public bool Rework;
      public string ScrapCodeERP;
      public bool MustHaveNote;
    }

    /// <summary>
    /// Get5MostCommonByOrder and GetByOrder fill different subsets of these properties. A skipped
    /// property keeps its default, and neither method sets OperatorStationId.
    /// </summary>
    public class ScrapType
    {
      public int Id { get; set; }
      public string Name { get; set; }
      public int Parent { get; set; }
      public int OperatorStationId { get; set; }
      public string CategoryPath { get; set; }
      public bool MustHaveNotes { get; set; }
      public bool TerminalPoint { get; set; }
      public int SortOrder { get; set; }
    }

    public static DataTable GetAll(string Departments)
    {
      List<SqlParameter> MyParams = new List<SqlParameter>();
      MyParams.Add(new SqlParameter("@Departments", Departments));

      return DbClient.GetDataTable("dbo.spAX_Std_ScrapTypeGet", MyParams);
    }

    /// <summary>
    /// Returns only the first row the procedure yields.
    /// </summary>
    public static DataRow GetById(int ID)
    {
      List<SqlParameter> Params = new List<SqlParameter>();
      Params.Add(new SqlParameter("@Id", ID));

      DataTable dt = DbClient.GetDataTable("dbo.spAX_Std_ScrapTypeGetById", Params);
      // An unknown id gives null.
      return dt.Rows.Count > 0 ? dt.Rows[0] : null;
    }

    public static DataTable GetCategoriesWithoutChilds(string Departments, int categoryId)
    {
      List<SqlParameter> MyParams = new List<SqlParameter>();
      MyParams.Add(new SqlParameter("@Departments", Departments));
      MyParams.Add(new SqlParameter("@categoryId", categoryId));

      return DbClient.GetDataTable("dbo.spAX_Std_ScrapTypeGetCategoriesWithoutChilds", MyParams);
    }

    /// <summary>
    /// Passes the order and the local current time. How many rows come back is up to the procedure,
    /// and the code maps all of them.
    /// </summary>
    public static List<ScrapType> Get5MostCommonByOrder(int Order_ID, ZonedDateTime now)
    {
      List<SqlParameter> MyParams = new List<SqlParameter>();
      MyParams.Add(new SqlParameter("@Order_ID", Order_ID));
      MyParams.Add(new SqlParameter("@Now", now.ToDateTimeUnspecified()));

      DataTable dt = DbClient.GetDataTable("dbo.spAX_Std_ScrapTypeGet5MostCommon", MyParams);

      // Parent, TerminalPoint and SortOrder stay 0 or false here. A DBNull Name or CategoryPath
      // becomes an empty string through ToString, but a DBNull MustHaveNote makes
      // Convert.ToBoolean throw InvalidCastException.
      return (from r in dt.Select()
                           select new ScrapType
                                  {
                                    Id = r.CastAs<int>("ScrapType_Id"),
                                    Name = r["Name"].ToString(),
                                    CategoryPath = r["CategoryPath"].ToString(),
                                    MustHaveNotes = Convert.ToBoolean(r["MustHaveNote"])
                                  }).ToList();
    }

    public static List<ScrapType> GetByOrder(int Order_ID)
    {
      List<SqlParameter> MyParams = new List<SqlParameter>();
      MyParams.Add(new SqlParameter("@Order_ID", Order_ID));

      DataTable dt = DbClient.GetDataTable("dbo.spAX_Std_ScrapTypeGetByOrder", MyParams);

      // SortOrder is read from the SortOrderNo column. CategoryPath stays null here, unlike in
      // Get5MostCommonByOrder.
      return (from r in dt.Select()
                     select new ScrapType
                     {
                       Id = r.CastAs<int>("ScrapType_Id"),
                       Name = r["Name"].ToString(),
                       MustHaveNotes = Convert.ToBoolean(r["MustHaveNote"]),
                       TerminalPoint = Convert.ToBoolean(r["TerminalPoint"]),
                       Parent = r.CastAs<int>("Parent"),
                       SortOrder = r.CastAs<int>("SortOrderNo")
                     }).ToList();
    }

    /// <summary>
    /// Sends no ScrapType_Id and returns the int the procedure yields through GetValueOrDefault.
    /// </summary>
    public static int InsertScrapType(ScrapTypeParameters Params)
    {
      List<SqlParameter> MyParams = new List<SqlParameter>();
      MyParams.Add(new SqlParameter("@Name", Params.Name));
      MyParams.Add(new SqlParameter("@Description", Params.Description));
      MyParams.Add(new SqlParameter("@Color", Params.Color));
      MyParams.Add(new SqlParameter("@ScrapCost", Params.ScrapCost));
      MyParams.Add(new SqlParameter("@TerminalPoint", Params.TerminalPoint));
      MyParams.Add(new SqlParameter("@Parent", Params.Parent));
      MyParams.Add(new SqlParameter("@SecondRate", Params.SecondRate));
      MyParams.Add(new SqlParameter("@Rework", Params.Rework));
      MyParams.Add(new SqlParameter("@DefaultSortOrderNo", Params.DefaultSortOrderNo));
      MyParams.Add(new SqlParameter("@ScrapCodeERP", Params.ScrapCodeERP));
      MyParams.Add(new SqlParameter("@MustHaveNote", Params.MustHaveNote));

      return DbClient.GetValueOrDefault<int>("dbo.spAX_Std_ScrapType_Insert", MyParams, CommandType.StoredProcedure);
    }

    /// <summary>
    /// Names the row by ScrapType_Id and sends the same fields as InsertScrapType. Its int result
    /// comes from GetValue rather than GetValueOrDefault.
    /// </summary>
    public static int UpdateScrapType(ScrapTypeParameters Params)
    {
      List<SqlParameter> MyParams = new List<SqlParameter>();
      MyParams.Add(new SqlParameter("@ScrapType_Id", Params.ScrapType_Id));
      MyParams.Add(new SqlParameter("@Name", Params.Name));
      MyParams.Add(new SqlParameter("@Description", Params.Description));
      MyParams.Add(new SqlParameter("@Color", Params.Color));
      MyParams.Add(new SqlParameter("@ScrapCost", Params.ScrapCost));
      MyParams.Add(new SqlParameter("@TerminalPoint", Params.TerminalPoint));
      MyParams.Add(new SqlParameter("@Parent", Params.Parent));
      MyParams.Add(new SqlParameter("@SecondRate", Params.SecondRate));
      MyParams.Add(new SqlParameter("@Rework", Params.Rework));
      MyParams.Add(new SqlParameter("@DefaultSortOrderNo", Params.DefaultSortOrderNo));
      MyParams.Add(new SqlParameter("@ScrapCodeERP", Params.ScrapCodeERP));
      MyParams.Add(new SqlParameter("@MustHaveNote", Params.MustHaveNote));

      return DbClient.GetValue<int>("dbo.spAX_Std_ScrapType_Update", MyParams, CommandType.StoredProcedure);
    }

    /// <summary>
    /// Departments is sent along with the id. Logging the exception before returning false keeps
    /// the cause in the log, since the caller sees only a bool.
    /// </summary>
    public static bool DeleteScrapType(int id, string Departments)
    {
      try
      {
        List<SqlParameter> MyParams = new List<SqlParameter>();
        MyParams.Add(new SqlParameter("@ScrapType_Id", id));
        MyParams.Add(new SqlParameter("@Departments", Departments));

        DbClient.ExecuteNonQuery("dbo.spAX_Std_ScrapType_Delete", MyParams);
        return true;
      }
      catch (Exception ex)
      {
        Log.Exception(ex);
        return false;
      }
    }

    /// <summary>
    /// Returns true whenever it returns at all. A failing call throws, unlike DeleteScrapType.
    /// </summary>
    public static bool ScrapType_DepartmentsInsert(int id, string deptList)
    {
      List<SqlParameter> MyParams = new List<SqlParameter>();
      MyParams.Add(new SqlParameter("@ScrapType_Id", id));
      MyParams.Add(new SqlParameter("@Departments", deptList));

      DbClient.ExecuteNonQuery("dbo.spAX_Std_ScrapType_Departments_Insert", MyParams);

      return true;
    }

    public static DataTable GetOperatorStationsByScrapTypeId(int id)
    {
      List<SqlParameter> MyParams = new List<SqlParameter>();
      MyParams.Add(new SqlParameter("@ScrapType_Id", id));

      return DbClient.GetDataTable("dbo.spAX_Std_GetOperatorStationsByScrapTypeId", MyParams);
    }

    public static void ConnectScrapTypeToOSes(int scrapTypeId, string strOsIdList)
    {
      List<SqlParameter> MyParams = new List<SqlParameter>();

      MyParams.Add(new SqlParameter("@ScrapTypeId", scrapTypeId));
      MyParams.Add(new SqlParameter("@OsIds", strOsIdList));

      DbClient.ExecuteNonQuery("dbo.spAX_Std_ConnectScrapTypeToOSes", MyParams);
    }

    /// <summary>
    /// Both the add list and the remove list reach the procedure in a single call.
    /// </summary>
    public static void UpdateConnectionScrapTypeToOSes(int scrapTypeId, string strOsIdListToAdd, string strOsIdListToRemove)
    {
      List<SqlParameter> MyParams = new List<SqlParameter>();
      MyParams.Add(new SqlParameter("@ScrapTypeId", scrapTypeId));
      MyParams.Add(new SqlParameter("@OsIdsToAdd", strOsIdListToAdd));
      MyParams.Add(new SqlParameter("@OsIdsToRemove", strOsIdListToRemove));

      DbClient.ExecuteNonQuery("dbo.spAX_Std_UpdateConnectionScrapTypeToOSes", MyParams);
    }

  }
}
