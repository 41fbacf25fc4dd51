/*
 * Integration tests for settings, system information, client layouts, event history and Active
 * Directory update flags, run against a live database through the managers and controllers. Tests
 * that need a changed preset go through WithNewPreset, which creates a preset, runs the body and
 * always deletes it and reloads, so later tests see the earlier newest preset again. Tests that
 * change shared state (the system row, the TZ environment variable) restore it in a finally block.
 * The class joins a collection whose tests are not run in parallel, because the settings manager
 * and the settings rows are shared.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using BRATAFEN.BL.Common.Extensions;
using NodaTime;
using PDT.BL.AXS.Managers;
using PDT.BL.Common.Classes;
using SYNORA.EventHistory;
using Xunit;

namespace SYNORA.Tests
{
    /// <summary>Tests that briefly change the newest preset or the system row run alone, after the others.</summary>
    [CollectionDefinition("Settings", DisableParallelization = true)]
    public class SettingsCollection { }

    /// <summary>
    /// Joining the "Settings" collection is what keeps these tests from running in parallel with
    /// each other.
    /// </summary>
    [Collection("Settings")]
    public class SettingsTests
    {
        /// <summary>
        /// Fetched again on every access instead of being cached in a field, so each read goes
        /// through GetSettingsManager after RefreshSettings or a preset change.
        /// </summary>
        static SettingsManager Manager => SettingsManager.GetSettingsManager();

        /// <summary>Runs the body on a new preset (a copy of the newest), then removes it and reloads.</summary>
        static void WithNewPreset(Action<int> body)
        {
            // Adding the preset also makes it the current one, so its id is read back right after
            // instead of being taken from the call.
            SettingsController.SettingPreset_Add(0);
            int id = Manager.Presets.CurrentPresetId();
            try { body(id); }
            finally
            {
                // The preset's values are deleted before the preset row itself. RefreshSettings
                // then reloads, so the previous preset is current again, as the check after the
                // body in SavedPresetIsReadBackAndTimeUnitParsed shows.
                Db.Exec("DELETE FROM SettingValue WHERE SettingPreset_Id = @id", "@id", id);
                Db.Exec("DELETE FROM SettingPreset WHERE SettingPreset_Id = @id", "@id", id);
                Manager.RefreshSettings();
            }
        }

        [Fact]
        public void SettingsLoadTypedValuesValidValuesAndDefaults()
        {
            var s = Manager;
            // Settings can be read by subject through the indexer or by number through Settings,
            // and each gives typed values such as BooleanValue and StringValue.
            Assert.False(s[SettingSubject.UseOldLogger].BooleanValue);
            Assert.Equal("pcs", s.Settings[(int)SettingSubject.ScrapUnit].StringValue);
            var time = (Setting)s[SettingSubject.Time_Unit_Criteria];
            // Each valid time unit has three fields separated by "|": an id, a unit code and a
            // coefficient in seconds, which SettingTimeUnitCoeff and SettingTimeUnitCode parse
            // later on.
            Assert.Equal(new[] { "1|min|60", "2|h|3600", "3|s|1" }, time.ValidValues);
            Assert.Equal("1|min|60", time.DefaultValue);
            Assert.Equal("None", s[SettingSubject.MAINTENANCE_EXTSYSTEM].StringValue);
            // Setting 514 has no stored value, no valid values and no default, and it reads back
            // as empty strings and an empty list instead of null.
            Assert.Equal("", s.Settings[514].StringValue);
            Assert.Empty(((Setting)s.Settings[514]).ValidValues);
            Assert.Equal("", ((Setting)s.Settings[514]).DefaultValue);
        }

        [Fact]
        public void MailUserNameIsDecryptedPasswordMaskedAndUndecryptableValuesKept()
        {
            // Encrypt and Decrypt take their key from this environment variable, so the encrypted
            // values saved below can be decrypted when settings load.
            Environment.SetEnvironmentVariable("SYNORA_CRYPTO_KEY", "settings-test-key");
            WithNewPreset(id =>
            {
                SettingsController.SettingValue_Save(id, 1038, KeyManager.CryptographicUtility.Encrypt("smtp-user"));
                SettingsController.SettingValue_Save(id, 1039, KeyManager.CryptographicUtility.Encrypt("secret"));
                Manager.RefreshSettings();
                // On reload, 1038 is decrypted to plain text, while 1039 is shown masked.
                // SMTPPassword_Get still returns the stored ciphertext, which decrypts to the
                // original.
                Assert.Equal("smtp-user", Manager[(SettingSubject)1038].StringValue);
                Assert.Equal("********", Manager[(SettingSubject)1039].StringValue);
                Assert.Equal("secret", KeyManager.CryptographicUtility.Decrypt(SettingsController.SMTPPassword_Get()));
                // The new preset starts as a copy of the previous newest preset, so values that
                // were not saved here keep the earlier ones.
                Assert.Equal("pcs", Manager[SettingSubject.ScrapUnit].StringValue);   // copied from the previous preset

                // A value that fails to decrypt is kept as stored. For 1039 this means it is shown
                // as is and not masked, as the next assertions check.
                SettingsController.SettingValue_Save(id, 1038, "plain-user");
                SettingsController.SettingValue_Save(id, 1039, Convert.ToBase64String(new byte[40]));
                Manager.RefreshSettings();
                Assert.Equal("plain-user", Manager[(SettingSubject)1038].StringValue);
                Assert.Equal(Convert.ToBase64String(new byte[40]), Manager[(SettingSubject)1039].StringValue);
            });
        }

        [Fact]
        public void SettingsTreeIsNumberedAndLocalized()
        {
            // Tree rows are keyed by Id: a category gets "C" plus its number, and a setting gets
            // its setting number. Names are prefixed with the category number and the setting's
            // position in it, for example "1.2" for the second setting of category 1.
            var tree = Manager.GetSettingsTree("en-US", true);
            var byId = tree.Rows.Cast<DataRow>().ToDictionary(r => r["Id"].ToString());
            Assert.Equal("1. General", byId["C1"]["Name"]);
            Assert.Equal("General settings", byId["C1"]["Description"]);
            Assert.Equal("1.2 Scrap unit", byId["2"]["Name"]);
            Assert.Equal("3.2 Mail password", byId["1039"]["Name"]);
            Assert.Equal("Password of the SMTP account", byId["1039"]["Description"]);

            // For a culture without texts, the name falls back to the resource key and the
            // description to the key with "_Desc" added, still with the number prefix.
            var other = Manager.GetSettingsTree("xx-XX", true).Rows.Cast<DataRow>().Single(r => r["Id"].ToString() == "2");
            Assert.Equal("1.2 cSETScrapUnit", other["Name"]);                 // no text: the key
            Assert.Equal("cSETScrapUnit_Desc", other["Description"]);

            // The tree reloads the settings when the current preset changed, not on every read
            WithNewPreset(id =>
            {
                // The first save followed by a tree read picks up the new value, because the
                // current preset changed since the last load. The second save keeps the same
                // preset, so the tree read does not reload and the old value is still seen.
                var unit = SettingSubject.Time_Unit_Criteria;
                SettingsController.SettingValue_Save(id, (int)unit, "2|h|3600");
                Manager.GetSettingsTree("en-US", true);
                Assert.Equal("2|h|3600", Manager[unit].StringValue);
                SettingsController.SettingValue_Save(id, (int)unit, "3|s|1");
                Manager.GetSettingsTree("en-US", true);
                Assert.Equal("2|h|3600", Manager[unit].StringValue);
            });
        }

        [Fact]
        public void SavedPresetIsReadBackAndTimeUnitParsed()
        {
            // The count and the current id are taken before the preset is added, so the body can
            // check the count grew by exactly one and the new id is higher.
            int before = Manager.Presets.Count(), previous = Manager.Presets.CurrentPresetId();
            WithNewPreset(id =>
            {
                Assert.Equal(before + 1, Manager.Presets.Count());
                Assert.True(id > previous);
                SettingsController.SettingValue_Save(id, (int)SettingSubject.Time_Unit_Criteria, "2|h|3600");
                Manager.RefreshSettings();
                Assert.Equal(id, Manager.CurrentPresetId);
                // For "2|h|3600" the coefficient is the third field, 3600, and the code is the
                // second field, "h".
                Assert.Equal(3600, Manager.SettingTimeUnitCoeff());
                Assert.Equal("h", Manager.SettingTimeUnitCode());
                // LoadSettingsFromPresetId reads the given preset without changing the current
                // one, so the previous preset still shows its own unit.
                Assert.Equal("1|min|60", Manager.LoadSettingsFromPresetId(previous)[SettingSubject.Time_Unit_Criteria].StringValue);
                Assert.Equal("2|h|3600", Manager.LoadSettingsFromPresetId(id)[SettingSubject.Time_Unit_Criteria].StringValue);

                SettingsController.SettingValue_Save(id, (int)SettingSubject.Time_Unit_Criteria, "broken");
                Manager.RefreshSettings();
                // A value that doesn't parse gives a coefficient of 60 and an empty code.
                Assert.Equal(60, Manager.SettingTimeUnitCoeff());
                Assert.Equal("", Manager.SettingTimeUnitCode());
            });
            // After WithNewPreset has deleted its preset and reloaded, both the current id and the
            // unit coefficient are back to what they were.
            Assert.Equal(previous, Manager.CurrentPresetId);
            Assert.Equal(60, Manager.SettingTimeUnitCoeff());
        }

        [Fact]
        public void SystemInformationIsReadAndLogoSaved()
        {
            // Both readers return the seeded company name from the system row. The installation
            // date, database and patch versions, and the tenant id are read from the same seeded
            // data.
            Assert.Equal("SYNORA Demo AB", Utils.GetCompanyName());
            Assert.Equal("SYNORA Demo AB", SettingsController.GetCompanyName());
            Assert.Equal(new DateTime(2024, 1, 15, 8, 0, 0), Utils.GetInstallationDate());
            Assert.Equal("3.2.0.1", Utils.GetDBVersion());
            Assert.Equal("3.2.0.4", Utils.GetPatchVersion());
            Assert.Equal("6f1c2a7e-3b44-4d2a-9c1e-5a8b7d0e4f21", Utils.GetTenantId());

            // The logo holds bytes across the whole range, 0 and 255 included, and the stored
            // column must return them unchanged.
            var logo = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0, 255 };
            SettingsController.SaveLogo(logo);
            Assert.Equal(logo, Db.Value<byte[]>("SELECT CustomerLogo FROM SystemInfo"));

            // The company name is nulled and put back in finally, so the shared system row is
            // restored even if an assertion fails.
            Db.Exec("UPDATE SystemInfo SET CompanyName = NULL");
            try
            {
                // The two readers differ on a null name: Utils gives "undefined", and
                // SettingsController gives "Default".
                Assert.Equal("undefined", Utils.GetCompanyName());
                Assert.Equal("Default", SettingsController.GetCompanyName());
            }
            finally { Db.Exec("UPDATE SystemInfo SET CompanyName = 'SYNORA Demo AB'"); }
        }

        [Fact]
        public void ClientLayoutIsSavedAndReadBack()
        {
            string key = Db.Name("grid"), splitter = Db.Name("split");
            ClientLayoutController.SetClientLayout(key, "page1|sort1");
            // A second save under the same key replaces the first, so a read returns only the
            // latest value.
            ClientLayoutController.SetClientLayout(key, "page2|sort3");
            ClientLayoutController.SetClientLayout(splitter, "200px", ClientLayoutController.ControlType.Splitter);
            Assert.Equal("page2|sort3", ClientLayoutController.GetClientLayout(key));
            Assert.Equal("200px", ClientLayoutController.GetClientLayout(splitter));
            // A splitter layout is stored with ControlType 1. The grid saves use the default type.
            Assert.Equal(1, Db.Value<int>("SELECT ControlType FROM ClientLayout WHERE ClientLayoutKey = @k", "@k", splitter));
            ClientLayoutController.SetClientLayout(key, "300px", ClientLayoutController.ControlType.Splitter);
            Assert.Equal("300px", ClientLayoutController.GetClientLayout(key));   // the last save wins, whatever its type
            // A key that was never saved reads as an empty string, not null.
            Assert.Equal("", ClientLayoutController.GetClientLayout(Db.Name("never")));
        }

        [Fact]
        public void EventHistoryIsFilteredBySourceDateUserAndAction()
        {
            string user = Db.Name("user"), other = Db.Name("user");
            var day = new DateTime(2025, 3, 4, 13, 30, 0);
            // The date is turned into a zoned value for the given zone id, and the id itself is
            // stored alongside. An empty id is used below to check the UTC fallback.
            void Insert(Actions a, Sources s, string u, DateTime d, string tz) => EventHistoryManager.HistoryEventInsert(new EventHistoryDto
            { Action = a, Source = s, UserName = u, Date = d.GetZoned(d.GetTZ(tz)), TimeZoneId = tz, Message = a + " " + s });
            Insert(Actions.cCreate, Sources.cOrder, user, day, "W. Europe Standard Time");
            Insert(Actions.cDelete, Sources.cSite, user, day.AddDays(1), "America/New_York");
            Insert(Actions.cUpdate, Sources.cOrder, user, day.AddHours(2), "");
            Insert(Actions.cUpdate, Sources.cOrder, other, day, "UTC");
            // Polls at most 50 times, 100 ms apart (about 5 s), until all four events for both
            // users are visible, because the insert returns before the row is written.
            for (int i = 0; i < 50 && EventHistoryManager.GetEvents(null, null, $"{user},{other}", null).Count < 4; i++)
                Thread.Sleep(100);   // the insert is not awaited

            // Filtering by the one user leaves out the event from the other user, so three remain.
            var all = EventHistoryManager.GetEvents(null, null, user, null);
            Assert.Equal(3, all.Count);
            var created = all.Single(e => e.Action == Actions.cCreate);
            // The Windows zone id given at insert comes back as its IANA zone, and the local
            // wall-clock time stays unchanged.
            Assert.Equal("Europe/Berlin", created.Date.Zone.Id);
            Assert.Equal(new LocalDateTime(2025, 3, 4, 13, 30), created.Date.LocalDateTime);
            Assert.Equal("cCreate cOrder", created.Message);
            Assert.Equal("America/New_York", all.Single(e => e.Action == Actions.cDelete).Date.Zone.Id);
            var noZone = all.Single(e => e.Action == Actions.cUpdate);
            // The event inserted with an empty zone id reads back with "UTC" as its id and the UTC
            // zone.
            Assert.Equal("UTC", noZone.TimeZoneId);
            Assert.Equal(DateTimeZone.Utc, noZone.Date.Zone);

            Assert.Equal(Sources.cSite, EventHistoryManager.GetEvents("cSite", null, user, null).Single().Source);
            // A date filter keeps only events on that calendar day: the create at 13:30 and the
            // update at 15:30, but not the delete on the next day.
            Assert.Equal(2, EventHistoryManager.GetEvents(null, day.Date, user, null).Count);
            Assert.Equal(2, EventHistoryManager.GetEvents("cOrder,cSite", null, user, "cCreate,cDelete").Count);
            // The user list may have a space after the comma. Both users' cOrder updates fall on
            // that day, one for each user.
            Assert.Equal(2, EventHistoryManager.GetEvents("cOrder", day, $"{user}, {other}", "cUpdate").Count);
        }

        [Fact]
        public void ActiveDirectoryUpdateFlagsAndLastUpdate()
        {
            // The pending and running flags are set and cleared independently, and each setter is
            // checked through its reader.
            ActiveDirectoryUpdateController.StartUpdatePending();
            Assert.True(ActiveDirectoryUpdateController.IsUpdatePending());
            ActiveDirectoryUpdateController.StopUpdatePending();
            Assert.False(ActiveDirectoryUpdateController.IsUpdatePending());
            ActiveDirectoryUpdateController.SetUpdateRunning();
            Assert.True(ActiveDirectoryUpdateController.IsUpdateRunning());
            ActiveDirectoryUpdateController.SetUpdateStopped();
            Assert.False(ActiveDirectoryUpdateController.IsUpdateRunning());

            // A stored last-update value that isn't a date makes IsLastUpdatedValid false, and
            // GetLastUpdated then returns a time close to now.
            PDT.Data.Managers.UserSettingsManager.SetValue("AdLastUpdate", "not a date");
            Assert.False(ActiveDirectoryUpdateController.IsLastUpdatedValid());
            Assert.True((DateTime.Now - ActiveDirectoryUpdateController.GetLastUpdated()).Duration() < TimeSpan.FromMinutes(1));

            // 24-hour clock: an afternoon update does not read back 12 hours early (local time set to mid-afternoon)
            var offset = 15 - DateTime.UtcNow.Hour > 14 ? 13 - DateTime.UtcNow.Hour : 15 - DateTime.UtcNow.Hour;
            // The offset moves local time to 15:xx, or to 13:xx when that would need more than 14
            // hours, the limit of the Etc zones. For example, UTC hour 10 gives offset 5 and
            // "Etc/GMT-5" (local 15:xx), UTC hour 23 gives offset -8 and "Etc/GMT+8", and UTC hour
            // 0 gives offset 13. Etc names have the sign reversed, so a positive offset is written
            // with "-".
            Environment.SetEnvironmentVariable("TZ", offset == 0 ? "Etc/GMT" : offset > 0 ? $"Etc/GMT-{offset}" : $"Etc/GMT+{-offset}");
            // The cached local zone is cleared so DateTime.Now uses the new TZ value. Without
            // this, the hour check below would see the old zone.
            TimeZoneInfo.ClearCachedData();
            try
            {
                Assert.InRange(DateTime.Now.Hour, 13, 23);
                // With the local hour at 13 or later, saving now and reading it back must agree
                // within a minute, which a 12-hour format would get wrong by 12 hours.
                ActiveDirectoryUpdateController.SetLastUpdatedToNow();
                Assert.True(ActiveDirectoryUpdateController.IsLastUpdatedValid());
                Assert.True((DateTime.Now - ActiveDirectoryUpdateController.GetLastUpdated()).Duration() < TimeSpan.FromMinutes(1));
            }
            finally
            {
                // The variable is removed and the cache cleared again, so later tests run in the
                // machine's own zone.
                Environment.SetEnvironmentVariable("TZ", null);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
