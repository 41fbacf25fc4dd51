/*
 * Wraps the calendar and schedule stored procedures for operator stations. Reads return
 * DataTables, a single row or a single value. Writes connect, disconnect, set, update or delete
 * the next calendar for a station. Time-dependent calls take "now" from the caller rather than
 * reading the clock here.
 */
using PDT.BL.Common.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using PDT.BL.Common.Classes;
using PDT.BL.AXS.Managers;


namespace SYNORA
{
    public class CalendarController : BaseController
    {
        public static DataTable GetAll()
        {
            return DbClient.GetDataTable("[dbo].[Scheduler_fillCalendar]");
        }

        /// <summary>
        /// The station ids are passed through as one string.
        /// </summary>
        public static DateTime? GetMinPeriodStartTime(string osIds)
        {
            var parameters = new List<SqlParameter> { new SqlParameter("@osIds", osIds) };
            DateTime minStartTime = DbClient.GetValueOrDefault<DateTime>("[dbo].[spAX_Std_GetMinPeriodStartTime]", parameters);
            // The default DateTime that GetValueOrDefault gives when there is no value becomes
            // null, so a stored DateTime.MinValue would also come back as null.
            return minStartTime == default(DateTime) ? null : (DateTime?)minStartTime;
        }

        public static DataTable FillTeams()
        {
            return DbClient.GetDataTable("[dbo].[Scheduler_fillTeam]");
        }

        /// <summary>
        /// Returns the value of DbClient.ExecuteNonQuery as it is.
        /// </summary>
        public static int DisconnectScheduleFromOs(int OperatorStationId, int? CalendarId = null)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@OperatorStationId", OperatorStationId),
                new SqlParameter("@CalendarId",CalendarId == null ? DBNull.Value :(object) CalendarId),
            };
            return DbClient.ExecuteNonQuery("[dbo].[spAx_Std_DisconnectScheduleFromOs]", parameters);
        }


        /// <summary>
        /// Both bounds of timeLimits are passed as their nullable values, together with the
        /// caller's "now".
        /// </summary>
        public static DataTable GetPlanedProductionTimeForTG(string OSIds, DateTimeLimits timeLimits, DateTime now)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@OSIds", OSIds),
                new SqlParameter("@StartTime", timeLimits.StartTime),
                new SqlParameter("@EndTime", timeLimits.EndTime),
                new SqlParameter("@NowTime", now)
            };
            return DbClient.GetDataTable("[dbo].[spAX_Std_PlanedProdTime_GetForTG]", parameters);
        }

        public static DataTable GetPlanedCalendarForTG(DateTimeLimits timeLimits, string LogedInOS, DateTime now)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@OPStationIds", !string.IsNullOrEmpty(LogedInOS) ? LogedInOS : (object)DBNull.Value),
                new SqlParameter("@StartTime", timeLimits.StartTime),
                new SqlParameter("@EndTime", timeLimits.EndTime),
                new SqlParameter("@NowTime", now)
            };
            return DbClient.GetDataTable("[dbo].[getPlanedCalendar]", parameters);
        }

        public static DataTable GetAllowedWeekDays(int weeksetevent_id, int weekSet_id)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("WeekSetEvent_Id", weeksetevent_id),
                new SqlParameter("WeekSet_Id", weekSet_id)
            };

            return DbClient.GetDataTable("[dbo].[spAX_Std_CalendarsAllowedWeekDaysGet]", parameters);
        }

        /// <summary>
        /// Creates the station's next calendar from startDate and returns the ExecuteNonQuery
        /// result.
        /// </summary>
        public static int SetNextCalendarToOS(int osId, int calendarId, DateTime startDate, DateTime now)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@OperatorStationId", osId),
                new SqlParameter("@CalendarId",calendarId),
                new SqlParameter("@StartDate",startDate),
                new SqlParameter("@DateNow", now)
            };
            return DbClient.ExecuteNonQuery("dbo.spAx_Std_SetNextCalendarToOS", parameters);
        }

        // check if connect OS To Calendar is ok.
        // Connect To Next calendar
        public static void ReconnectOStoCalendar(int osId, DateTime now)
        {
            // Only the station id and the caller's time are sent; the procedure decides whether to
            // switch calendars.
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@os_id", osId),
                new SqlParameter("@timeNow",now)
            };
            DbClient.ExecuteNonQuery("dbo.spAX_Std_CheckIfConnectOSToCalendar", parameters);
        }

        //Change next calendar on OS
        public static void UpdateNextCalendarForOS(int osId, int calendarId, DateTime startDate, DateTime now)
        {
            // Same values as SetNextCalendarToOS, but the time parameter here is named "@Now",
            // matching this procedure, not "@DateNow".
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@OperatorStationId", osId),
                new SqlParameter("@CalendarId",calendarId),
                new SqlParameter("@StartDate",startDate),
                new SqlParameter("@Now",now)
            };
            DbClient.ExecuteNonQuery("dbo.spAx_Std_UpdateNextCalendarForOS", parameters);
        }

        //Delete next calendar on OS
        public static void DeleteNextCalendarFromOS(int osId, int calendarId)
        {
            // Identifies the pending calendar by both station and calendar id.
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@OperatorStationId", osId),
                new SqlParameter("@CalendarId",calendarId),
            };
            DbClient.ExecuteNonQuery("dbo.spAx_Std_DeleteNextCalendarFromOS", parameters);
        }



        //NextCalendar for OS
        public static DataRow GetNextCalendarByOsId(int osId, DateTime now)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@OperatorStationId", osId),
                new SqlParameter("@DateNow",now),
            };
            var dt = DbClient.GetDataTable("dbo.spAx_Std_GetNextCalendarByOsId", parameters);
            // Gives null when the station has no next calendar, so callers must check for null
            // before reading columns.
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }
    }
}
