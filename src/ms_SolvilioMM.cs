/*
 * Sends the downtime to the external "put_Task" procedure, using the user, production place, task
 * name, note and current time.
 */
using System;
using System.Data;
using System.Data.SqlClient;
namespace SYNORA
{
    internal class ms_SolvilioMM : eMaintenance_System
    {
        internal ms_SolvilioMM(int User_ID, string Notes, int DT_ID, int DT_TypeID)
        {
            Initialize(User_ID, Notes, DT_ID, DT_TypeID);
        }
        public override void send_ProblemAnnouncement()
        {
            #region old implementation
          SqlParameter[] parArry = new SqlParameter[]{ new SqlParameter("@SentByEmployee_id", SqlDbType.Int),
          new SqlParameter("@mashine_id", SqlDbType.Int),
          new SqlParameter("@DowntimeType", SqlDbType.NVarChar),
          new SqlParameter("@priority", SqlDbType.Int),
          new SqlParameter("@DowntimeNote", SqlDbType.NVarChar),
          new SqlParameter("@ReportingTime", SqlDbType.DateTime) };

            parArry[0].Value = employee_id;
            parArry[1].Value = mashine_id;
            parArry[2].Value = task_name;
            // Priority is always sent as 0.
            parArry[3].Value = 0;
            parArry[4].Value = task_remark;
            // The reporting time is the moment of sending, not when the downtime began.
            parArry[5].Value = DateTime.Now;
          ExecuteExternProcedure("put_Task", parArry);
            #endregion
        }
    }
}
