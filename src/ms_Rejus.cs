/*
 * Sends the downtime to the external "FailureReport" procedure, with the task name as header, the
 * note as description and the production place as plant.
 */
using System.Data;
using System.Data.SqlClient;
namespace SYNORA
{
  internal class ms_Rejus : eMaintenance_System
  {
    internal ms_Rejus(int User_ID, string Notes, int DT_ID, int DT_TypeID)
    {
      Initialize(User_ID, Notes, DT_ID, DT_TypeID);
    }

    public override void send_ProblemAnnouncement()
    {
      #region old implementation
      SqlParameter[] parArry = new SqlParameter[]{ new SqlParameter("@Header", SqlDbType.NVarChar), 
      new SqlParameter("@Description", SqlDbType.NVarChar), 
      new SqlParameter("@PlantID", SqlDbType.Int), 
      new SqlParameter("@UserID", SqlDbType.NVarChar) };

      parArry[0].Value = task_name;
      parArry[1].Value = task_remark;
      parArry[2].Value = mashine_id;
      // The procedure takes the user id as NVarChar, so the int is sent as its decimal text.
      parArry[3].Value = employee_id.ToString();
      ExecuteExternProcedure("FailureReport", parArry);
      #endregion
    }
  }
}
