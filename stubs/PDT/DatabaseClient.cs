// Replaces the maker's database library PDT.BL.Common.DB (DatabaseClient, ConnectionString), which can't be had:
// runs the callers' SqlParameter-based calls against the MariaDB replacement of SQL Server through MySqlConnector.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MySqlConnector;
using PDT.BL.Common.Classes;

namespace PDT.BL.Common.DB
{
    public class ConnectionString
    {
        public ConnectionString(string value) { Value = value; }

        public string Value { get; }

        public override string ToString() => Value;
    }

    /// <summary>SQL text, as opposed to a procedure name (see <c>AsSqlText</c>).</summary>
    public readonly struct SqlText
    {
        public SqlText(string text) { Text = text; }

        public string Text { get; }
    }

    public class DatabaseClient
    {
        static readonly ConcurrentDictionary<string, (string Name, ParameterDirection Direction)[]> Routines =
            new ConcurrentDictionary<string, (string, ParameterDirection)[]>(StringComparer.OrdinalIgnoreCase);

        readonly AxLog log;
        readonly string mySqlConnectionString;

        public DatabaseClient() : this(null, new ConnectionString(new PDT.BL.AXS.Managers.ConnectionStringManager().ConnectionString)) { }

        public DatabaseClient(AxLog log, ConnectionString cs)
        {
            this.log = log;
            ConnectionString = cs?.Value;
            mySqlConnectionString = ToMySql(ConnectionString);
        }

        /// <summary>The plain connection string, as SqlConnection takes it.</summary>
        public string ConnectionString { get; }

        /// <summary>Command timeout in seconds.</summary>
        public int TimeOut { get; set; } = 30;

        /// <summary>"Server=host,port" (SQL Server's form) becomes Server and Port; MySqlConnector's own needs are added.</summary>
        static string ToMySql(string plain)
        {
            var source = new DbConnectionStringBuilder { ConnectionString = plain ?? "" };
            var target = new MySqlConnectionStringBuilder();
            foreach (string key in source.Keys)
            {
                var value = source[key]?.ToString();
                if (string.Equals(key, "Server", StringComparison.OrdinalIgnoreCase) && value != null && value.Contains(','))
                {
                    target.Server = value.Substring(0, value.IndexOf(','));
                    target.Port = uint.Parse(value.Substring(value.IndexOf(',') + 1));
                    continue;
                }
                try { target[key] = value; } catch (ArgumentException) { /* SQL Server-only key */ }
            }
            target.AllowUserVariables = true;
            return target.ConnectionString;
        }

        #region Execution

        MySqlConnection Open()
        {
            var con = new MySqlConnection(mySqlConnectionString);
            con.Open();
            return con;
        }

        static string RoutineName(string cmd)
        {
            var name = cmd.Trim().Replace("[", "").Replace("]", "");
            return name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? name.Substring(4) : name;
        }

        static bool IsText(string cmd, CommandType? commandType) =>
            commandType.HasValue ? commandType.Value == CommandType.Text : cmd.Trim().Any(char.IsWhiteSpace);

        (string Name, ParameterDirection Direction)[] RoutineParameters(MySqlConnection con, string name)
        {
            return Routines.GetOrAdd(name, n =>
            {
                using var cmd = new MySqlCommand(
                    "SELECT PARAMETER_NAME, PARAMETER_MODE FROM information_schema.PARAMETERS " +
                    "WHERE SPECIFIC_SCHEMA = DATABASE() AND SPECIFIC_NAME = @name AND ROUTINE_TYPE = 'PROCEDURE' " +
                    "AND ORDINAL_POSITION > 0 ORDER BY ORDINAL_POSITION", con);
                cmd.Parameters.AddWithValue("@name", n);
                var list = new List<(string, ParameterDirection)>();
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add((r.GetString(0), r.GetString(1) switch
                        {
                            "OUT" => ParameterDirection.Output,
                            "INOUT" => ParameterDirection.InputOutput,
                            _ => ParameterDirection.Input
                        }));
                return list.ToArray();
            });
        }

        static object ToDbValue(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return DBNull.Value;
                case Enum e:
                    return Convert.ToInt64(e);
                case DataTable table:
                    return ToJson(table);
                case Guid g:
                    return g.ToString();
                default:
                    return value;
            }
        }

        /// <summary>A DataTable parameter travels as a JSON array of row objects.</summary>
        static string ToJson(DataTable table)
        {
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream))
            {
                w.WriteStartArray();
                foreach (DataRow row in table.Rows)
                {
                    w.WriteStartObject();
                    foreach (DataColumn c in table.Columns)
                    {
                        var v = row[c];
                        w.WritePropertyName(c.ColumnName);
                        switch (v)
                        {
                            case DBNull _: w.WriteNullValue(); break;
                            case bool b: w.WriteBooleanValue(b); break;
                            case DateTime d: w.WriteStringValue(d.ToString("yyyy-MM-dd HH:mm:ss.fff")); break;
                            case IConvertible n when !(v is string) && !(v is char):
                                w.WriteRawValue(Convert.ToString(n, System.Globalization.CultureInfo.InvariantCulture)); break;
                            default: w.WriteStringValue(v.ToString()); break;
                        }
                    }
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }

        static string Bare(string parameterName) => parameterName.TrimStart('@');

        /// <summary>Builds the command; <paramref name="bound"/> pairs each caller parameter with the one sent.</summary>
        MySqlCommand Build(MySqlConnection con, string cmd, List<SqlParameter> parameters, CommandType? commandType,
            List<(SqlParameter Caller, MySqlParameter Sent)> bound)
        {
            parameters ??= new List<SqlParameter>();
            var command = new MySqlCommand { Connection = con, CommandTimeout = TimeOut };
            if (IsText(cmd, commandType))
            {
                command.CommandType = CommandType.Text;
                command.CommandText = cmd;
                foreach (var p in parameters.Where(p => p != null))
                {
                    var sent = command.Parameters.AddWithValue("@" + Bare(p.ParameterName), ToDbValue(p.Value));
                    bound.Add((p, sent));
                }
                return command;
            }

            var name = RoutineName(cmd);
            var declared = RoutineParameters(con, name);
            var byName = new Dictionary<string, SqlParameter>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in parameters.Where(p => p != null && p.Direction != ParameterDirection.ReturnValue))
            {
                var target = "p_" + Bare(p.ParameterName);
                if (!declared.Any(d => string.Equals(d.Name, target, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException($"Procedure {name} has no parameter named {p.ParameterName}.");
                byName[target] = p;
            }

            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = name;
            foreach (var d in declared)
            {
                byName.TryGetValue(d.Name, out var caller);
                if (caller == null && string.Equals(d.Name, "p_ReturnValue", StringComparison.OrdinalIgnoreCase))
                    caller = parameters.FirstOrDefault(p => p?.Direction == ParameterDirection.ReturnValue);
                var sent = new MySqlParameter(d.Name, d.Direction == ParameterDirection.Output ? DBNull.Value : ToDbValue(caller?.Value))
                {
                    Direction = d.Direction
                };
                command.Parameters.Add(sent);
                if (caller != null) bound.Add((caller, sent));
            }
            return command;
        }

        static void WriteBack(List<(SqlParameter Caller, MySqlParameter Sent)> bound)
        {
            foreach (var (caller, sent) in bound)
                if (caller.Direction != ParameterDirection.Input)
                    caller.Value = sent.Value ?? DBNull.Value;
        }

        T Run<T>(string cmd, List<SqlParameter> parameters, CommandType? commandType, Func<MySqlCommand, T> work)
        {
            using var con = Open();
            var bound = new List<(SqlParameter, MySqlParameter)>();
            using var command = Build(con, cmd, parameters, commandType, bound);
            try
            {
                var result = work(command);
                WriteBack(bound);
                return result;
            }
            catch (Exception ex)
            {
                log?.Error($"{cmd}: {ex.Message}");
                throw;
            }
        }

        static DataTable ReadTable(DbDataReader reader, string tableName)
        {
            var table = new DataTable(tableName);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var columnName = reader.GetName(i);
                if (string.IsNullOrEmpty(columnName)) columnName = "Column" + (i + 1);
                var unique = columnName;
                for (int n = 1; table.Columns.Contains(unique); n++) unique = columnName + n;
                table.Columns.Add(unique, reader.GetFieldType(i));
            }
            var values = new object[reader.FieldCount];
            table.BeginLoadData();
            while (reader.Read())
            {
                reader.GetValues(values);
                table.Rows.Add(values);
            }
            table.EndLoadData();
            table.AcceptChanges();
            return table;
        }

        static DataSet ReadSet(MySqlCommand command)
        {
            var set = new DataSet();
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0)
                    set.Tables.Add(ReadTable(reader, set.Tables.Count == 0 ? "Table" : "Table" + set.Tables.Count));
            } while (reader.NextResult());
            return set;
        }

        #endregion

        #region Calls

        public int ExecuteNonQuery(string cmd, List<SqlParameter> parameters = null, CommandType? commandType = null, SqlTransaction tran = null)
        {
            return Run(cmd, parameters, commandType, command =>
            {
                var rows = command.ExecuteNonQuery();
                var ret = command.CommandType == CommandType.StoredProcedure && command.Parameters.Contains("p_ReturnValue")
                    ? command.Parameters["p_ReturnValue"].Value : null;
                return ret == null || ret is DBNull ? rows : Convert.ToInt32(ret);
            });
        }

        public int ExecuteNonQuery(SqlText sql, List<SqlParameter> parameters = null, SqlTransaction tran = null) =>
            ExecuteNonQuery(sql.Text, parameters, CommandType.Text, tran);

        /// <summary>Completes before it returns, so a caller that does not await it still sees its rows.</summary>
        public Task<int> ExecuteNonQueryAsync(string cmd, List<SqlParameter> parameters = null, CommandType? commandType = null, SqlTransaction tran = null) =>
            Task.FromResult(ExecuteNonQuery(cmd, parameters, commandType, tran));

        public DataTable GetDataTable(string cmd, List<SqlParameter> parameters = null, CommandType? commandType = null,
            bool p4 = true, long p5 = 0, SqlTransaction tran = null)
        {
            var set = GetDataSet(cmd, parameters, commandType);
            return set.Tables.Count > 0 ? set.Tables[0] : new DataTable("Table");
        }

        public DataTable GetDataTable(SqlText sql, List<SqlParameter> parameters = null) =>
            GetDataTable(sql.Text, parameters, CommandType.Text);

        public DataSet GetDataSet(string cmd, List<SqlParameter> parameters = null, CommandType? commandType = null) =>
            Run(cmd, parameters, commandType, ReadSet);

        object FirstValue(string cmd, List<SqlParameter> parameters, CommandType? commandType)
        {
            var table = GetDataTable(cmd, parameters, commandType);
            return table.Rows.Count == 0 || table.Columns.Count == 0 ? null : table.Rows[0][0];
        }

        public T GetValue<T>(string cmd, List<SqlParameter> parameters = null, CommandType? commandType = null, SqlTransaction tran = null)
        {
            var value = FirstValue(cmd, parameters, commandType);
            if (value == null || value is DBNull)
                throw new InvalidOperationException($"{cmd} gave no value.");
            return ValueConverter.To<T>(value);
        }

        public T GetValueOrDefault<T>(string cmd, List<SqlParameter> parameters = null, CommandType? commandType = null, SqlTransaction tran = null)
        {
            var value = FirstValue(cmd, parameters, commandType);
            return value == null || value is DBNull ? default : ValueConverter.To<T>(value);
        }

        public T GetValueOrDefault<T>(SqlText sql, List<SqlParameter> parameters = null) =>
            GetValueOrDefault<T>(sql.Text, parameters, CommandType.Text);

        public object ExecuteScalar(string cmd, List<SqlParameter> parameters = null, CommandType? commandType = null, SqlTransaction tran = null) =>
            Run(cmd, parameters, commandType, command => command.ExecuteScalar());

        /// <summary>Sorts ascending by the given columns.</summary>
        public DataTable SortDataInDataTable(DataTable dt, params string[] columns)
        {
            dt.DefaultView.Sort = string.Join(", ", columns);
            return dt.DefaultView.ToTable();
        }

        #endregion
    }

    /// <summary>Converts database values to the types the callers ask for.</summary>
    public static class ValueConverter
    {
        public static T To<T>(object value)
        {
            if (value == null || value is DBNull) return default;
            if (value is T same) return same;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum) return (T)Enum.ToObject(type, Convert.ToInt64(value));
            if (type == typeof(bool) && value is string s)
                return (T)(object)(s == "1" || bool.Parse(s == "0" ? "false" : s));
            if (type == typeof(Guid)) return (T)(object)Guid.Parse(value.ToString());
            if (type == typeof(string)) return (T)(object)Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            return (T)Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
