/*
 * Integration tests for teams, calendars, next and temporary calendars, and logbook notes, run
 * against the database through the controllers. Small helpers insert the rows each test needs: a
 * team, a calendar with one week set and its events, a station with its own site and department,
 * and a production place. Calendar events use a day bit mask (1 for Monday up to 64 for Sunday, so
 * 31 is Monday to Friday and 127 is every day) and a week number within the week set's cycle. All
 * calendars start at Mon, so the expected times are written as offsets from it.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using PDT.BL.Common.Classes;
using Xunit;

namespace SYNORA.Tests
{
    /// <summary>Teams, calendars (next and temporary ones) and logbook notes.</summary>
    public class TeamTests
    {
        /// <summary>
        /// A Monday. Every calendar built by Calendar starts on it, so week 1 day 1 of each cycle
        /// is this date.
        /// </summary>
        static readonly DateTime Mon = new DateTime(2026, 1, 5);

        /// <summary>
        /// An inactive team is stored with Active 0, which the active-only lists are expected to
        /// leave out.
        /// </summary>
        static int Team(bool active = true) =>
            TeamController.Insert(new TeamController.TeamParameters { TeamName = Db.Name("team"), Active = active ? 1 : 0 });

        /// <summary>A calendar with one week set of weekCount weeks from Mon; events: team, week, day mask, hours, production.</summary>
        static int Calendar(int weekCount, params (int? Team, int Week, int Days, string From, string To, bool Prod)[] events)
        {
            // Each event is added to the calendar's only week set. A null team gives a teamless
            // event, which the tests use as a non-production break.
            int cal = Db.Insert("INSERT INTO Calendar (Name, StartDate) VALUES (@n, @d)", "n", Db.Name("cal"), "d", Mon);
            int ws = Db.Insert("INSERT INTO WeekSet (Calendar_Id, StartDate, WeekCount) VALUES (@c, @d, @w)",
                "c", cal, "d", Mon, "w", weekCount);
            foreach (var e in events)
                Db.Exec("INSERT INTO WeekSetEvent (WeekSet_Id, Team_Id, WeekNo, WeekDays, StartTime, EndTime, IsProduction) " +
                    "VALUES (@w, @t, @n, @d, @f, @e, @p)", "w", ws, "t", e.Team, "n", e.Week, "d", e.Days, "f", e.From, "e", e.To, "p", e.Prod);
            return cal;
        }

        static int Station(int? calendar = null)
        {
            // Each station gets its own site in UTC and its own department, so stations don't
            // share filters. A null calendar leaves the station without one.
            int site = Db.Insert("INSERT INTO Sites (Name, TimeZoneId) VALUES (@n, 'UTC')", "n", Db.Name("site"));
            int dep = Db.Insert("INSERT INTO Department (Name, Site_Id) VALUES (@n, @s)", "n", Db.Name("dep"), "s", site);
            return Db.Insert("INSERT INTO OperatorStation (Name, Department_Id, Calendar_Id) VALUES (@n, @d, @c)",
                "n", Db.Name("os"), "d", dep, "c", calendar);
        }

        static int Place(int os) =>
            Db.Insert("INSERT INTO ProdPlace (Name, OperatorStation_Id) VALUES (@n, @o)", "n", Db.Name("pp"), "o", os);

        static int? StationCalendar(int os) =>
            Db.Value<int?>("SELECT Calendar_Id FROM OperatorStation WHERE OperatorStation_Id = @o", "o", os);

        /// <summary>
        /// Reads one integer column from every row, or only from the rows that match a
        /// DataTable.Select filter expression.
        /// </summary>
        static int[] Ids(DataTable dt, string column, string where = null) =>
            (where == null ? dt.Select() : dt.Select(where)).Select(r => Convert.ToInt32(r[column])).ToArray();

        /// <summary>
        /// Used where the order of returned ids is not fixed, so sets are compared instead of
        /// sequences.
        /// </summary>
        static int[] Sorted(params int[] ids) => ids.OrderBy(i => i).ToArray();

        [Fact]
        public void Teams_InsertGetUpdateDeleteAndLists()
        {
            var name = Db.Name("team");
            // Every column is given a value, so the read-back below checks each field's round
            // trip.
            var p = new TeamController.TeamParameters { TeamName = name, Description = "d", UserId = 7, Color = 255, Team_Nr = "T1", Flag = true, Active = 1 };
            p.Team_Id = TeamController.Insert(p);
            var row = TeamController.GetById(p.Team_Id);
            // Flag reads back as DBNull and Active as the boolean true, though the parameters gave
            // true and 1.
            Assert.Equal(new object[] { name, "d", 7, 255, "T1", DBNull.Value, true },
                new[] { row["TeamName"], row["Description"], row["UserId"], row["Color"], row["Team_Nr"], row["Flag"], row["Active"] });

            p.TeamName = name + "x";
            p.Active = 0;
            Assert.True(TeamController.Update(p));
            Assert.Equal(name + "x", TeamController.GetById(p.Team_Id)["TeamName"]);
            Assert.Equal(false, TeamController.GetById(p.Team_Id)["Active"]);

            var all = TeamController.GetAllWithEmptyRow();
            // GetAllWithEmptyRow puts a placeholder row with id 0 and an empty name first.
            Assert.Equal(new object[] { 0, "" }, new[] { all.Rows[0]["Team_Id"], all.Rows[0]["TeamName"] });
            Assert.Contains(p.Team_Id, Ids(all, "Team_Id"));
            // GetOnlyActive(false) also returns inactive teams, while GetOnlyActive(true) leaves
            // out the team that was just set inactive.
            Assert.Contains(p.Team_Id, Ids(TeamController.GetOnlyActive(false), "Team_Id"));
            Assert.DoesNotContain(p.Team_Id, Ids(TeamController.GetOnlyActive(true), "Team_Id"));

            Assert.True(TeamController.Delete(p.Team_Id));
            // Once the team is gone, a second Delete and an Update both return false, and GetById
            // throws because there is no row to index.
            Assert.False(TeamController.Delete(p.Team_Id));
            Assert.False(TeamController.Update(p));
            Assert.Throws<IndexOutOfRangeException>(() => TeamController.GetById(p.Team_Id));
        }

        [Fact]
        public void Teams_OfStations_AndATeamInUseIsNotDeleted()
        {
            int a = Team(), b = Team(false);
            // Both teams work on the first station, and only b works on the second.
            int os = Station(Calendar(1, (a, 1, 31, "06:00", "14:00", true), (b, 1, 31, "14:00", "22:00", true)));
            int other = Station(Calendar(1, (b, 1, 1, "06:00", "14:00", true)));

            // The GetTeamNames rows carry their station, so filtering by OperatorStation_Id gives
            // the teams in that station's calendar.
            Assert.Equal(Sorted(a, b), Sorted(Ids(TeamController.GetTeamNames(), "Team_Id", $"OperatorStation_Id = {os}")));
            // b is in both stations but inactive, so only a is returned.
            Assert.Equal(new[] { a }, Ids(TeamController.GetAllActive($"{os},{other}"), "Team_Id"));

            // a is in a calendar: the foreign key error is logged and Delete gives false.
            var log = AxLog.Logger("PDTLog", true).FilePath;
            // Only log text written after this length is read below, so older entries for the same
            // method can't satisfy the check.
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;
            Assert.False(TeamController.Delete(a));
            Assert.Equal(a, TeamController.GetById(a)["Team_Id"]);
            // The log is opened with read-write sharing, because the logger may still hold the
            // file open for writing.
            using (var f = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                f.Position = before;
                Assert.Contains("TeamController.Delete", new StreamReader(f).ReadToEnd());
            }
        }

        [Fact]
        public void Calendars_SchedulerListsAndEarliestPeriodStart()
        {
            // cal2 has no events, and its extra week set starts earlier than Mon.
            int t = Team(), cal = Calendar(1, (t, 1, 1, "06:00", "14:00", true)), cal2 = Calendar(1);
            Db.Exec("INSERT INTO WeekSet (Calendar_Id, StartDate) VALUES (@c, '2025-06-02')", "c", cal2);
            Assert.Contains(cal, Ids(CalendarController.GetAll(), "Calendar_Id"));
            Assert.Contains(t, Ids(CalendarController.FillTeams(), "Team_Id"));

            int os1 = Station(cal), os2 = Station(cal2), os3 = Station();
            // The result is the earliest week-set start among the given stations' calendars. A
            // station without a calendar adds nothing, and with only such stations the result is
            // null.
            Assert.Equal(Mon, CalendarController.GetMinPeriodStartTime($"{os1}"));
            Assert.Equal(new DateTime(2025, 6, 2), CalendarController.GetMinPeriodStartTime($"{os1},{os2},{os3}"));
            Assert.Null(CalendarController.GetMinPeriodStartTime($"{os3}"));
        }

        [Fact]
        public void Calendars_PlanAndPlannedProductionTime()
        {
            // Week 1: A 06-14 Mon-Fri with a break 10-10:30; week 2: B nights 22-06 Mon-Fri. B temporarily on Wednesday 12-18.
            int a = Team(), b = Team();
            // Week 1: a works 06-14 Monday to Friday with a teamless break 10-10:30. Week 2: b
            // works 22-06. The temporary row puts b on Wednesday 12-18.
            int os = Station(Calendar(2, (a, 1, 31, "06:00", "14:00", true), (null, 1, 31, "10:00", "10:30", false),
                (b, 2, 31, "22:00", "06:00", true)));
            Db.Exec("INSERT INTO TemporaryCalendar (OperatorStation_Id, Team_Id, ValidFrom, ValidTo) VALUES (@o, @t, @f, @e)",
                "o", os, "t", b, "f", Mon.AddDays(2).AddHours(12), "e", Mon.AddDays(2).AddHours(18));
            var now = Mon.AddDays(1).AddHours(7);
            // Ends at Friday 00:00, so it covers Monday to Thursday. Each day has one a row and
            // one break row, and Wednesday also has b's temporary row, which gives 4 × 2 + 1 = 9
            // rows.
            var week = new BaseController.DateTimeLimits(Mon, Mon.AddDays(4));

            var plan = CalendarController.GetPlanedCalendarForTG(week, $"{os}", now);
            Assert.Equal(9, plan.Rows.Count);
            // On Wednesday, a's row ends at 12:00 where the temporary shift begins, and the break
            // is not split out of the production rows.
            var wednesday = plan.Select().Where(r => ((DateTime)r["StartTime"]).Date == Mon.AddDays(2) && (bool)r["IsProduction"])
                .Select(r => (r["Team_Id"], r["StartTime"], r["EndTime"], r["IsTemporary"]));
            Assert.Equal(new[] { ((object)a, (object)Mon.AddDays(2).AddHours(6), (object)Mon.AddDays(2).AddHours(12), (object)false),
                (b, Mon.AddDays(2).AddHours(12), Mon.AddDays(2).AddHours(18), true) }, wednesday);
            // With now at Tuesday 07:00, only the shift that started at Tuesday 06:00 is current.
            Assert.Equal(new[] { Mon.AddDays(1).AddHours(6) },
                plan.Select().Where(r => Convert.ToBoolean(r["IsCurrent"])).Select(r => (DateTime)r["StartTime"]));

            // 3 × 7.5 h + 5.5 h + 6 h; up to now Monday's 7.5 h and Tuesday's first hour.
            var time = CalendarController.GetPlanedProductionTimeForTG($"{os}", week, now).Rows[0];
            // In seconds: Monday, Tuesday and Thursday give 7.5 h each (8 h less the break),
            // Wednesday gives 5.5 h for a and 6 h for b, 34 h in all, or 122400. Up to Tuesday
            // 07:00 there are 7.5 h + 1 h = 8.5 h, or 30600.
            Assert.Equal((122400L, 30600L), (Convert.ToInt64(time["PlanedProdTime"]), Convert.ToInt64(time["PlanedProdTimeToNow"])));

            // Without limits the window is the day of now; no stations means all. Week 2 brings B's night, cut at midnight.
            plan = CalendarController.GetPlanedCalendarForTG(new BaseController.DateTimeLimits(null, null), "", Mon.AddDays(7).AddHours(12));
            // Now is Monday of week 2 at noon, so the window is that day. The station's only row
            // there is b's night shift, which ends at the next midnight instead of 06:00.
            var night = plan.Select($"OperatorStation_Id = {os}").Single();
            Assert.Equal((object)b, night["Team_Id"]);
            Assert.Equal((Mon.AddDays(7).AddHours(22), Mon.AddDays(8)), ((DateTime)night["StartTime"], (DateTime)night["EndTime"]));

            // A cycle starting on Wednesday 2026-03-18 counts its weeks from Monday 2026-03-16: Thursday to Sunday
            // are week 1 (A), the next Monday week 2 (B).
            int cal = Calendar(2, (a, 1, 127, "06:00", "14:00", true), (b, 2, 127, "06:00", "14:00", true));
            // The start is moved to a Wednesday. The plan from Thursday to the following Tuesday
            // then has a for Thursday to Sunday and b for the Monday, as the order by StartTime
            // shows.
            Db.Exec("UPDATE WeekSet SET StartDate = '2026-03-18' WHERE Calendar_Id = @c", "c", cal);
            plan = CalendarController.GetPlanedCalendarForTG(new BaseController.DateTimeLimits(new DateTime(2026, 3, 19),
                new DateTime(2026, 3, 24)), $"{Station(cal)}", now);
            Assert.Equal(new object[] { a, a, a, a, b }, plan.Select("", "StartTime").Select(r => r["Team_Id"]));
        }

        [Fact]
        public void Calendars_NextCalendarOfAStation()
        {
            int a = Team(), b = Team();
            int cal1 = Calendar(1, (a, 1, 127, "06:00", "14:00", true)), cal2 = Calendar(1, (b, 1, 127, "06:00", "14:00", true));
            int os = Station(cal1);

            // Returns 1 for the saved row. Its start is three days ahead of now, so the station
            // keeps cal1 until then.
            Assert.Equal(1, CalendarController.SetNextCalendarToOS(os, cal2, Mon.AddDays(3), Mon));
            var next = CalendarController.GetNextCalendarByOsId(os, Mon);
            Assert.Equal(new object[] { cal2, Mon.AddDays(3) }, new[] { next["Calendar_Id"], next["StartDate"] });
            var plan = CalendarController.GetPlanedCalendarForTG(new BaseController.DateTimeLimits(Mon.AddDays(2), Mon.AddDays(4)), $"{os}", Mon);
            // A plan that spans the switch date mixes both calendars: a before the switch and b
            // from it on.
            Assert.Equal(new[] { a, b }, Ids(plan, "Team_Id"));

            CalendarController.UpdateNextCalendarForOS(os, cal2, Mon.AddDays(5), Mon);
            // The switch is now due on day 5, so a reconnect on day 4 keeps cal1 and the pending
            // entry stays. On day 5 the station moves to cal2 and the entry is removed.
            CalendarController.ReconnectOStoCalendar(os, Mon.AddDays(4));
            Assert.Equal(cal1, StationCalendar(os));
            Assert.Equal(Mon.AddDays(5), CalendarController.GetNextCalendarByOsId(os, Mon.AddDays(4))["StartDate"]);
            CalendarController.ReconnectOStoCalendar(os, Mon.AddDays(5));
            Assert.Equal(cal2, StationCalendar(os));
            Assert.Null(CalendarController.GetNextCalendarByOsId(os, Mon));

            // A start already come connects at once; a pending one is deleted only under its own calendar.
            CalendarController.SetNextCalendarToOS(os, cal1, Mon.AddDays(6), Mon.AddDays(6));
            // The start equals now, so the station is connected at once and no pending entry
            // remains.
            Assert.Equal(cal1, StationCalendar(os));
            CalendarController.SetNextCalendarToOS(os, cal2, Mon.AddDays(9), Mon.AddDays(6));
            // Deleting under the wrong calendar leaves the pending cal2 entry in place.
            CalendarController.DeleteNextCalendarFromOS(os, cal1);
            Assert.NotNull(CalendarController.GetNextCalendarByOsId(os, Mon.AddDays(6)));
            CalendarController.DeleteNextCalendarFromOS(os, cal2);
            Assert.Null(CalendarController.GetNextCalendarByOsId(os, Mon.AddDays(6)));

            // Disconnecting with a calendar other than the station's own changes no row. With no
            // calendar given, it clears the station's calendar and reports one row.
            Assert.Equal(0, CalendarController.DisconnectScheduleFromOs(os, cal2));
            Assert.Equal(1, CalendarController.DisconnectScheduleFromOs(os));
            Assert.Null(StationCalendar(os));
        }

        [Fact]
        public void Calendars_AllowedWeekDaysAndTemporaryCalendar()
        {
            // Thursday's 10-18 shift may not go on Mon-Wed (06-14 shift); breaks and week 2 don't count. Week 2's Sunday
            // night runs into Monday of week 1 (the cycle wraps): the 06-14 shift may not take Monday.
            int cal = Calendar(2, (null, 1, 7, "06:00", "14:00", true), (null, 1, 8, "10:00", "18:00", true),
                (null, 1, 31, "10:00", "10:30", false), (null, 2, 16, "06:00", "14:00", true), (null, 2, 64, "22:00", "07:00", true));
            // Events are ordered by id, which follows insert order: row 0 is the Mon-Wed 06-14
            // shift and row 1 the Thursday 10-18 shift.
            var evs = Db.Table("SELECT e.WeekSetEvent_Id, e.WeekSet_Id FROM WeekSetEvent e JOIN WeekSet w ON w.WeekSet_Id = e.WeekSet_Id " +
                "WHERE w.Calendar_Id = @c ORDER BY e.WeekSetEvent_Id", "c", cal);
            var ev = evs.Rows[1];
            var days = CalendarController.GetAllowedWeekDays((int)ev[0], (int)ev[1]);
            // One row per weekday, with DayBit 1, 2, 4, ..., 64 from Monday to Sunday.
            Assert.Equal(new[] { 1, 2, 4, 8, 16, 32, 64 }, Ids(days, "DayBit"));
            Assert.Equal(new[] { false, false, false, true, true, true, true }, days.Select().Select(r => Convert.ToBoolean(r["Allowed"])));
            // For the Mon-Wed shift, Monday is blocked by the wrapped Sunday night and Thursday by
            // the 10-18 shift, while Tuesday, Wednesday and Friday to Sunday stay allowed.
            Assert.Equal(new[] { false, true, true, false, true, true, true }, CalendarController.GetAllowedWeekDays((int)evs.Rows[0][0], (int)ev[1])
                .Select().Select(r => Convert.ToBoolean(r["Allowed"])));
            // Event id 0 refers to no existing event, and every day comes back allowed.
            Assert.All(CalendarController.GetAllowedWeekDays(0, (int)ev[1]).Select(), r => Assert.True(Convert.ToBoolean(r["Allowed"])));

            int os = Station(cal), other = Station(cal);
            Db.Exec("INSERT INTO TemporaryCalendar (OperatorStation_Id, ValidFrom, ValidTo, IsProduction) VALUES (@o, @f, @e, 0)",
                "o", os, "f", Mon, "e", Mon.AddDays(1));
            // The temporary row covers Mon 00:00 up to Tuesday 00:00. Noon is inside it, the exact
            // end is not, and a station without its own row has none.
            Assert.True(TemporaryCalendarController.HasTempCalendar($"{os}", Mon.AddHours(12)));
            Assert.False(TemporaryCalendarController.HasTempCalendar($"{os}", Mon.AddDays(1)));
            Assert.False(TemporaryCalendarController.HasTempCalendar($"{other}", Mon.AddHours(12)));
        }

        [Fact]
        public void Logbook_InsertUpdateFlagCountDelete()
        {
            int a = Team();
            // The 00:00-00:00 event every day puts a on shift at any time. os2 has no calendar, so
            // it adds no teams.
            int os1 = Station(Calendar(1, (a, 1, 127, "00:00", "00:00", true))), os2 = Station();
            int pp1 = Place(os1), pp2 = Place(os1);
            string oses = $"{os1},{os2}";

            // An AllTeams note for both stations records a, the only team in their calendars, and
            // is stored flagged together with its production place.
            int id = LogbookController.InsertNote(Mon.AddHours(8), "text", "sig", TeamAction.AllTeams, oses, true, $"{pp1}");
            var note = LogbookController.GetNoteById(id).Rows[0];
            Assert.Equal(new object[] { "text", "sig", oses, $"{pp1}", $"{a}", 1 },
                new[] { note["Text"], note["Signature"], note["OSIds"], note["PPIds"], note["TeamIds"], Convert.ToInt32(note["Flag"]) });
            int plain = LogbookController.InsertNote(Mon.AddHours(9), "plain", "sig", TeamAction.AllTeams, $"{os2}", false, "");
            note = LogbookController.GetNoteById(plain).Rows[0];
            // A note with no places and no teams stores nulls for both, and it is unflagged.
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value, 0 }, new[] { note["PPIds"], note["TeamIds"], Convert.ToInt32(note["Flag"]) });
            // Notes are listed newest first, so the 09:00 note comes before the 08:00 one.
            Assert.Equal(new[] { plain, id }, Ids(LogbookController.GetNotesByOsIdList($"{os2}"), "LBN_Id"));

            Assert.Equal(1, LogbookController.GetFlaggedNotesCountByOsIdList(oses));
            // The two-argument call clears the note's flag for os2 only. os1 still counts one
            // flagged note.
            LogbookController.SetNoteFlag(id, $"{os2}");
            Assert.Equal(0, LogbookController.GetFlaggedNotesCountByOsIdList($"{os2}"));
            Assert.Equal(new[] { (os1, 1), (os2, 0) },
                LogbookController.GetFlaggedNotesCountSplitByOses(oses).Select(c => (c.OperatorStation_Id, c.FlaggedNotesCount)));
            // With true, the flag is set again, here on the other note for os2.
            LogbookController.SetNoteFlag(plain, $"{os2}", true);
            Assert.Contains(LogbookController.GetFlaggedNotesCountSplitByOsesAllOSes(), c => c.OperatorStation_Id == os2 && c.FlaggedNotesCount == 1);

            // This update keeps the stored production place and teams and ignores the new place.
            // The next call, with all flags false, replaces the place, clears the teams and
            // unflags the note.
            Assert.Equal(1, LogbookController.UpdateNote(id, "new", "sig2", TeamAction.AllTeams, oses, true, true, true, $"{pp2}"));
            note = LogbookController.GetNoteById(id).Rows[0];
            Assert.Equal(new object[] { "new", $"{pp1}", $"{a}" }, new[] { note["Text"], note["PPIds"], note["TeamIds"] });
            LogbookController.UpdateNote(id, "new", "sig2", TeamAction.AllTeams, oses, false, false, false, $"{pp2}");
            note = LogbookController.GetNoteById(id).Rows[0];
            Assert.Equal(new object[] { $"{pp2}", DBNull.Value, 0 }, new[] { note["PPIds"], note["TeamIds"], Convert.ToInt32(note["Flag"]) });

            Assert.True(LogbookController.Delete(id));
            Assert.Equal(0, LogbookController.GetNoteById(id).Rows.Count);
            // An update of a deleted note reports 0 rows changed.
            Assert.Equal(0, LogbookController.UpdateNote(id, "x", "y", TeamAction.AllTeams, oses, true, true, false));
        }

        [Fact]
        public void Logbook_TeamSelectionAndTeamLists()
        {
            // A 06-14 with a teamless break at 10, B 14-22, every day; C is inactive.
            int a = Team(), b = Team(), c = Team(false);
            // At Mon 10:15 a is on shift and the break is teamless. b is the next shift, and c is
            // inactive, so AllTeams gives a and b.
            int os = Station(Calendar(1, (a, 1, 127, "06:00", "14:00", true), (null, 1, 127, "10:00", "10:30", false),
                (b, 1, 127, "14:00", "22:00", true), (c, 1, 127, "22:00", "23:00", true)));
            int pp = Place(os);
            var at = Mon.AddHours(10).AddMinutes(15);
            // Inserts a flagged note at 10:15 for the station with the given team choice, and
            // returns the team ids stored on it.
            string TeamsOf(TeamAction action) =>
                (string)LogbookController.GetNoteById(LogbookController.InsertNote(at, "t", "s", action, $"{os}", true)).Rows[0]["TeamIds"];

            Assert.Equal($"{a}", TeamsOf(TeamAction.CurrentTeams));
            Assert.Equal($"{b}", TeamsOf(TeamAction.NextTeams));
            Assert.Equal($"{a},{b}", TeamsOf(TeamAction.AllTeams));
            // A note for no stations names no team on shift.
            Assert.Equal(DBNull.Value, LogbookController.GetNoteById(LogbookController.InsertNote(at, "t", "s", TeamAction.CurrentTeams, null, true)).Rows[0]["TeamIds"]);

            // a and b each have two notes: the current or next note, plus the AllTeams one. The
            // note with no station adds nothing here.
            var withNotes = LogbookController.GetTeamsWithAssignedNotes($"{os}");
            Assert.Equal(new[] { (a, 2), (b, 2) }.OrderBy(x => x.Item1),
                withNotes.Select().Select(r => ((int)r["Team_Id"], Convert.ToInt32(r["NotesCount"]))).OrderBy(x => x.Item1));
            // The pick list combines teams and production places, told apart by ItemType.
            var pick = LogbookController.GetTeamsAndProdPlaces($"{os}");
            Assert.Equal(Sorted(a, b), Sorted(Ids(pick, "Id", "ItemType = 'Team'")));
            Assert.Equal(new[] { pp }, Ids(pick, "Id", "ItemType = 'ProdPlace'"));
        }

        [Fact]
        public void Logbook_NotesByFilter()
        {
            int a = Team();
            int os1 = Station(Calendar(1, (a, 1, 127, "00:00", "00:00", true))), os2 = Station(), pp = Place(os1);
            int dep2 = Db.Value<int>("SELECT Department_Id FROM OperatorStation WHERE OperatorStation_Id = @o", "o", os2);
            int n1 = LogbookController.InsertNote(Mon.AddHours(8), "one", "Anna Smith", TeamAction.AllTeams, $"{os1}", true, $"{pp}");
            int n2 = LogbookController.InsertNote(Mon.AddDays(1), "two", "Bob", TeamAction.AllTeams, $"{os2}", false);
            string oses = $"{os1},{os2}";
            // Calls GetNotesByFilter with both stations and returns the matching note ids in their
            // returned order.
            int[] By(LBNFilterSelection f) => Ids(LogbookController.GetNotesByFilter(oses, f), "LBN_Id");

            // An empty filter returns both notes, newest first.
            Assert.Equal(new[] { n2, n1 }, By(new LBNFilterSelection()));
            Assert.Equal(new[] { n1 }, By(new LBNFilterSelection { PP_Ids = new() { pp } }));
            // The department filter picks os2's department, so only the note for os2 matches.
            Assert.Equal(new[] { n2 }, By(new LBNFilterSelection { Dep_Ids = new() { dep2 } }));
            Assert.Equal(new[] { n1 }, By(new LBNFilterSelection { Team_Ids = new() { a } }));
            Assert.Equal(new[] { n2 }, By(new LBNFilterSelection { CreatedFrom = Mon.AddHours(12) }));
            // WrittenBy matches part of the signature. Combined with a department it doesn't fit,
            // it returns nothing, which shows that the filters are combined.
            Assert.Equal(new[] { n1 }, By(new LBNFilterSelection { CreatedTo = Mon.AddHours(12), WrittenBy = "Smith" }));
            Assert.Empty(By(new LBNFilterSelection { WrittenBy = "Smith", Dep_Ids = new() { dep2 } }));
        }

        [Fact]
        public void Logbook_NotesOfAProductionPlace()
        {
            int os = Station(), pp = Place(os);
            int fresh = LogbookController.InsertNote(DateTime.Now, "new", "s", TeamAction.AllTeams, $"{os}", false, $"{pp}");
            int old = LogbookController.InsertNote(DateTime.Now.AddDays(-10), "old", "s", TeamAction.AllTeams, $"{os}", false, $"{pp}");
            int read = LogbookController.InsertNote(DateTime.Now, "read", "s", TeamAction.AllTeams, $"{os}", false, $"{pp}");
            // The read state is kept per note and production place, so only this note's link is
            // marked read.
            Db.Exec("UPDATE LogbookNote_ProdPlace SET IsRead = 1 WHERE LBN_Id = @n", "n", read);

            // With 0 there is no age limit, and unread notes come newest first. With 5, the note
            // from ten days ago is left out. Passing true returns only read notes.
            Assert.Equal(new[] { fresh, old }, Ids(LogbookController.GetNote(pp, false, 0), "LBN_Id"));
            Assert.Equal(new[] { fresh }, Ids(LogbookController.GetNote(pp, false, 5), "LBN_Id"));
            Assert.Equal(new[] { read }, Ids(LogbookController.GetNote(pp, true, 0), "LBN_Id"));
        }
    }
}
