/*
 * Turns task ids into task names: the ids are joined into one comma-separated string, sent to a
 * stored procedure, and the Name column of each returned row is collected.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace SYNORA
{
    public class OMController : BaseController
    {
        public static List<string> GetTaskNums(IEnumerable<int> IDs)
        {
            // The ids 3 and 7 are sent as "3,7"; an empty sequence is sent as an empty string.
            var sprocParams = new List<SqlParameter> {new SqlParameter("TaskIDs", string.Join(",", IDs))};
            var tasks = DbClient.GetDataTable("dbo.spAX_std_GetTaskNums", sprocParams);


            if (tasks.Rows.Count == 0)
            {
                return new List<string>();
            }

            return tasks.Rows.OfType<DataRow>().Select(dr => dr.Field<string>("Name")).ToList();
        }
    }
}
