/*
 * Checks helpers that work in memory: wildcard escaping, number and time formatting, the
 * row-backed name/value collection, typed setting values, the logbook filter, status-bar row
 * preparation, encoding utilities, the password hash and the throttled queue. Tests that depend on
 * number formats set CurrentCulture first. Those that switch to another culture put en-US back
 * through Db.Culture in a finally block, so later tests on the thread are not affected. The queue
 * test runs real worker threads and bounds each wait with a timeout, so a hang fails instead of
 * blocking the run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Threading;
using PDT.BL.Common.Classes;
using SYNORA.Common;
using Xunit;

namespace SYNORA.Tests
{
    /// <summary>The jobs that need no tables: escaping, formatting, collections, settings values, filters, helpers, the queue.</summary>
    public class CommonTests
    {
        [Fact]
        public void EscapeWildcardCharactersPrefixesEachWildcard()
        {
            // Each of %, _, [, ] and ^ gets a '¡' in front, and the other characters stay as they
            // are.
            Assert.Equal("a¡%b¡_c¡[d¡]¡^e", BaseController.EscapeWildcardCharacters("a%b_c[d]^e"));
            // A '¡' already in the text is left alone, not doubled, when the text has no wildcard.
            Assert.Equal("plain ¡ text", BaseController.EscapeWildcardCharacters("plain ¡ text"));
        }

        /// <summary>The culture with the two decimals that "N" gives on Windows (ICU may give three).</summary>
        static void TwoDecimalCulture(string name)
        {
            // GetCultureInfo returns a cached read-only culture, so it is cloned before
            // NumberDecimalDigits is changed; setting it on the original would throw
            // InvalidOperationException.
            var culture = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.GetCultureInfo(name).Clone();
            culture.NumberFormat.NumberDecimalDigits = 2;
            // Only CurrentCulture is replaced and nothing restores it here; callers that leave
            // en-US reset it themselves.
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }

        [Fact]
        public void NumbersAndTimesAreFormatted()
        {
            TwoDecimalCulture("en-US");
            // A zero fraction is dropped (1234.00 → "1,234"); otherwise the culture's two decimals
            // are shown (1234.5 → "1,234.50"), and the true flag trims trailing zeros to
            // "1,234.5". DBNull formats as "0".
            Assert.Equal("1,234", Numbers.GetFormatedDecimal(1234.00m));
            Assert.Equal("1,234.50", Numbers.GetFormatedDecimal(1234.5m));
            Assert.Equal("1,234.5", Numbers.GetFormatedDecimal(1234.5m, true));
            Assert.Equal("0", Numbers.GetFormatedDecimal(DBNull.Value));
            // The pair (10, 8) gives "+ 2 kg " with a "+ " prefix and a trailing space, while (8,
            // 10) gives a plain "2 kg": the size of the difference is the same, and which argument
            // is larger picks the form.
            Assert.Equal("+ 2 kg ", Numbers.GetLeftOnOrder(10, 8, "kg"));
            Assert.Equal("2 kg", Numbers.GetLeftOnOrder(8, 10, "kg"));
            // 125 minutes is 2 h 5 min; minutes are padded to two digits, hours are not.
            Assert.Equal("2:05", DateTimes.MinutesToHHMM(125));
            // Both offsets stay within second 42 (750 ms and 850 ms), so the check is not a
            // truncation to whole seconds: a 50 ms gap counts as equal and a 150 ms gap does not.
            var t = new DateTime(2026, 3, 1, 8, 15, 42, 700);
            Assert.True(DateTimes.IsUIEqualDB(t, t.AddMilliseconds(50)));
            Assert.False(DateTimes.IsUIEqualDB(t, t.AddMilliseconds(150)));
        }

        [Fact]
        public void FormattedDecimalTrimsTheZeroFractionUnderACommaCulture()
        {
            // de-DE swaps the separators, so thousands are grouped with '.' and the decimal is
            // ','; the zero-fraction trim still applies.
            TwoDecimalCulture("de-DE");
            // The try/finally puts en-US back even when an assert fails, because the culture would
            // otherwise leak into later tests on the same thread.
            try
            {
                Assert.Equal("1.234", Numbers.GetFormatedDecimal(1234.00m));
                Assert.Equal("1.234,5", Numbers.GetFormatedDecimal(1234.5m, true));
            }
            finally { Db.Culture(); }
        }

        [Fact]
        public void NamedObjectCollectionOverwritesOnAddAndAddRange()
        {
            var table = new DataTable();
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Name", typeof(string));
            table.Rows.Add(7, "Press");
            // A DataRow converts implicitly into the collection, one entry per column keyed by
            // column name.
            NamedObjectCollection noc = table.Rows[0];
            Assert.Equal(7, noc["Id"]);
            Assert.Equal("Press", noc["Name"]);

            // Adding an existing key replaces its value instead of adding a second entry, so Count
            // stays 2.
            noc.Add("Name", "Lathe");
            Assert.Equal(2, noc.Count);
            Assert.Equal("Lathe", noc["Name"]);
            Assert.True(noc.ValueExists("Lathe"));

            var other = new NamedObjectCollection();
            other.Add("Id", 8);
            // AddRange follows the same rule: Id 7 is overwritten by 8 and no entry is added.
            noc.AddRange(other);
            Assert.Equal(2, noc.Count);
            Assert.Equal(8, noc["Id"]);
            noc.Remove("Id");
            Assert.False(noc.KeyExists("Id"));
        }

        /// <summary>
        /// Only the type varies; the other constructor arguments are empty values and subject 0.
        /// </summary>
        static Setting NewSetting(SettingTypeEnum type) =>
            new Setting(1, "s", "s", type, new List<string>(), "", "", "", (SettingSubject)0);

        [Fact]
        public void SettingTypedValuesRoundTripThroughTheirTextForm()
        {
            // de-DE uses ',' as its decimal separator, yet the stored text below keeps '.', so the
            // text form does not follow the current culture.
            Db.Culture("de-DE");
            try
            {
                var number = NewSetting(SettingTypeEnum.Number);
                number.DoubleValue = 2.5;
                Assert.Equal("2.5", number.StringValue);
                Assert.Equal(2.5, number.ObjectValue);
                // The text "2.5" is not a whole number, and IntValue reads it as 0 rather than
                // rounding it.
                Assert.Equal(0, number.IntValue);
                // Writing an int stores text that the double getter reads back as 12.0.
                number.IntValue = 12;
                Assert.Equal(12.0, number.DoubleValue);

                var logical = NewSetting(SettingTypeEnum.Logical);
                logical.BooleanValue = true;
                // Booleans are written in lower case, and reading ignores case, so "TRUE" parses
                // as true.
                Assert.Equal("true", logical.StringValue);
                logical.StringValue = "TRUE";
                Assert.True(logical.BooleanValue);

                var color = NewSetting(SettingTypeEnum.Color);
                // The text is the OLE colour, which packs red into the low byte (R + 256·G +
                // 65536·B), so pure red is 255.
                color.ColorValue = Color.FromArgb(255, 0, 0);
                Assert.Equal("255", color.StringValue);
                Assert.Equal(255, color.OLEColorValue);

                var date = NewSetting(SettingTypeEnum.DateValue);
                date.DateValue = new DateTime(2026, 3, 1, 10, 0, 0);
                // DateValue keeps only the date: 10:00 is cut to midnight.
                Assert.Equal(new DateTime(2026, 3, 1), date.DateValue);
                var time = NewSetting(SettingTypeEnum.DateTimeValue);
                time.DateTimeValue = new DateTime(2026, 3, 1, 10, 20, 30);
                Assert.Equal(new DateTime(2026, 3, 1, 10, 20, 30), time.ObjectValue);

                // Lookup types hold an id as text, and ObjectValue parses "42" to the int 42.
                var lookup = NewSetting(SettingTypeEnum.db_DowntimeType);
                lookup.StringValue = "42";
                Assert.Equal(42, lookup.ObjectValue);
                // A CsGroup setting with empty text has a null ObjectValue.
                Assert.Null(NewSetting(SettingTypeEnum.Group_CSFields).ObjectValue);

                Db.Culture("sv-SE");   // a culture whose minus sign is not "-": negative values still read back
                number.IntValue = -5;
                // The OLE value of a system colour has its top bit set, so as an int it is
                // negative and its text needs the culture's minus sign. Color equality also
                // compares the known-colour identity, so the value must come back as
                // SystemColors.Control itself and not merely with the same ARGB.
                color.ColorValue = SystemColors.Control;
                Assert.Equal((-5.0, SystemColors.Control), (number.DoubleValue, color.ColorValue));
            }
            finally { Db.Culture(); }
        }

        [Fact]
        public void SettingOfAnotherTypeThrows()
        {
            var text = NewSetting(SettingTypeEnum.Text);
            // Each typed getter checks the setting's type and throws ArgumentException on a Text
            // setting.
            Assert.Throws<ArgumentException>(() => text.DoubleValue);
            Assert.Throws<ArgumentException>(() => text.BooleanValue);
            Assert.Throws<ArgumentException>(() => text.ColorValue);
            Assert.Throws<ArgumentException>(() => text.DateValue);
            Assert.Throws<ArgumentException>(() => text.CsGroupValue);
            // The IntValue setter is refused for a lookup type too, even though that type's
            // ObjectValue reads as an int.
            Assert.Throws<ArgumentException>(() => NewSetting(SettingTypeEnum.db_DowntimeType).IntValue = 3);
        }

        [Fact]
        public void SettingTypeNamesMapToTheirTypes()
        {
            // The keys are the stored type names, and several differ from the enum names, such as
            // "Boolean" for Logical and "Language" for db_Language.
            var names = new Dictionary<string, SettingTypeEnum>
            {
                ["Number"] = SettingTypeEnum.Number, ["Text"] = SettingTypeEnum.Text, ["Datetime"] = SettingTypeEnum.DateTimeValue,
                ["Date"] = SettingTypeEnum.DateValue, ["Time"] = SettingTypeEnum.TimeValue, ["Boolean"] = SettingTypeEnum.Logical,
                ["Variant"] = SettingTypeEnum.Variant, ["Color"] = SettingTypeEnum.Color, ["db.DowntimeType"] = SettingTypeEnum.db_DowntimeType,
                ["db.Users"] = SettingTypeEnum.db_User, ["db.Views"] = SettingTypeEnum.db_View, ["db.Units"] = SettingTypeEnum.db_Unit,
                ["Language"] = SettingTypeEnum.db_Language, ["db.DTTForRigg"] = SettingTypeEnum.db_DTTForRigg,
                ["db.DTTLossType1"] = SettingTypeEnum.db_DTTLossType1, ["File"] = SettingTypeEnum.File,
                ["db.LossType"] = SettingTypeEnum.db_lossType, ["ConnString"] = SettingTypeEnum.connString,
                ["Languages"] = SettingTypeEnum.Languages, ["RegionalSetting"] = SettingTypeEnum.RegionalSetting,
                ["CsGroup"] = SettingTypeEnum.Group_CSFields
            };
            foreach (var pair in names)
                Assert.Equal(pair.Value, Setting.GetTypeFromString(pair.Key));
            // Matching is case-sensitive: "number" is not "Number" and throws.
            Assert.Throws<ArgumentException>(() => Setting.GetTypeFromString("number"));
        }

        [Fact]
        public void LogbookFilterSelectionDefaultsAndIdStrings()
        {
            var filter = new LBNFilterSelection();
            // A new filter has nothing set, and an empty WrittenBy still counts as no filter.
            Assert.False(filter.HasAnyFilter());
            Assert.Equal("", filter.strPP_Ids());
            filter.WrittenBy = "";
            Assert.False(filter.HasAnyFilter());

            // Lists are joined with commas and no spaces; a null list gives "" instead of
            // throwing.
            filter.PP_Ids = new List<int> { 3, 7, 12 };
            filter.Dep_Ids = null;
            filter.Team_Ids = new List<int> { 5 };
            Assert.True(filter.HasAnyFilter());
            Assert.Equal("3,7,12", filter.strPP_Ids());
            Assert.Equal("", filter.strDep_Ids());
            Assert.Equal("5", filter.strTeam_Ids());

            // SetDefault sets CreatedFrom to today, which alone counts as a filter, and leaves
            // PP_Ids as an empty list rather than null.
            filter.SetDefault();
            Assert.Equal(DateTime.Today, filter.CreatedFrom);
            Assert.True(filter.HasAnyFilter());
            Assert.Empty(filter.PP_Ids);
        }

        /// <summary>
        /// The nested subclass exists only to reach the protected static PrepareStatusData.
        /// </summary>
        class StatusBar : InfoBarController
        {
            public static void Prepare(ref DataTable data) => PrepareStatusData(ref data);
        }

        [Fact]
        public void InfoBarStatusDataGetsDisplayColumns()
        {
            var data = new DataTable();
            foreach (var c in new[] { "DTOBeginTime", "OrderStartTime", "OrderEndTime", "CalculatedEndtime", "IdealEndTime", "PlannedEndtime" })
                data.Columns.Add(c, typeof(DateTime));
            data.Columns.Add("NotCalcOrderTime", typeof(bool));
            data.Columns.Add("approvedAmount", typeof(double));
            data.Columns.Add("AmountPerUnit", typeof(double));
            data.Columns.Add("EstimatedAmount", typeof(decimal));
            var start = new DateTime(2026, 3, 1, 6, 0, 0);
            // The first row has NotCalcOrderTime true and a positive amount per unit; the second
            // has no approved amount and 0 per unit, which covers the division edge.
            data.Rows.Add(DBNull.Value, start, DBNull.Value, DBNull.Value, start, DBNull.Value, true, 1200.0, 4.0, 950m);
            data.Rows.Add(DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, start, DBNull.Value, false, DBNull.Value, 0.0, 950m);

            StatusBar.Prepare(ref data);

            var first = data.Rows[0];
            // A null time gives an empty string, and a set one gives its ToString() in the current
            // culture.
            Assert.Equal("", first["DTOBeginTimeStr"]);
            Assert.Equal(start.ToString(), first["OrderStartTimeStr"]);
            // With NotCalcOrderTime true the ideal end shows as " - " even though IdealEndTime is
            // set; the second row, where the flag is false, shows the same time.
            Assert.Equal(" - ", first["IdealEndTimeStr"]);
            // Pieces are approvedAmount per unit: 1200 / 4 = 300. The expected 250 left equals
            // 1200 − 950, the EstimatedAmount.
            Assert.Equal(300.0, first["ApprovedAmountPieces"]);
            Assert.Equal(250.0, first["LeftOnOrder"]);
            var second = data.Rows[1];
            Assert.Equal(start.ToString(), second["IdealEndTimeStr"]);
            // With 0 per unit and no approved amount both values are 0, with no division error and
            // no negative remainder.
            Assert.Equal(0.0, second["ApprovedAmountPieces"]);
            Assert.Equal(0.0, second["LeftOnOrder"]);
            DataTable none = null;
            // A null table is accepted and stays null.
            StatusBar.Prepare(ref none);
            Assert.Null(none);
        }

        [Fact]
        public void UtilsLocalizeEncodeAndCopy()
        {
            var table = new DataTable("t");
            table.Columns.Add("A", typeof(string));
            table.Columns.Add("B", typeof(string));
            table.Rows.Add("cNone items", "x");
            var set = new DataSet();
            set.Tables.Add(table);
            // Keys are replaced inside longer text too: "cNone items" becomes "No items", while
            // "x" is replaced as a whole value.
            Utils.LocalizeDataSet(ref set, new List<KeyValuePair<string, string>> { new("cNone", "No"), new("x", "y") });
            Assert.Equal("No items", table.Rows[0]["A"]);
            Assert.Equal("y", table.Rows[0]["B"]);

            // Non-ASCII text survives the round trip; empty encodes to "" and null decodes to "".
            Assert.Equal("Grüße", Utils.DecodeBase64(Utils.EncodeBase64("Grüße")));
            Assert.Equal("", Utils.EncodeBase64(""));
            Assert.Equal("", Utils.DecodeBase64(null));

            var target = table.NewRow();
            // The target row comes from the same table, so the columns match by name.
            Utils.DataRowCopyData(table.Rows[0], ref target);
            Assert.Equal("No items", target["A"]);

            var early = new DateTime(2026, 1, 1);
            var late = early.AddHours(1);
            Assert.Equal(early, Utils.DateTools.Min(late, early));
            Assert.Equal(late, Utils.DateTools.Max(early, late));
        }

        [Fact]
        public void PasswordHashIsMd5OfLowerCaseLoginAndPassword()
        {
            // The expected value is a 32-digit upper-case hex string.
            Assert.Equal("58B1A311595BDD17BB672E98A021909F", UserRightController.GetPasswordHash("Operator", "Secret1"));
            // Only the password's case differs here and the hashes differ, so the password's case
            // is kept.
            Assert.NotEqual(UserRightController.GetPasswordHash("operator", "Secret1"), UserRightController.GetPasswordHash("operator", "secret1"));
        }

        class Job : IIdentifiable
        {
            public int Id;
            /// <summary>
            /// Ids of 0 or below report no uniqueness.
            /// </summary>
            public bool HasIdUniqueness() => Id > 0;
            public int GetUniqueId() => Id;
            public override string ToString() => Id.ToString();
        }

        [Fact]
        public void QueueThrottledRunsItemsWithAtMostTheMaximumAtOnce()
        {
            // running counts the workers inside the action at any moment; most keeps the highest
            // such count seen.
            var running = 0;
            var most = 0;
            var done = new ConcurrentBag<int>();
            var release = new ManualResetEventSlim();
            var queue = new QueueThrottled<Job>(job =>
            {
                var now = Interlocked.Increment(ref running);
                // The lock makes the read-compare-write of most atomic across the two workers.
                lock (done) most = Math.Max(most, now);
                // Each worker blocks here until release is set (or 5 s pass), which keeps the
                // first two items in flight.
                release.Wait(5000);
                Interlocked.Decrement(ref running);
                // Job 1 throws after the counter is lowered, to show that a failing item neither
                // stops the queue nor keeps its slot.
                if (job.Id == 1) throw new InvalidOperationException("fails");
                done.Add(job.Id);
            }, new BRATAFEN.BL.Common.Classes.AxLog("QueueTest"), 2);

            // a background thread: a queue nobody disposes does not keep the process alive
            Assert.True(((Thread)typeof(QueueThrottled<Job>).GetField("queueThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(queue)).IsBackground);
            // Five items against a limit of 2, which is the last constructor argument.
            for (int id = 1; id <= 5; id++) queue.Add(new Job { Id = id });
            Assert.True(SpinWait.SpinUntil(() => queue.ItemsBeingProcessedCount == 2, 5000));
            // The pause gives any third worker time to start; the count must still be 2.
            Thread.Sleep(300);
            Assert.Equal(2, queue.ItemsBeingProcessedCount);
            // A new Job with the same Id is found, so lookup goes through the unique id and not
            // the reference. Both running item 1 and waiting item 5 count.
            Assert.True(queue.Contains(new Job { Id = 1 }));
            Assert.True(queue.Contains(new Job { Id = 5 }));
            Assert.False(queue.Contains(new Job { Id = 9 }));
            Assert.False(queue.Contains(new Job { Id = 0 }));

            release.Set();
            // Only four finish, since job 1 throws.
            Assert.True(SpinWait.SpinUntil(() => done.Count == 4, 5000));
            Assert.InRange(most, 1, 2);
            Assert.Equal(new[] { 2, 3, 4, 5 }, new SortedSet<int>(done));
            // Items leave the queue only after processing, so the wait also covers item 5 dropping
            // out.
            Assert.True(SpinWait.SpinUntil(() => queue.ItemsBeingProcessedCount == 0 && !queue.Contains(new Job { Id = 5 }), 5000));

            queue.Dispose();   // feeding stops: an item added afterwards is not run
            queue.Add(new Job { Id = 6 });
            // This is long enough for a running feeder to have picked up item 6.
            Thread.Sleep(300);
            Assert.DoesNotContain(6, done);
        }
    }
}
