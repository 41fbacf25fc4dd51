/*
 * Asks the database whether the given OS has a temporary calendar at the given moment.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SYNORA
{
    public class TemporaryCalendarController : BaseController
    {
        public static bool HasTempCalendar(string osId, DateTime now)
        {
            List<SqlParameter> _params = new List<SqlParameter> {
                                new SqlParameter("Now", now),
                                new SqlParameter("OsId", int.Parse(osId)),
                    };

            return DbClient.GetValue<bool>("dbo.spAx_Std_HasTempCalendar", _params);
        }
    }
}
