/*
 * Reports a downtime as a problem to an external maintenance database. Initialize stores the user,
 * note and downtime ids, loads the object card, task name and production place through a report
 * procedure, and then builds a connection from setting 514. send_ProblemAnnouncement fills a
 * procedure's parameters from those fields and runs it through ExecuteExternProcedure, which
 * returns the procedure's return value. Subclasses override send_ProblemAnnouncement to call
 * different procedures, so Initialize must run before any send.
 */
using PDT.BL.Common.DB;
using System;
using System.Data;
using System.Data.SqlClient;
using PDT;

namespace SYNORA
{
  public class eMaintenance_System : IDisposable
  {
    public int obj_card_id { get; set; }
    public string task_name { get; set; }
    public int mashine_id { get; set; }


    private SqlConnection conExtern;
    private bool closeconn = false;
    /// <summary>
    /// This flag is static, so it is shared by every instance. Initialize is the only code shown
    /// that sets it, and it sets it to true.
    /// </summary>
    private static bool _hasInstance = false;
    public bool HasInstance
    {
      get { return _hasInstance; }
    }

    public int employee_id;
    public string task_remark;
    public int DT_ID;
    public int DT_TypeID;

    internal void Initialize(int User_ID, string Notes, int dt_Id, int dt_typeID)
    {
      employee_id = User_ID;
      task_remark = Notes;
      DT_ID = dt_Id;
      DT_TypeID = dt_typeID;
      _hasInstance = true;

      // Runs after the fields are set, because the report query reads DT_TypeID and DT_ID.
      InitReportData();

      string strConn = SettingsManager.GetSettingsManager().Settings[514].StringValue;
      // When the setting begins with "Connection", everything up to and including the first
      // semicolon is dropped. For example, "ConnectionX;rest" becomes "rest".
      if (strConn.StartsWith("Connection", StringComparison.OrdinalIgnoreCase))
      {
        strConn = strConn.Substring(strConn.IndexOf(";") + 1);
      }
      conExtern = new ImprovedSqlConnection(strConn);
      // With this set, ExecuteExternProcedure closes the connection after each call.
      closeconn = true;
    }

    protected void InitReportData()
    {
      const string SP_NAME = "dbo.spAx_Std_GetMaintenanceDataForReport";
      var parameters = new System.Collections.Generic.List<SqlParameter> { new SqlParameter("@Dttype_id", DT_TypeID),
                                                                           new SqlParameter("@DTOccasion_id", DT_ID) };

      var result = new DatabaseClient().GetDataTable(SP_NAME, parameters);

      // With no rows, the three fields keep their defaults of 0 and null.
      if (result.Rows.Count > 0)
      {
        var row = result.Rows[0];
        // DBNull maps to 0. Otherwise the unbox needs an int in the column.
        obj_card_id = (int)(Convert.IsDBNull(row["ObjCard_Id"]) ? 0 : row["ObjCard_Id"]);
        task_name = (Convert.IsDBNull(row["DdttypeName"]) ? string.Empty : row["DdttypeName"]).ToString();
        mashine_id = (int)(Convert.IsDBNull(row["ProdPlace_Id"]) ? 0 : row["ProdPlace_Id"]);
      }
    }

    /// <summary>
    /// Appends a ReturnValue parameter and returns its value after the call. The timeout comes from
    /// a new DatabaseClient.
    /// </summary>
    protected internal object ExecuteExternProcedure(string procedureName, SqlParameter[] parameters = null, CommandType ScriptType = CommandType.StoredProcedure)
    {
      using var cmd = new SqlCommand(procedureName, conExtern);
      try
      {
        cmd.CommandType = ScriptType;
        if (parameters != null && parameters.Length > 0)
        {
          foreach (SqlParameter p in parameters)
          {
            cmd.Parameters.Add(p);
          }
        }
        var retValue = new SqlParameter();
        retValue.ParameterName = "@ReturnValue";
        retValue.Direction = ParameterDirection.ReturnValue;

        cmd.CommandText = procedureName;
        cmd.Parameters.Add(retValue);
        cmd.CommandTimeout = new DatabaseClient().TimeOut;
        cmd.ExecuteNonQuery();

        return cmd.Parameters["@ReturnValue"].Value;
      }
      finally
      {
        // Runs even when the command throws, so the connection is closed after every call when
        // closeconn is set.
        if (closeconn)
        {
          conExtern.Close();
        }
      }
    }

    virtual public void send_ProblemAnnouncement()
    {
      #region old implementation
      /* pars
       * @employee_id int
       * @obj_card_id int
       * @task_name nvarchar
       * @task_force_id int
       * @urgent_task bit
       * @task_remark nvarchar
       * @overwrite_task bit
       */

      int par_task_force_id = 0;
      // Sends a task force of 0 and false for both the urgent and overwrite flags.
      bool par_urgent_task = false;
      bool par_overwrite_task = false;
      SqlParameter[] parArry = new SqlParameter[]{ new SqlParameter("@employee_id", SqlDbType.Int),
      new SqlParameter("@obj_card_id", SqlDbType.Int),
      new SqlParameter("@task_name", SqlDbType.NVarChar),
      new SqlParameter("@task_force_id", SqlDbType.Int),
      new SqlParameter("@urgent_task", SqlDbType.Bit),
      new SqlParameter("@task_remark", SqlDbType.NVarChar),
      new SqlParameter("@overwrite_task", SqlDbType.Bit) };

      parArry[0].Value = employee_id;
      parArry[1].Value = obj_card_id;
      parArry[2].Value = task_name;
      parArry[3].Value = par_task_force_id;
      parArry[4].Value = par_urgent_task;
      parArry[5].Value = task_remark;
      parArry[6].Value = par_overwrite_task;
      ExecuteExternProcedure("putTask", parArry);
      #endregion
    }

    /// <summary>
    /// Returns early when Initialize never created a connection. Otherwise it closes an open
    /// connection before disposing it.
    /// </summary>
    public void Dispose()
    {
      if (conExtern == null)
      {
        return;
      }
      if (conExtern.State != ConnectionState.Closed)
      {
        conExtern.Close();
      }

      conExtern.Dispose();
    }
  }
}
