/*
 * Holds one event history entry, filled field by field or from a data row. The row constructor
 * parses the action and source columns into enums by name. It falls back to the UTC zone id when
 * the zone id column reads empty, DBNull included, and then attaches that zone to the stored date.
 */
using BRATAFEN.BL.Common.Extensions;
using System;
using System.Data;
using NodaTime;

namespace SYNORA.EventHistory
{
    public class EventHistoryDto
    {
        public int Id { get; set; }
        public Actions Action { get; set; }
        public Sources Source { get; set; }
        public string UserName { get; set; }

        public ZonedDateTime Date { get; set; }
        //TimeZone in which Date prop is based
        public string TimeZoneId { get; set; }
        public string Message { get; set; }

        public EventHistoryDto()
        { }

        public EventHistoryDto(DataRow row)
        {
            Id = row.CastAs<int>("EventHistoryId");
            // Enum.Parse throws when the stored text names no member of the enum.
            Action = (Actions)Enum.Parse(typeof(Actions), row["Action"].ToString());
            Source = (Sources)Enum.Parse(typeof(Sources), row["Source"].ToString());
            Message = row["Message"].ToString();

            TimeZoneId = row["TimeZoneId"].ToString();

            if (string.IsNullOrEmpty(TimeZoneId))
            {
                TimeZoneId = DateTimeZone.Utc.Id;
            }

            UserName = row["Username"].ToString();

            var eventDate = row.CastAs<DateTime>("Date");

            Date = eventDate.GetZoned(eventDate.GetTZ(TimeZoneId));

        }
    }
}
