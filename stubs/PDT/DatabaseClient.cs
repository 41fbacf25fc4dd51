// Replaces the maker's database library PDT.BL.Common.DB (DatabaseClient, ConnectionString), which can't be had:
// runs the callers' SqlParameter-based calls through System.Data.SqlClient on the SQL Server stand-in (the listener
// in stubs/SqlServer, which maps them onto MariaDB).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.Json;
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
        readonly AxLog log;

        public DatabaseClient() : this(null, new ConnectionString(new PDT.BL.AXS.Managers.ConnectionStringManager().ConnectionString)) { }

        public DatabaseClient(AxLog log, ConnectionString cs)
        {
            this.log = log;
            ConnectionString = cs?.Value;
        }

        /// <summary>The plain connection string, as SqlConnection takes it.</summary>
        public string ConnectionString { get; }

        /// <summary>Command timeout in seconds.</summary>
        public int TimeOut { get; set; } = 30;

        #region Execution

        static bool IsText(string cmd, CommandType? commandType) =>
            commandType.HasValue ? commandType.Value == CommandType.Text : cmd.Trim().Any(char.IsWhiteSpace);

        /// <summary>The parameter as it is sent: a copy, with null as DBNull and a DataTable as JSON text.</summary>
        static SqlParameter Sent(SqlParameter caller)
        {
            var sent = (SqlParameter)((ICloneable)caller).Clone();
            if (caller.Value == null)
                sent.Value = DBNull.Value;
            else if (caller.Value is DataTable table)
            {
                sent.SqlDbType = SqlDbType.NVarChar;
                sent.Value = ToJson(table);
            }
            return sent;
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

        /// <summary>Runs the command on its own connection, or on the transaction's connection and inside it; output
        /// values go back into the caller's parameters.</summary>
        T Run<T>(string cmd, List<SqlParameter> parameters, CommandType? commandType, SqlTransaction tran, Func<SqlCommand, T> work)
        {
            var connection = tran?.Connection ?? new SqlConnection(ConnectionString);
            try
            {
                if (connection.State != ConnectionState.Open) connection.Open();
                using var command = new SqlCommand(cmd, connection, tran)
                {
                    CommandTimeout = TimeOut,
                    CommandType = IsText(cmd, commandType) ? CommandType.Text : CommandType.StoredProcedure
                };
                var bound = (parameters ?? new List<SqlParameter>()).Where(p => p != null).Select(p => (Caller: p, Sent: Sent(p))).ToList();
                command.Parameters.AddRange(bound.Select(b => b.Sent).ToArray());
                var result = work(command);
                foreach (var (caller, sent) in bound)
                    if (caller.Direction != ParameterDirection.Input)
                        caller.Value = sent.Value ?? DBNull.Value;
                return result;
            }
            catch (Exception ex)
            {
                log?.Error($"{cmd}: {ex.Message}");
                throw;
            }
            finally
            {
                if (tran == null) connection.Dispose();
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

        static DataSet ReadSet(SqlCommand command)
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

        /// <summary>On a procedure, its return value when it gives one, else the affected-row count.</summary>
        public int ExecuteNonQuery(string cmd, List<SqlParameter> parameters = null, CommandType? commandType = null, SqlTransaction tran = null)
        {
            return Run(cmd, parameters, commandType, tran, command =>
            {
                var ret = command.CommandType != CommandType.StoredProcedure ? null
                    : command.Parameters.Cast<SqlParameter>().FirstOrDefault(p => p.Direction == ParameterDirection.ReturnValue)
                      ?? command.Parameters.Add(new SqlParameter { Direction = ParameterDirection.ReturnValue });
                var rows = command.ExecuteNonQuery();
                return ret?.Value is int value ? value : rows;
            });
        }

        public int ExecuteNonQuery(SqlText sql, List<SqlParameter> parameters = null, SqlTransaction tran = null) =>
            ExecuteNonQuery(sql.Text, parameters, CommandType.Text, tran);

        public DataTable GetDataTable(string cmd, List<SqlParameter> parameters = null, CommandType? commandType = null,
            bool p4 = true, long p5 = 0, SqlTransaction tran = null)
        {
            var set = Run(cmd, parameters, commandType, tran, ReadSet);
            return set.Tables.Count > 0 ? set.Tables[0] : new DataTable("Table");
        }

        public DataTable GetDataTable(SqlText sql, List<SqlParameter> parameters = null) =>
            GetDataTable(sql.Text, parameters, CommandType.Text);

        public DataSet GetDataSet(string cmd, List<SqlParameter> parameters = null, CommandType? commandType = null) =>
            Run(cmd, parameters, commandType, null, ReadSet);

        object FirstValue(string cmd, List<SqlParameter> parameters, CommandType? commandType, SqlTransaction tran = null)
        {
            var table = GetDataTable(cmd, parameters, commandType, tran: tran);
            return table.Rows.Count == 0 || table.Columns.Count == 0 ? null : table.Rows[0][0];
        }

        public T GetValue<T>(string cmd, List<SqlParameter> parameters = null, CommandType? commandType = null, SqlTransaction tran = null)
        {
            var value = FirstValue(cmd, parameters, commandType, tran);
            if (value == null || value is DBNull)
                throw new InvalidOperationException($"{cmd} gave no value.");
            return ValueConverter.To<T>(value);
        }

        public T GetValueOrDefault<T>(string cmd, List<SqlParameter> parameters = null, CommandType? commandType = null, SqlTransaction tran = null)
        {
            var value = FirstValue(cmd, parameters, commandType, tran);
            return value == null || value is DBNull ? default : ValueConverter.To<T>(value);
        }

        public T GetValueOrDefault<T>(SqlText sql, List<SqlParameter> parameters = null) =>
            GetValueOrDefault<T>(sql.Text, parameters, CommandType.Text);

        public object ExecuteScalar(string cmd, List<SqlParameter> parameters = null, CommandType? commandType = null, SqlTransaction tran = null) =>
            Run(cmd, parameters, commandType, tran, command => command.ExecuteScalar());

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
