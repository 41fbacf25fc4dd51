/*
 * Writes and reads event-history records through stored procedures called with DbClient.
 * HistoryEventInsert sends Action and Source as their text form, together with the date after
 * ToDateTimeUnspecified. GetEvents sends four filter values and maps every returned row to an
 * EventHistoryDto.
 */
namespace SYNORA.EventHistory
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;

    using BRATAFEN.BL.Common.Extensions;

    public class EventHistoryManager : BaseController
    {
        public static void HistoryEventInsert(EventHistoryDto eventHistory)
        {
         // The insert finishes before the caller continues, and a failure reaches the caller.
         DbClient.ExecuteNonQuery(
                "[dbo].[spAx_Std_EventHistory_Insert]",
                (
                    ("Action", $"{eventHistory.Action}").As(),
                    ("Username", eventHistory.UserName).As(),
                    ("Date", eventHistory.Date.ToDateTimeUnspecified()).As(),
                    ("Source", $"{eventHistory.Source}").As(),
                    ("Message", eventHistory.Message).As(),
                    ("TimeZoneId", eventHistory.TimeZoneId).As()).Pass(),
                CommandType.StoredProcedure);
        }

        /// <summary>
        /// gets events from given Sources on given date.
        /// </summary>
        public static List<EventHistoryDto> GetEvents(string sourcesFilter, DateTime? dateFilter, string usersFilter, string actionsFilter)
        {
            // The insert's parameter names carry no "@" prefix, while these do.
            var parameters = (
                ("@sources", sourcesFilter).As(), // Source
                ("@date", dateFilter).As(), // date
                (
                    "@users",
                    usersFilter).As(), // user name
                (
                    "@actions",
                    actionsFilter).As()).Pass();

            // Select() with no filter returns every row in table order, so rows keep the order the
            // procedure returned them in. An empty result gives an empty list.
            return DbClient.GetDataTable(
                "dbo.spAx_Std_GetHistoricalEvents",
                parameters).Select().Select(r => new EventHistoryDto(r)).ToList();
        }
    }
}
