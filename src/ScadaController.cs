/*
 * Saves one user's SCADA production-place configuration string into the Users table with a
 * parameterised UPDATE statement.
 */
namespace SYNORA
{
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using PDT.BL.Common.Classes;
    using PDT.BL.Common.DB;
    using PDT.BL.Standard.Machines.Controller;

    public class ScadaController : BaseController
    {
        public static bool SaveScadaPPConfig(int User_ID, string ScadaPPConfig)
        {
            string sql = " UPDATE Users SET ScadaPPConfig=@ScadaPPConfig where user_id=@User_ID";
            // A null configuration is stored as an empty string.
            var pList = new List<SqlParameter>
            {
                new SqlParameter("@ScadaPPConfig", ScadaPPConfig ?? string.Empty),
                new SqlParameter("@User_ID", User_ID)
            };
            DbClient.ExecuteNonQuery(sql.AsSqlText(), pList);
            // Returns true regardless of how many rows were updated, even when no user has that
            // id.
            return true;
        }
    }
}
