using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using PDT.BL.Common.Classes;
using PDT.BL.Common.DB;

namespace SYNORA.Tests
{
    /// <summary>Setup helpers: plain parameterised SQL against the test database, and unique names.</summary>
    public static class Db
    {
        public static readonly DatabaseClient Client = new DatabaseClient();

        static List<SqlParameter> Params(object[] args)
        {
            var list = new List<SqlParameter>();
            for (int i = 0; i + 1 < args.Length; i += 2)
                list.Add(new SqlParameter((string)args[i], args[i + 1] ?? DBNull.Value));
            return list;
        }

        /// <summary>Runs SQL text with name/value pairs as parameters; returns the affected rows.</summary>
        public static int Exec(string sql, params object[] args) => Client.ExecuteNonQuery(sql.AsSqlText(), Params(args));

        /// <summary>Runs an INSERT and returns the new AUTO_INCREMENT id.</summary>
        public static int Insert(string sql, params object[] args) =>
            Client.GetValue<int>(sql + "; SELECT LAST_INSERT_ID()", Params(args), CommandType.Text);

        public static DataTable Table(string sql, params object[] args) => Client.GetDataTable(sql, Params(args), CommandType.Text);

        public static T Value<T>(string sql, params object[] args) => Client.GetValueOrDefault<T>(sql, Params(args), CommandType.Text);

        /// <summary>A name no other test uses.</summary>
        public static string Name(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 10);

        public static void Culture(string name = "en-US") =>
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(name);
    }
}
