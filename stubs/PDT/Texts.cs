// Replaces the maker's libraries pdtTek (TekText) and PDT.Data.Managers (UserSettingsManager), which can't be had:
// texts by culture and key (table Texts) and key/value settings (table UserSetting).
using System.Globalization;
using System.Data.SqlClient;
using PDT.BL.Common.Classes;
using PDT.BL.Common.DB;

namespace PDT.Data.Managers
{
    public static class UserSettingsManager
    {
        /// <summary>The stored value, or null when the key has none.</summary>
        public static string GetValue(string key) =>
            new DatabaseClient().GetValueOrDefault<string>("SELECT SettingValue FROM UserSetting WHERE SettingKey = @key".AsSqlText(),
                new() { new SqlParameter("@key", key) });

        public static void SetValue(string key, string value) =>
            new DatabaseClient().ExecuteNonQuery(
                "INSERT INTO UserSetting (SettingKey, SettingValue) VALUES (@key, @value) ON DUPLICATE KEY UPDATE SettingValue = @value".AsSqlText(),
                new() { new SqlParameter("@key", key), new SqlParameter("@value", (object)value ?? System.DBNull.Value) });
    }
}

namespace pdtTek
{
    public static class TekText
    {
        /// <summary>The text in the current UI culture.</summary>
        public static string GetString(string key) => GetString(CultureInfo.CurrentUICulture.Name, key);

        /// <summary>The text for the culture and key; the key itself when there is none.</summary>
        public static string GetString(string culture, string key) =>
            new DatabaseClient().GetValueOrDefault<string>("SELECT Text FROM Texts WHERE Culture = @culture AND TextKey = @key".AsSqlText(),
                new() { new SqlParameter("@culture", culture ?? ""), new SqlParameter("@key", key ?? "") }) ?? key;
    }
}
