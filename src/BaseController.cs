/*
 * Shared base for the controllers, holding one static database client, a logger looked up on each
 * access, and the wildcard escaping for SQL LIKE patterns. DateTimeLimits carries an optional
 * start and end time that the calendar queries pass on as parameters.
 */
using PDT.BL.AXS.Managers;
using PDT.BL.Common.Classes;
using PDT.BL.Common.DB;
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SYNORA
{
    public class BaseController
    {
        /// <summary>
        /// Either bound may be null; the struct passes values through without checking their order.
        /// </summary>
        public struct DateTimeLimits
        {
            public DateTime? StartTime;
            public DateTime? EndTime;


            public DateTimeLimits(DateTime? startTime, DateTime? endTime)
            {
                StartTime = startTime;
                EndTime = endTime;
            }
        }


        public static string CONTAINS_ANY_CHARACTER = "%";
        public static string CONTAINS_ANY_SINGLE_CHARACTER = "_";
        public static string CONTAINS_ANY_SINGLE_CHARACTER_RANGE_LEFT = "[";
        public static string CONTAINS_ANY_SINGLE_CHARACTER_RANGE_RIGHT = "]";
        public static string CONTAINS_ANY_SINGLE_CHARACTER_NOT_IN_RANGE = "^";
        /// <summary>
        /// Prefixed to each wildcard token; this character is not in the escape list itself.
        /// </summary>
        public static string ESCAPE_SPECIFIC_CHARACTER = "¡";

        /// <summary>
        /// Built once, when the type is first used, and shared by every derived controller; its
        /// logger flag is fixed at true, unlike Log.
        /// </summary>
        internal static DatabaseClient DbClient { get; private set; } = new DatabaseClient(AxLog.Logger("PDTLog", true),
            new ConnectionString((new ConnectionStringManager()).ConnectionString));


        internal static AxLog Log
        {
            get
            {
                // Read on every access, so a change to the setting takes effect at the next log
                // call.
                bool useOldLogger = SettingsManager.GetSettingsManager()[SettingSubject.UseOldLogger].BooleanValue;
                return AxLog.Logger("PDTLog", useOldLogger);
            }
        }

        /// <summary>
        /// Puts "¡" before each of %, _, ^, [ and ], for example "50%_a" becomes "50¡%¡_a". A null
        /// input gives an empty string, because StringBuilder treats null as empty.
        /// </summary>
        public static string EscapeWildcardCharacters(string inputStr)
        {
            var tokensToEscape = new List<string>
            {
                CONTAINS_ANY_CHARACTER,
                CONTAINS_ANY_SINGLE_CHARACTER,
                CONTAINS_ANY_SINGLE_CHARACTER_NOT_IN_RANGE,
                CONTAINS_ANY_SINGLE_CHARACTER_RANGE_LEFT,
                CONTAINS_ANY_SINGLE_CHARACTER_RANGE_RIGHT
            };

            return tokensToEscape.Aggregate(
                    new StringBuilder(inputStr),
                    (builder, nextEscapedToken) => builder.Replace(nextEscapedToken, ESCAPE_SPECIFIC_CHARACTER + nextEscapedToken))
                .ToString();
        }
    }
}
