using System;
using System.Linq;
using PDT.BL.Common.Classes;
using Xunit;

namespace SYNORA.Tests
{
    public class SettingsTests
    {
        static SettingsManager Manager => SettingsManager.GetSettingsManager();

        [Fact]
        public void SettingsLoadTypedValuesFromNewestPreset()
        {
            var s = Manager;
            Assert.False(s[SettingSubject.UseOldLogger].BooleanValue);
            Assert.Equal("pcs", s.Settings[2].StringValue);
            var time = (Setting)s[SettingSubject.Time_Unit_Criteria];
            Assert.Equal(new[] { "1|min|60", "2|h|3600", "3|s|1" }, time.ValidValues);
            Assert.Equal("1|min|60", time.DefaultValue);
            Assert.Equal("", s.Settings[514].StringValue);
        }
    }
}
