// Replaces the maker's libraries pdtTek (TekText) and PDT.Data.Managers (UserSettingsManager), which can't be had.
using System;

namespace PDT.Data.Managers
{
    public static class UserSettingsManager
    {
        public static string GetValue(string key) => throw new NotImplementedException();

        public static void SetValue(string key, string value) => throw new NotImplementedException();
    }
}

namespace pdtTek
{
    public static class TekText
    {
        public static string GetString(string key) => throw new NotImplementedException();

        public static string GetString(string culture, string key) => throw new NotImplementedException();
    }
}
