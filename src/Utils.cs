/*
 * Gathers static helpers shared across the application. These cover choosing the earlier or later
 * of two dates, replacing text inside DataTable and DataSet cells, UTF-8 Base64 conversion,
 * copying a row column by column, and writing a report-creation log entry. Further methods read
 * installation facts through DbClient, such as the database and patch versions, company name and
 * tenant id. The helpers keep no state, but the table, set and row methods change the objects
 * passed to them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using System.Data;
using Microsoft.VisualBasic;
using System.Text;
using BRATAFEN.BL.Common.Extensions;
using BRATAFEN.BL.Common.Classes;

namespace SYNORA
{
    public class Utils : BaseController
    {
        #region DateTools

        public enum DateRoundTo
        {
            Second,
            Minute,
            Hour,
            Day
        }

        public static class DateTools
        {
            /// <summary>
            /// DateTime.Compare looks only at ticks, not Kind; for equal values t1 is returned.
            /// </summary>
            public static DateTime Min(DateTime t1, DateTime t2)
            {
                if (DateTime.Compare(t1, t2) > 0) return t2; else return t1;
            }

            /// <summary>
            /// Uses the same tick comparison as Min; for equal values t1 is returned.
            /// </summary>
            public static DateTime Max(DateTime t1, DateTime t2)
            {
                if (DateTime.Compare(t1, t2) < 0) return t2; else return t1;
            }
        }

        #endregion DateTools

        #region Localize DataTable

        /// <summary>
        /// Pairs are applied in list order, so a later key can match text an earlier pair wrote:
        /// ("A","B") then ("B","C") turns "A" into "C".
        /// </summary>
        public static void LocalizeDataTable(DataTable dt, List<KeyValuePair<string, string>> values)
        {
            foreach (KeyValuePair<string, string> item in values)
            { LocalizeDataTable(dt, item.Key, item.Value); }
        }

        /// <summary>
        /// Visits every cell, reads it through ToString, and replaces all occurrences of key in the
        /// cells that contain it; DBNull reads as empty and is left alone. An empty key throws,
        /// because Contains matches it and String.Replace rejects an empty old value.
        /// </summary>
        public static void LocalizeDataTable(DataTable dt, string key, string value)
        {
            foreach (DataColumn c in dt.Columns)
            {
                foreach (DataRow r in dt.Rows)
                { if (r[c.ColumnName].ToString().Contains(key)) { r[c.ColumnName] = r[c.ColumnName].ToString().Replace(key, value); } }
            }
        }

        /// <summary>
        /// Each table of the set is changed in place.
        /// </summary>
        public static void LocalizeDataSet(ref DataSet ds, string key, string value)
        {
            foreach (DataTable dt in ds.Tables)
            { LocalizeDataTable(dt, key, value); }
        }

        public static void LocalizeDataSet(ref DataSet ds, List<KeyValuePair<string, string>> values)
        {
            foreach (DataTable dt in ds.Tables)
            { LocalizeDataTable(dt, values); }
        }

        #endregion

        #region Code/decode HTML

        /// <summary>
        /// Null or empty input gives an empty string; otherwise the UTF-8 bytes are encoded, so
        /// "Hi" becomes "SGk=".
        /// </summary>
        public static string EncodeBase64(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }

            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(str));
        }

        public static string DecodeBase64(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }

            // Input that is not valid Base64 throws FormatException here.
            var b = Convert.FromBase64String(str);

            return System.Text.Encoding.UTF8.GetString(b);
        }

        #endregion

        #region Datarow

        /// <summary>
        /// Copies by the target's column names, so the source must have every one of them or the
        /// lookup throws; extra source columns are ignored.
        /// </summary>
        public static void DataRowCopyData(DataRow source, ref DataRow target)
        {
            foreach (DataColumn column in target.Table.Columns)
            {
                target[column.ColumnName] = source[column.ColumnName];
            }
        }

        #endregion

        #region Report data log
        /// <summary>
        /// Writes report info to Log file
        /// </summary>
        public static void WriteReportInfoLog(string user, int clientId, string reportName, string reportTemplatePath, int reportId, string tempTable, string reportTemplate, string selection, string timeRange, bool output, string sqlScript)
        {
            StringBuilder info = new StringBuilder();
            info.AppendLine("Create report -->");
            // Uses local machine time.
            info.AppendLine("Time:" + DateTime.Now.ToString());
            info.AppendLine("User:" + user);
            info.AppendLine("ClientId:" + clientId.ToString());
            info.AppendLine("Report name:" + reportName);
            info.AppendLine("Report template path:" + reportTemplatePath);
            info.AppendLine("Report id:" + reportId.ToString());
            info.AppendLine("Report template:" + reportTemplate);
            info.AppendLine("Report temp table:" + tempTable);
            info.AppendLine("Selection:" + selection);
            info.AppendLine("Time range:" + timeRange);
            info.AppendLine("FN/SP:" + sqlScript);
            // true is logged as PDF, false as CRV.
            info.AppendLine("Output:" + (output ? "PDF" : "CRV"));
            Log.Info(info.ToString());
        }
        #endregion

        #region Installation info

        public static DateTime GetInstallationDate()
        {
            return DbClient.GetValue<DateTime>("dbo.spAx_Std_InstallationDateGet");
        }

        public static string GetDBVersion()
        {
            DataTable dt = DbClient.GetDataTable("[dbo].[spAx_Std_GetDBVersion]");
            if (dt.Rows.Count == 0 || Information.IsDBNull(dt.Rows[0][0]))
            {
                return string.Empty;
            }
            return dt.Rows[0][0]?.ToString() + "." + dt.Rows[0][1]?.ToString() + "." + dt.Rows[0][2]?.ToString() + "." + dt.Rows[0][3]?.ToString();
        }

        /// <summary>
        /// Built the same way as GetDBVersion, from the patch version procedure.
        /// </summary>
        public static string GetPatchVersion()
        {
            DataTable dt = DbClient.GetDataTable("[dbo].[spAx_Std_GetPatchVersion]");
            if (dt.Rows.Count == 0 || Information.IsDBNull(dt.Rows[0][0]))
            {
                return string.Empty;
            }
            return dt.Rows[0][0]?.ToString() + "." + dt.Rows[0][1]?.ToString() + "." + dt.Rows[0][2]?.ToString() + "." + dt.Rows[0][3]?.ToString();
        }

        public static string GetCompanyName()
        {
            DataTable dt = DbClient.GetDataTable("[dbo].[spGetCompanyName]");
            if (dt.Rows.Count == 0 || Information.IsDBNull(dt.Rows[0][0]))
            {
                // A missing row or DBNull name yields the text "undefined" rather than an empty
                // string.
                return "undefined";
            }
            return dt.Rows[0][0].ToString();
        }

        public static string GetTenantId()
        {
            DataTable dt = DbClient.GetDataTable("[dbo].[spAx_Std_GetTenantId]");
            if (dt.Rows.Count == 0 || Information.IsDBNull(dt.Rows[0][0]))
            {
                return "";
            }
            return dt.Rows[0][0].ToString();
        }

        public static DataTable GetContactInfo(string OsId)
        {
            // OsId is parsed before the query runs, so non-numeric text throws FormatException.
            return DbClient.GetDataTable("[dbo].[spGetContactInfo]", ("@OSId", int.Parse(OsId)).Pass());
        }

        #endregion

        public static bool ExecuteSQL(string sqlstr)
        {
            // Runs the text as a SQL command and returns true only when DbClient.ExecuteNonQuery
            // returns more than zero.
            return DbClient.ExecuteNonQuery(sqlstr.AsSqlText()) > 0;
        }

        public Utils()
        {
        }
    }
}
