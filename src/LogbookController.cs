/*
 * Wraps the logbook-note stored procedures. Each static method names a procedure, builds a
 * SqlParameter list and hands it to DbClient for a table, a single value or a non-query.
 * LBNFilterSelection holds the user's filter. GetNotesByFilter turns it into comma-separated id
 * strings and optional date and writer parameters, and falls back to the plain station query when
 * nothing is set. Optional values are left out of the parameter list instead of being sent empty,
 * so each procedure sees only what the caller chose.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using PDT;
using PDT.BL.Common.Extensions;
using PDT_Tek_NET;

namespace SYNORA
{
  /// <summary>
  /// The list properties are never null: the constructor calls Clear and each setter swaps null for
  /// an empty list.
  /// </summary>
  public class LBNFilterSelection
  {
    public DateTime? CreatedFrom;
    public DateTime? CreatedTo;
    public String WrittenBy;

    private List<Int32> _PP_Ids;
    public List<int> PP_Ids
    {
      get { return _PP_Ids; }
      set { _PP_Ids = value ?? new List<int>(); }
    }

    private List<Int32> _Dep_Ids;
    public List<int> Dep_Ids
    {
      get { return _Dep_Ids; }
      set { _Dep_Ids = value ?? new List<int>(); }
    }

    private List<Int32> _Team_Ids;
    public List<int> Team_Ids
    {
      get { return _Team_Ids; }
      set { _Team_Ids = value ?? new List<int>(); }
    }

    /// <summary>
    /// After Clear, HasAnyFilter returns false.
    /// </summary>
    public void Clear()
    {
      CreatedFrom = null;
      CreatedTo = null;
      WrittenBy = null;
      PP_Ids = new List<int>();
      Dep_Ids = new List<int>();
      Team_Ids = new List<int>();
    }

    public LBNFilterSelection()
    {
      Clear();
    }

    /// <summary>
    /// Sets the range from midnight today up to the current moment, so HasAnyFilter is true
    /// afterwards.
    /// </summary>
    public void SetDefault()
    {
      Clear();
      CreatedFrom = DateTime.Today;
      CreatedTo = DateTime.Now;
    }

    /// <summary>
    /// An empty WrittenBy counts as unset. Any date or any non-empty id list counts as a filter.
    /// </summary>
    public Boolean HasAnyFilter()
    {
      return
        CreatedFrom.HasValue || CreatedTo.HasValue || !String.IsNullOrEmpty(WrittenBy) ||
        PP_Ids.Count > 0 || Dep_Ids.Count > 0 || Team_Ids.Count > 0;
    }

    /// <summary>
    /// For example, ids 3, 7 and 12 give "3,7,12", and an empty list gives "".
    /// </summary>
    public string strPP_Ids()
    {
      return String.Join(",", _PP_Ids.ConvertAll<String>((id) => id.ToString()).ToArray());
    }

    public string strDep_Ids()
    {
      return String.Join(",", _Dep_Ids.ConvertAll<String>((id) => id.ToString()).ToArray());
    }

    public string strTeam_Ids()
    {
      return String.Join(",", _Team_Ids.ConvertAll<String>((id) => id.ToString()).ToArray());
    }

  };

  /// <summary>
  /// Holds one result row of the split flagged-count query: a station id and its flagged-note
  /// count.
  /// </summary>
  public class LogBookCountPerOs
  {
    public Int32 OperatorStation_Id { get; set; }
    public Int32 FlaggedNotesCount { get; set; }
  };

  public class LogbookController : BaseController
  {
    #region GETTERS
    public static DataTable GetNotesByOsIdList(string OSes)
    {
      const string SP_NAME = "dbo.spAx_Std_GetNotesByOSes";
      var parameters = new List<SqlParameter> { new SqlParameter("@oses", OSes) };

      return DbClient.GetDataTable(SP_NAME, parameters);
    }

    public static Int32 GetFlaggedNotesCountByOsIdList(String OSes)
    {
      const string SP_NAME = "dbo.spAx_Std_GetFlaggedNotesCountByOSes";
      var parameters = new List<SqlParameter> { new SqlParameter("@oses", OSes) };

      return DbClient.GetValue<Int32>(SP_NAME, parameters);
    }

    /// <summary>
    /// Passes null for the station list instead of an id string.
    /// </summary>
    public static List<LogBookCountPerOs> GetFlaggedNotesCountSplitByOsesAllOSes()
    {
      return GetFlaggedNotesCountSplitByOses(null);
    }

    public static List<LogBookCountPerOs> GetFlaggedNotesCountSplitByOses(String OsIds)
    {
      const string SP_NAME = "dbo.spAx_Std_GetFlaggedNotesCountSplitByOSes";
      var parameters = new List<SqlParameter> { new SqlParameter("@oses", OsIds) };

      // Select() with no arguments returns every row. Each row becomes one LogBookCountPerOs read
      // through CastAs.
      return DbClient.GetDataTable(SP_NAME, parameters).Select()
        .Select(row => new LogBookCountPerOs
        {
          OperatorStation_Id = row.CastAs<Int32>("OperatorStation_Id"),
          FlaggedNotesCount = row.CastAs<Int32>("FlaggedNotesCount")
        }).ToList();
    }

    /// <summary>
    /// A null filter or an empty one takes the unfiltered path.
    /// </summary>
    public static DataTable GetNotesByFilter(string OSes, LBNFilterSelection Filter)
    {
      if (Filter == null || !Filter.HasAnyFilter())
      {
        return GetNotesByOsIdList(OSes);
      }

      const string SP_NAME = "dbo.spAx_Std_GetNotesByFilter";
      // The three id lists are always sent, as "" when empty. Dates and writer are added only when
      // set.
      var parameters = new List<SqlParameter>
          {
            new SqlParameter("@oses", OSes),
            new SqlParameter("@PPs", Filter.strPP_Ids()),
            new SqlParameter("@Deps", Filter.strDep_Ids()),
            new SqlParameter("@Teams", Filter.strTeam_Ids()),
          };

      if (Filter.CreatedFrom != null)
      {
        parameters.Add(new SqlParameter("@createdFrom", Filter.CreatedFrom));
      }

      if (Filter.CreatedTo != null)
      {
        parameters.Add(new SqlParameter("@createdTo", Filter.CreatedTo));
      }

      if (!String.IsNullOrEmpty(Filter.WrittenBy))
      {
        parameters.Add(new SqlParameter("@writtenBy", Filter.WrittenBy));
      }

      return DbClient.GetDataTable(SP_NAME, parameters);
    }

    #endregion

    #region RUN
    public static int InsertNote(DateTime CreationDate, String Text, String Signature,
      TeamAction teamSelection, String LoggedInOses, Boolean flagToTeam, String ProdPlaceIdList = null)
    {
      const string SP_NAME = "dbo.spAx_Std_InsertLBN";
      var parameters = new List<SqlParameter>
          {
            new SqlParameter("@CreationDate", CreationDate),
            new SqlParameter("@Text", Text),
            new SqlParameter("@Signature", Signature),
            new SqlParameter("@OSIds", LoggedInOses)
          };

      if (ProdPlaceIdList != null && ProdPlaceIdList.Length > 0)
      {
        parameters.Add(new SqlParameter("@PPs", ProdPlaceIdList));
      }

      if (flagToTeam)
      {
        parameters.Add(new SqlParameter("@TeamSelection", teamSelection));
      }

      return DbClient.GetValue<int>(SP_NAME, parameters);
    }

    public static int UpdateNote(int id, String Text, String Signature,
      TeamAction teamSelection, String LoggedInOses, Boolean keepProdPlaces, Boolean keepTeams, Boolean isNoteFlagged, String ProdPlaceIdList = null)
    {
      const string SP_NAME = "dbo.spAx_Std_UpdateLBN";
      var parameters = new List<SqlParameter>
          {
            new SqlParameter("@id", id),
            new SqlParameter("@Text", Text),
            new SqlParameter("@Signature", Signature),
            new SqlParameter("@OSIds", LoggedInOses),
            new SqlParameter("@keepProdPlaceSelection", keepProdPlaces),
            new SqlParameter("@keepTeamSelection", keepTeams)
          };

      if (ProdPlaceIdList != null && ProdPlaceIdList.Length > 0)
      {
        parameters.Add(new SqlParameter("@PPs", ProdPlaceIdList));
      }

      // can only change flagging, if keepTeams = false and note IS flagged
      if (!keepTeams & isNoteFlagged)
      {
        parameters.Add(new SqlParameter("@TeamSelection", teamSelection));
      }

      return DbClient.GetValue<int>(SP_NAME, parameters);
    }

    /// <summary>
    /// Returns true unconditionally once ExecuteNonQuery returns.
    /// </summary>
    public static Boolean Delete(int Id)
    {
      const string SP_NAME = "dbo.spAx_Std_DeleteLBNbyId";
      var parameters = new List<SqlParameter> { new SqlParameter("@Id", Id) };

      DbClient.ExecuteNonQuery(SP_NAME, parameters);

      return true;
    }

    public static Boolean SetNoteFlag(int LogbookNoteId, String LoggedInOses, Boolean flag = false)
    {
      const string SP_NAME = "dbo.spAx_Std_SetLBNFlag";
      var parameters = new List<SqlParameter> {
            new SqlParameter("@oses", LoggedInOses),
            new SqlParameter("@LBN_Id", LogbookNoteId)
        };

      if (flag)
      {
        parameters.Add(new SqlParameter("@Status", flag));
      }

      DbClient.ExecuteNonQuery(SP_NAME, parameters);

      return true;
    }

    #endregion

    public static DataTable GetTeamsAndProdPlaces(String LoggedInOses)
    {
      const string SP_NAME = "dbo.GetTeamsAndPPsForAddNewLBN";
      var parameters = new List<SqlParameter> { new SqlParameter("@oses", LoggedInOses) };

      return DbClient.GetDataTable(SP_NAME, parameters);
    }

    /// <summary>
    /// A maxAgeInDays of 0 is sent as DBNull. Any other value, such as 7, is sent as is.
    /// </summary>
    public static DataTable GetNote(int prodPlaceId, bool isRead, int maxAgeInDays)
    {
      const string SP_NAME = "dbo.spAx_Std_GetNote";

      var parameters = new List<SqlParameter>
        {
          new SqlParameter("@ppId", prodPlaceId),
          new SqlParameter("@isRead", isRead),
          new SqlParameter("@maxAgeInDays", maxAgeInDays == 0? DBNull.Value : (object)maxAgeInDays),
        };

      return DbClient.GetDataTable(SP_NAME, parameters);
    }

    public static DataTable GetTeamsWithAssignedNotes(String OSes)
    {
      const string SP_NAME = "dbo.spAx_Std_GetTeamsWithAssignedNotesByOSes";
      var parameters = new List<SqlParameter> { new SqlParameter("@OSes", OSes) };

      return DbClient.GetDataTable(SP_NAME, parameters);
    }

    public static DataTable GetNoteById(int id)
    {
      const string SP_NAME = "dbo.spAx_Std_GetNoteById";
      var parameters = new List<SqlParameter> { new SqlParameter("@noteId", id) };

      return DbClient.GetDataTable(SP_NAME, parameters);
    }
  }
}
