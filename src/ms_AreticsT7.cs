/*
 * Sends the downtime to the external "AreticsReport" procedure, using the downtime id, user,
 * downtime type and the current time as the reporting moment.
 */
using System;
using System.Data;
using System.Data.SqlClient;
namespace SYNORA
{
  internal class ms_AreticsT7 : eMaintenance_System
  {
    internal ms_AreticsT7(int User_ID, string Notes, int DT_ID, int DT_TypeID)
    {
      Initialize(User_ID, Notes, DT_ID, DT_TypeID);
    }
    public override void send_ProblemAnnouncement()
    {
      #region old implementation
      SqlParameter[] parArry = new SqlParameter[]{ new SqlParameter("@Dto_Id", SqlDbType.Int),
      new SqlParameter("@User_Id", SqlDbType.Int),
      new SqlParameter("@DTType_Id", SqlDbType.Int),
      new SqlParameter("@ReportingTime", SqlDbType.DateTime) };
      parArry[0].Value = DT_ID;
      parArry[1].Value = employee_id;
      parArry[2].Value = DT_TypeID;
      parArry[3].Value = DateTime.Now;
      ExecuteExternProcedure("AreticsReport", parArry);
      #endregion
    }
  }
}
