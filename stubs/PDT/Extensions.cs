// Replaces the maker's library PDT.BL.Common.Extensions, which can't be had: the tuple-to-SqlParameter helpers,
// DataRow value casts and time rounding that the project calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using NodaTime;
using PDT.BL.Common.DB;

namespace PDT.BL.Common.Extensions
{
    /// <summary>The shared work behind both libraries' extension methods.</summary>
    public static class ParameterTuples
    {
        public static SqlParameter Make(string name, object value, ParameterDirection direction = ParameterDirection.Input) =>
            new SqlParameter(name, value ?? DBNull.Value) { Direction = direction };

        /// <summary>Flattens nested tuples of parameters into one list, skipping the nulls that a false AsIf gives.</summary>
        public static List<SqlParameter> Flatten(ITuple tuple, List<SqlParameter> into = null)
        {
            into ??= new List<SqlParameter>();
            for (int i = 0; i < tuple.Length; i++)
            {
                switch (tuple[i])
                {
                    case SqlParameter p: into.Add(p); break;
                    case ITuple inner: Flatten(inner, into); break;
                    case null: break;
                    default: throw new ArgumentException("A parameter tuple holds a " + tuple[i].GetType().Name);
                }
            }
            return into;
        }

        public static T CastAs<T>(DataRow row, string column, T defaultValue)
        {
            var value = row[column];
            return value is DBNull || value == null ? defaultValue : ValueConverter.To<T>(value);
        }
    }

    public static class ParameterExtensions
    {
        public static SqlParameter As<T>(this (string name, T value) p) => ParameterTuples.Make(p.name, p.value);

        public static SqlParameter As<T>(this (string name, T value, ParameterDirection direction, SqlDbType type) p)
        {
            var parameter = ParameterTuples.Make(p.name, p.value, p.direction);
            parameter.SqlDbType = p.type;
            return parameter;
        }

        /// <summary>The parameter when the condition holds, else null (which Pass skips).</summary>
        public static SqlParameter AsIf<T>(this (string name, T value) p, bool condition) => condition ? p.As() : null;

        /// <summary>Sends the value and reads the procedure's output back into it.</summary>
        public static SqlParameter AsOut<T>(this (string name, T value) p) =>
            ParameterTuples.Make(p.name, p.value, ParameterDirection.InputOutput);

        public static SqlParameter AsDBNullIfDefault<T>(this (string name, T value) p) =>
            ParameterTuples.Make(p.name, EqualityComparer<T>.Default.Equals(p.value, default) ? DBNull.Value : (object)p.value);

        public static List<SqlParameter> Pass<T>(this (string name, T value) p) => new List<SqlParameter> { p.As() };

        public static List<SqlParameter> Pass(this SqlParameter p) => new List<SqlParameter> { p };

        public static List<SqlParameter> Pass(this ITuple parameters) => ParameterTuples.Flatten(parameters);

        public static T CastAs<T>(this DataRow row, string column) => ParameterTuples.CastAs(row, column, default(T));

        public static T CastAs<T>(this DataRow row, string column, T defaultValue) => ParameterTuples.CastAs(row, column, defaultValue);

        /// <summary>Rounds to the nearest whole second.</summary>
        public static ZonedDateTime RoundToSeconds(this ZonedDateTime time)
        {
            var ticks = time.TickOfSecond >= NodaConstants.TicksPerSecond / 2
                ? NodaConstants.TicksPerSecond - time.TickOfSecond : -time.TickOfSecond;
            return time.Plus(Duration.FromTicks(ticks));
        }
    }
}
