// Replaces the maker's library BRATAFEN.BL.Common.Extensions, which can't be had: the same tuple helpers as the
// PDT side, plus time-zone lookups and zoned times.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using NodaTime;
using NodaTime.TimeZones;
using PDT.BL.Common.Extensions;

namespace BRATAFEN.BL.Common.Extensions
{
    public static class Extensions
    {
        public static SqlParameter As<T>(this (string name, T value) p) => ParameterTuples.Make(p.name, p.value);

        public static SqlParameter AsIf<T>(this (string name, T value) p, bool condition) => condition ? p.As() : null;

        public static List<SqlParameter> Pass<T>(this (string name, T value) p) => new List<SqlParameter> { p.As() };

        public static List<SqlParameter> Pass(this ITuple parameters) => ParameterTuples.Flatten(parameters);

        public static T CastAs<T>(this DataRow row, string column) => ParameterTuples.CastAs(row, column, default(T));

        public static T CastAs<T>(this DataRow row, string column, T defaultValue) => ParameterTuples.CastAs(row, column, defaultValue);

        /// <summary>The zone of an IANA or a Windows id; an empty id gives UTC.</summary>
        public static DateTimeZone GetTZ(this DateTime time, string tzId)
        {
            if (string.IsNullOrEmpty(tzId)) return DateTimeZone.Utc;
            var zone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(tzId);
            if (zone != null) return zone;
            if (TzdbDateTimeZoneSource.Default.WindowsMapping.PrimaryMapping.TryGetValue(tzId, out var ianaId))
                return DateTimeZoneProviders.Tzdb[ianaId];
            throw new DateTimeZoneNotFoundException("Unknown time zone id " + tzId);
        }

        /// <summary>The wall-clock time in the zone.</summary>
        public static ZonedDateTime GetZoned(this DateTime time, DateTimeZone zone) =>
            LocalDateTime.FromDateTime(time).InZoneLeniently(zone);

        public static ZonedDateTime? GetZoned(this DateTime? time, DateTimeZone zone) => time?.GetZoned(zone);
    }
}
