// Replaces the maker's library PDT.BL.Common.Classes, which can't be had: the settings types, the user, the
// order parameters, the logger and the SQL-text marker, with the members the project calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using NodaTime;
using PDT.BL.Common.DB;

namespace PDT.BL.Common.Classes
{
    /// <summary>Setting subjects; each value is the database's SettingSubject_Id.</summary>
    public enum SettingSubject
    {
        UseOldLogger = 1,
        ScrapUnit = 2,
        Time_Unit_Criteria = 3,
        MAINTENANCE_EXTSYSTEM = 4,
        APIPRO_LISTENER_URL = 5
    }

    public enum SettingTypeEnum
    {
        Number, Text, DateTimeValue, DateValue, TimeValue, Logical, Variant, Color, db_DowntimeType, db_User, db_View,
        db_Unit, db_Language, db_DTTForRigg, db_DTTLossType1, File, db_lossType, connString, Languages, RegionalSetting,
        Group_CSFields
    }

    public interface ISetting
    {
        string StringValue { get; set; }

        bool BooleanValue { get; set; }
    }

    public interface IObjectValue
    {
        object ObjectValue { get; }
    }

    public interface ISettingsManager
    {
    }

    /// <summary>One customer-specific field of a Group_CSFields setting.</summary>
    public class CsFieldConfig
    {
    }

    /// <summary>Where a user comes from; the name is what the database stores.</summary>
    public enum UserSystemType
    {
        pdt,
        ad
    }

    public class User
    {
        public int Id { get; set; }
        public string Login { get; set; }
        public int EmployeeNumber { get; set; }
        public string ExternalUserId { get; set; }
        public string Rights { get; set; }

        public static List<User> FromDataTable(DataTable dt)
        {
            var users = new List<User>();
            foreach (DataRow row in dt.Rows)
                users.Add(new User
                {
                    Id = ValueConverter.To<int>(row["User_Id"]),
                    Login = ValueConverter.To<string>(row["UserName"]),
                    EmployeeNumber = dt.Columns.Contains("EmployeeNumber") ? ValueConverter.To<int>(row["EmployeeNumber"]) : 0,
                    ExternalUserId = dt.Columns.Contains("ExternalUserId") ? ValueConverter.To<string>(row["ExternalUserId"]) : null,
                    Rights = dt.Columns.Contains("Rights") ? ValueConverter.To<string>(row["Rights"]) : null
                });
            return users;
        }
    }

    public struct OrderParameters
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int OperatorStationId { get; set; }
        public int UserId { get; set; }
        public string ProductNumber { get; set; }
        public string OrderNumber { get; set; }
        public string ProductDescription { get; set; }
        public ZonedDateTime? StartTime { get; set; }
        public ZonedDateTime? EndTime { get; set; }
        public ZonedDateTime? StartTimePlanned { get; set; }
        public ZonedDateTime? EndTimePlanned { get; set; }
        public int? MasterOrderId { get; set; }
        public int Priority { get; set; }
        public int ChangeOverTime { get; set; }
        public double EstimatedAmount { get; set; }
        public string First { get; set; }
        public string Second { get; set; }
        public string Notes { get; set; }
        public double AmountPerUnit { get; set; }
        public double GoalCycleTime { get; set; }
        public double AmountPerPulseStart { get; set; }
        public double NumberOfPersonsPlanned { get; set; }
        public string ProductType { get; set; }
        public string CustomerName { get; set; }
        public double MaterialCostPerUnit { get; set; }
        public double OrderSpecificCost { get; set; }
        public string OperationNumber { get; set; }
        public double AmountPerScrapFactor { get; set; }
        public string AmountPerScrapUnit { get; set; }
        public double DistributionFactor { get; set; }
    }

    /// <summary>Writes "level time message" lines to the file &lt;name&gt;.log in the log folder.</summary>
    public class AxLog
    {
        static readonly object FileLock = new object();

        public string Name { get; }
        public bool UseOldLogger { get; }

        AxLog(string name, bool useOldLogger)
        {
            Name = name;
            UseOldLogger = useOldLogger;
        }

        public static AxLog Logger(string name, bool useOldLogger) => new AxLog(name, useOldLogger);

        /// <summary>SYNORA_LOG_DIR, or the temporary folder.</summary>
        public string FilePath =>
            Path.Combine(Environment.GetEnvironmentVariable("SYNORA_LOG_DIR") ?? Path.GetTempPath(), Name + ".log");

        internal void Write(string level, string message)
        {
            lock (FileLock)
                File.AppendAllText(FilePath, $"{level} {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }

        public void Exception(Exception ex) => Write("EXCEPTION", ex.ToString());
        public void Exception(string message, Exception ex) => Write("EXCEPTION", message + " " + ex);
        public void Error(string message) => Write("ERROR", message);
        public void Warning(string message) => Write("WARNING", message);
        public void Info(string message) => Write("INFO", message);
        public void Debug(string message, Exception ex) => Write("DEBUG", message + " " + ex);
    }

    public static class SqlTextExtensions
    {
        public static SqlText AsSqlText(this string sql) => new SqlText(sql);
    }
}
