/*
 * Runs the downtime-type and occasion controllers against the test database, with DT and DC as
 * short aliases for the two controllers and P for the type parameters. Each test builds its own
 * site, department, station and place chain, plus groups, types and occasions, through small
 * insert helpers whose names come from Db.Name, so tests neither share rows nor depend on order.
 * Times are fixed offsets from T0, so expected begin, end and duration values can be written
 * exactly. Tests that change the shared settings manager read the old values first and write them
 * back in finally blocks.
 */
using System;
using System.Data;
using System.Linq;
using ExternalConnections.ApiPro;
using NodaTime;
using PDT.BL.Common.Classes;
using static PDT.BL.Common.Classes.SettingSubject;
using Xunit;
using DT = SYNORA.DowntimeTypeController;
using DC = SYNORA.DTOController;
using P = SYNORA.DowntimeTypeController.DTTypeParameters;

namespace SYNORA.Tests
{
    public class DowntimeTests
    {
        /// <summary>
        /// Each time below is an offset from this fixed instant, so results do not depend on the
        /// clock.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2026, 3, 2, 8, 0, 0);

        /// <summary>A site, department, station (with a maintenance id) and production place.</summary>
        static (int Dep, int Os, int Pp) Place(string externalId = "4711")
        {
            // Each level references the id returned by the insert before it. Only the station gets
            // the external id, which the HTTP announcement test reads back inside the work order
            // text.
            var site = Db.Insert("INSERT INTO Sites (Name, TimeZoneId) VALUES (@n, 'UTC')", "n", Db.Name("site"));
            var dep = Db.Insert("INSERT INTO Department (Name, Site_Id) VALUES (@n, @s)", "n", Db.Name("dep"), "s", site);
            var os = Db.Insert("INSERT INTO OperatorStation (Name, Department_Id, MaintSysExternalID) VALUES (@n, @d, @e)",
                "n", Db.Name("os"), "d", dep, "e", externalId);
            return (dep, os, Db.Insert("INSERT INTO ProdPlace (Name, OperatorStation_Id) VALUES (@n, @o)", "n", Db.Name("pp"), "o", os));
        }

        /// <summary>
        /// Without arguments the group has loss type 1 and is not a production group.
        /// </summary>
        static int Group(int lossType = 1, bool production = false) =>
            Db.Insert("INSERT INTO DTTypeGroup (DTTypeGroupName, LossType_Id, isProduction) VALUES (@n, @l, @p)",
                "n", Db.Name("grp"), "l", lossType, "p", production);

        /// <summary>
        /// NULLIF turns group 0 into NULL, so a type can have no group. EquipmentDT is fixed at 2
        /// and Color at 99, and names start with "type-" from Db.Name.
        /// </summary>
        static int Type(int group = 0, int parent = 0, bool terminal = true, string barcode = null, string notes = null) =>
            Db.Insert("INSERT INTO DowntimeType (DTTypeName, DTTypeGroup_Id, Parent, TerminalPoint, Barcode, Notes, EquipmentDT, Color) " +
                "VALUES (@n, NULLIF(@g, 0), @p, @t, @b, @notes, 2, 99)",
                "n", Db.Name("type"), "g", group, "p", parent, "t", terminal, "b", barcode, "notes", notes);

        static int Dto(int pp, DateTime begin, DateTime? end, int type = 0)
        {
            // Updated starts equal to BeginTime; this is the stamp that later code and delete
            // calls must present. Flag is 1 only when a type is given.
            var id = Db.Insert("INSERT INTO DowntimeOccasion (ProdPlace_Id, BeginTime, EndTime, Updated, Flag) VALUES (@p, @b, @e, @b, @f)",
                "p", pp, "b", begin, "e", end, "f", type > 0 ? 1 : 0);
            // A coded occasion also needs its row in the link table.
            if (type > 0) Db.Exec("INSERT INTO DTType_DTOccasion VALUES (@o, @t)", "o", id, "t", type);
            return id;
        }

        /// <summary>
        /// The column name is spliced into the SQL text while the id goes in as a parameter; a
        /// missing row reads as the default of T, such as null for a string.
        /// </summary>
        static T TCol<T>(string column, int type) => Db.Value<T>($"SELECT {column} FROM DowntimeType WHERE DTType_Id = @t", "t", type);

        static string Name(int type) => TCol<string>("DTTypeName", type);

        static SplitDtoEntity Get(int dto) => DC.GetDTOByID(dto, "en");

        static T Col<T>(string column, int dto) => Db.Value<T>($"SELECT {column} FROM DowntimeOccasion WHERE DTOccasion_Id = @o", "o", dto);

        /// <summary>
        /// Rows keep the order the query returned, so tests that do not depend on that order sort
        /// the result themselves.
        /// </summary>
        static int[] Ids(DataTable dt, string column = "DTType_Id") => dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[column])).ToArray();

        [Fact]
        public void DowntimeTypes_AreInsertedUpdatedAndDeleted()
        {
            var (dep, _, pp) = Place();
            var group = Group();
            var name = Db.Name("stop");
            // An empty ERPCode is stored as NULL, and MustHaveNote is the flag that
            // GetDTOMustHaveNote reads.
            var id = DT.InsertDTType(new P { DTTypeName = name, DTTypeGroup_Id = group, ERPCode = "", TerminalPoint = true, EquipmentDT = 1, MustHaveNote = true });
            Assert.Equal((name, null), (Name(id), TCol<string>("ERPCode", id)));
            Assert.Equal(id, DC.GetIdByName(name));
            Assert.True(DC.GetDTOMustHaveNote(id));

            // The update leaves MustHaveNote at its default of false, which clears the flag.
            Assert.True(DT.UpdateDTType(new P { DTType_Id = id, DTTypeName = name + "x", DTTypeGroup_Id = group, ERPCode = "E1", TerminalPoint = true }));
            Assert.Equal("E1", TCol<string>("ERPCode", id));
            Assert.False(DC.GetDTOMustHaveNote(id));
            // An unknown id is reported as false, and an unknown name as id 0.
            Assert.False(DT.UpdateDTType(new P { DTType_Id = -1, DTTypeName = "none" }));
            Assert.Equal(0, DC.GetIdByName(Db.Name("none")));

            var dep2 = Place().Dep;
            // Departments go in as one comma-separated string.
            Assert.True(DT.DowntimeType_DepartmentsInsert(id, $"{dep},{dep2}"));
            Assert.Equal(new[] { dep, dep2 }, Ids(Db.Table("SELECT Department_Id FROM DTType_Department WHERE DTType_Id = @i", "i", id), "Department_Id").OrderBy(i => i));

            // Deleting for one department only detaches it; the last department takes the type with it.
            Assert.True(DT.DeletDTType(id, dep.ToString()));
            // The renamed type survives the first delete because dep2 still holds it.
            Assert.Equal(name + "x", Name(id));
            Assert.True(DT.DeletDTType(id, dep2.ToString()));
            // The name reads as null once the row is gone.
            Assert.Null(Name(id));

            // A type that codes an occasion can't go: the failure is reported as false, and it keeps its links.
            var used = Type();
            Dto(pp, T0, T0.AddMinutes(5), used);
            DT.DowntimeType_DepartmentsInsert(used, dep.ToString());
            DT.ConnectDttypeToPP(used, pp.ToString(), 1);
            // Passing no department tries to delete the type outright.
            Assert.False(DT.DeletDTType(used, null));
            Assert.NotNull(Name(used));
            // The type is still listed for its department and place, so neither link was dropped.
            Assert.Equal(new[] { used }, Ids(DT.GetAll(Departments: dep.ToString(), prodPlaceId: pp)));
        }

        [Fact]
        public void DowntimeTypes_AreListed_AndConnectedToPlaces()
        {
            var (dep, os, pp) = Place();
            var group = Group(lossType: 1);
            var production = Group(lossType: 2, production: true);
            // category is non-terminal and child sits under it with a barcode; other is in the
            // production group (loss type 2), and inactive is switched off.
            var category = Type(group, terminal: false);
            var barcode = Db.Name("bc");
            var child = Type(group, parent: category, barcode: barcode);
            var other = Type(production);
            var inactive = Type(group);
            Db.Exec("UPDATE DowntimeType SET Active = 0 WHERE DTType_Id = @i", "i", inactive);
            foreach (var t in new[] { category, child, other, inactive })
                DT.DowntimeType_DepartmentsInsert(t, dep.ToString());
            // Sort orders 3 and 1 decide the place order in the lists further down.
            DT.ConnectDttypeToPP(child, pp.ToString(), 3);
            DT.ConnectDttypeToPP(other, pp.ToString(), 1);
            // each type per place of the listed stations, and each once more with place, station and sort order 0
            var listed = DT.GetDTTypes($"{os}, x").Select($"DTType_Id IN ({child}, {other})", "DTType_Id, ProdPlace_Id DESC");
            Assert.Equal(new[] { (child, pp, os, 3), (child, 0, 0, 0), (other, pp, os, 1), (other, 0, 0, 0) },
                listed.Select(r => ((int)r["DTType_Id"], (int)r["ProdPlace_Id"], (int)r["OperatorStation_Id"], (int)r["SortOrderNo"])));

            // Read by place or by station, GetAll returns child but not other, whose group is the
            // production one.
            Assert.Equal(new[] { child }, Ids(DT.GetAll(prodPlaceId: pp)));
            Assert.Equal(new[] { child }, Ids(DT.GetAll(os.ToString())));
            // By department it also returns the category, while inactive stays out.
            Assert.Equal(new[] { category, child }, Ids(DT.GetAll(Departments: dep.ToString())).OrderBy(i => i));
            // This list also includes other, so production groups count here, but inactive still
            // does not.
            Assert.Equal(new[] { category, child, other }, Ids(DT.GetAllWithAllGroupsNotLocalized(dep.ToString())).OrderBy(i => i));
            // Of these lists, only this one includes the inactive type.
            Assert.Contains(inactive, Ids(DT.GetTotallyAll()));
            Assert.Equal(new[] { child, other }, Ids(DT.GetAllForDDL(prodPlaceId: pp)).OrderBy(i => i));
            // Both filters apply together: the station and the production group leave only other.
            Assert.Equal(new[] { other }, Ids(DT.GetAllForDDLNotLocalized(OperatorStationId: os, DTTypeGroup_id: production)));
            var loss1 = Ids(DT.GetWithLossType1());
            // Only child's group has loss type 1.
            Assert.True(loss1.Contains(child) && !loss1.Contains(other));

            // Only non-terminal types count as categories, and child is terminal.
            Assert.Equal(new[] { category }, Ids(DT.GetCategories(dep.ToString())));
            var sub = Type(group, parent: category, terminal: false);
            DT.DowntimeType_DepartmentsInsert(sub, dep.ToString());
            // Passing category excludes both category and sub below it, which leaves nothing;
            // passing sub still offers category.
            Assert.Empty(DT.GetCategoriesWithoutChilds(dep.ToString(), category).Rows);
            Assert.Equal(new[] { category }, Ids(DT.GetCategoriesWithoutChilds(dep.ToString(), sub)));

            // The order follows the place sort order: other (1) before child (3).
            Assert.Equal(new[] { other, child }, Ids(DT.GetByProdplace(pp, "en")));
            // Parent 0 lists the top level. category shows up although it was never connected to
            // the place, and in the next line sub appears under category the same way.
            Assert.Equal(new[] { category, other }, Ids(DT.GetDtTypesByPp(pp, 0, "en")));
            Assert.Equal(new[] { sub, child }, Ids(DT.GetDtTypesByPp(pp, category, "en")));
            // Names are "type-" plus ten hex digits, so Substring(5, 6) takes six random digits
            // that match only child.
            Assert.Equal(new[] { child }, Ids(DT.GetDtTypesByFilter(pp, Name(child).Substring(5, 6), "en")));
            Assert.Equal(new[] { child }, Ids(DT.GetDtTypeByBarcode(pp, barcode)));
            // The same barcode at a place the type is not connected to finds nothing.
            Assert.Empty(Ids(DT.GetDtTypeByBarcode(Place().Pp, barcode)));

            // This gives three occasions of other against one of child; the open child occasion is
            // marked as coded by user 42.
            for (int i = 0; i < 3; i++) Dto(pp, T0.AddHours(i), T0.AddHours(i).AddMinutes(1), other);
            Db.Exec("UPDATE DowntimeOccasion SET CodedBy = 42 WHERE DTOccasion_Id = @o", "o", Dto(pp, T0.AddHours(5), null, child));
            // The most frequent type comes first; with user 42 only the occasions that user coded
            // are counted.
            Assert.Equal(new[] { other, child }, Ids(DT.Get5MostCommonDTTypes(pp, "en")));
            Assert.Equal(new[] { child }, Ids(DT.Get5MostCommonDTTypes(pp, "en", 42)));

            int pp2 = Place().Pp, pp3 = Place().Pp;
            DT.ConnectDttypeToPP(child, $"{pp2},{pp3}", 4);
            Assert.Equal(new[] { pp, pp2, pp3 }, Ids(DT.GetProductPlacesByDtType(child), "ProdPlace_Id").OrderBy(i => i));
            // The last argument removes pp2, and the null leaves nothing to add.
            DT.UpdatedConnectionDttypeToPP(child, null, 7, pp2.ToString());
            Assert.Equal(new[] { pp, pp3 }, Ids(DT.GetProductPlacesByDtType(child), "ProdPlace_Id").OrderBy(i => i));
            // Adding pp2 back with sort 2 sets 2 on all three of the type's connections, not just
            // on the new one.
            DT.UpdatedConnectionDttypeToPP(child, pp2.ToString(), 2, null);
            Assert.Equal(new[] { 2, 2, 2 }, Ids(Db.Table("SELECT SortOrderNo FROM DTType_ProdPlace WHERE DTType_Id = @t", "t", child), "SortOrderNo"));
        }

        [Fact]
        public void DowntimeTypesAndGroups_AreLocalized()
        {
            int pp = Place().Pp, group = Group(), type = Type(group), untranslated = Type(group);
            DT.ConnectDttypeToPP(type, pp.ToString(), 0);
            DT.ConnectDttypeToPP(untranslated, pp.ToString(), 0);
            // The columns are in table order: entity, id, language, text.
            Db.Exec("INSERT INTO EntityTranslation VALUES ('DowntimeType', @i, 'de', 'Stillstand'), ('DTTypeGroup', @g, 'de', 'Gruppe')", "i", type, "g", group);
            var names = DT.GetByProdplace(pp, "de").Rows.Cast<DataRow>().ToDictionary(r => (int)r["DTType_Id"], r => r["DTTypeName"]);
            Assert.Equal("Stillstand", names[type]);
            Assert.StartsWith("type-", (string)names[untranslated]);   // no translation: the stored name
            // The list is read without a language and translated afterwards; the sort puts
            // "Stillstand" before the "type-" name because 'S' sorts before 't'.
            var dt = DT.LocalizeDTTypes(DT.GetByProdplace(pp, ""), "de", "DTTypeName ASC");
            Assert.Equal("Stillstand", dt.DefaultView[0]["DTTypeName"]);
            Db.Culture("de");   // the lists without a language parameter take the UI language, and keep their sort
            try
            {
                foreach (var all in new[] { DT.GetAll(prodPlaceId: pp), DT.GetAllForDDL(prodPlaceId: pp) })
                    Assert.Equal(("Stillstand", true), (all.Select($"DTType_Id = {type}")[0]["DTTypeName"], all.DefaultView.Sort.Contains("DTTypeName")));
            }
            finally { Db.Culture(); }

            // With true, the list ends in a template row with id -1 and loss type 2.
            var groups = DT.GetAllGroups("de", true);
            Assert.Equal("Gruppe", groups.Select($"DTTypeGroup_Id = {group}")[0]["DTTypeGroupName"]);
            var template = groups.Rows[groups.Rows.Count - 1];
            Assert.Equal((-1, 2), (template["DTTypeGroup_Id"], template["LossType_Id"]));
            // Unlocalized, the template's name is the raw key "cName"; without the flag no
            // template row is added.
            Assert.Equal("cName", DT.GetAllGroupsNotLocalized(true).Select("DTTypeGroup_Id = -1")[0]["DTTypeGroupName"]);
            Assert.Empty(DT.GetAllGroupsNotLocalized().Select("DTTypeGroup_Id = -1"));
        }

        [Fact]
        public void Groups_AndLossTypes_AreMaintained()
        {
            int id = 0, replacement = Group();
            var name = Db.Name("grp");
            // Success returns 0, and the new id comes back through ref.
            Assert.Equal(0, DT.InsertDTTypeGroup(ref id, name, "d", 5, 2));
            Assert.Equal(name, DT.GetDTTypeGroupsNotLocalized().Select($"DTTypeGroup_Id = {id}")[0]["DTTypeGroupName"]);
            Assert.ThrowsAny<Exception>(() => DT.InsertDTTypeGroup(ref id, name, "d", 5, 99)); // no loss type 99

            // Update also returns 0 on success; loss type 3 then shows as its description key.
            Assert.Equal(0, DT.UpdateDTTypeGroup(id, name + "x", "d2", 6, 3));
            var row = DT.GetAllGroupsNotLocalized().Select($"DTTypeGroup_Id = {id}")[0];
            Assert.Equal((name + "x", "d2", "cLossTypeQuality"), (row["DTTypeGroupName"], row["DTTypeGrDescription"], row["LossTypeDescription"]));
            // An unknown group id returns 1.
            Assert.Equal(1, DT.UpdateDTTypeGroup(-1, "n", "d", 0, 1));

            var type = Type(id);
            Assert.Equal(id, DT.GetDTTypeGroupByDTType_Id(type));
            // Deleting with a replacement moves the group's types to it.
            Assert.Equal(0, DT.DeleteDTTypeGroup(id, replacement));
            Assert.Equal(replacement, DT.GetDTTypeGroupByDTType_Id(type));
            Assert.Empty(DT.GetDTTypeGroupsNotLocalized().Select($"DTTypeGroup_Id = {id}"));
            // Without a replacement the types are left with no group, which reads as 0.
            Assert.Equal(0, DT.DeleteDTTypeGroup(replacement));
            Assert.Equal(0, DT.GetDTTypeGroupByDTType_Id(type));

            var loss = DT.GetLosstype();
            // Exactly three loss types exist, 1 to 3, in id order.
            Assert.Equal(new[] { 1, 2, 3 }, Ids(loss, "LossType_Id"));
            // Every test shares this colour, so the old value is saved here and written back at
            // the end.
            var color = (int)loss.Rows[1]["Color"];
            Assert.True(DT.SaveLosstypeColor(2, 1234));
            Assert.Equal(1234, DT.GetLosstype().Rows[1]["Color"]);
            DT.SaveLosstypeColor(2, color);
        }

        [Fact]
        public void Occasions_AreCodedReadAndDeleted()
        {
            var (_, os, pp) = Place();
            var type = Type(Group());
            var dto = Dto(pp, T0, T0.AddMinutes(10));
            // The new occasion has no type, so it counts as uncoded for its station.
            Assert.Equal(1, DC.GetUncodedDTOsCount(os.ToString()));

            // The T0 stamps match the Updated value that Dto set, so coding succeeds and returns
            // the id; the last argument becomes the new stamp.
            Assert.Equal(dto, DC.CodeDTO(dto, type, pp, "n", "i", T0, null, T0, 0, 7, T0.AddDays(1)));
            var e = Get(dto);
            // The null end leaves the stored end in place, Flag turns to 1, and 10 minutes give
            // 600 s.
            Assert.Equal((type, (short)1, "n", "i", T0.AddMinutes(10), T0.AddDays(1), true, 600d),
                (e.DTType_Id, e.Flag, e.Notes, e.Improvements, e.EndTime, e.Updated, e.IsEquipmentDT, e.DowntimeTimeSeconds));
            Assert.Equal(0, DC.GetUncodedDTOsCount(os.ToString()));
            // Someone else changed it since: refused.
            Assert.Equal(-1, DC.CodeDTO(dto, 0, pp, "x", "x", T0, null, T0, 0, 7, T0.AddDays(2)));
            Assert.Equal(type, Get(dto).DTType_Id);

            // Id 0 creates a new occasion, and 3 is stored as CodedBy.
            var hist = DC.SaveHistoricalDTO(0, type, pp, "h", null, T0.AddHours(1), T0.AddHours(2), null, 3, 0, T0.AddDays(1));
            Assert.Equal((pp, "h", 3), (Get(hist).Prodplace_Id, Get(hist).Notes, Col<int>("CodedBy", hist)));
            // Unknown ids, 0 and int.MaxValue, give null instead of throwing.
            Assert.Null(Get(0));
            Assert.Null(Get(int.MaxValue));

            // Overlaps: the start is moved by 1 s, so an occasion that only touches does not count.
            Assert.False(DC.CheckDTOOverlapping(pp, T0.AddMinutes(10), T0.AddMinutes(20), 0, T0));
            Assert.True(DC.CheckDTOOverlapping(pp, T0.AddMinutes(5), T0.AddMinutes(20), 0, T0));
            // Passing dto's own id leaves it out of the check.
            Assert.False(DC.CheckDTOOverlapping(pp, T0.AddMinutes(5), T0.AddMinutes(20), dto, T0));
            // An open range whose last argument is T0 + 3 h covers hist (T0 + 1 h to + 2 h).
            Assert.True(DC.CheckDTOOverlapping(pp, T0.AddMinutes(30), null, 0, T0.AddHours(3)));

            var open = Dto(pp, T0.AddHours(3), null);
            var ongoing = DC.GetOngoingDTOccasionsForOS(os);
            Assert.Equal(new[] { open }, Ids(ongoing, "DTOccasion_Id"));
            // The open occasion is uncoded, so its type is DBNull.
            Assert.Equal(DBNull.Value, ongoing.Rows[0]["DTType_Id"]);

            // The reader is loaded into a table so its rows and columns can be read back.
            DataTable Graph(int count) { var t = new DataTable(); t.Load(DC.GetDtoForTimeGraph(T0, T0.AddHours(4), os.ToString(), count)); return t; }
            // The newest begin time comes first: open (+3 h), hist (+1 h), dto (T0).
            Assert.Equal(new[] { open, hist, dto }, Ids(Graph(0), "DTOccasion_Id"));
            Assert.Equal(T0.AddHours(4), Graph(0).Rows[0]["EndTime"]); // ongoing: drawn to the end
            // A count of 1 keeps only the newest.
            Assert.Equal(new[] { open }, Ids(Graph(1), "DTOccasion_Id"));

            // A stale stamp (T0) deletes nothing; the current one, set by CodeDTO, deletes the
            // row.
            Assert.Equal(0, DC.DeleteDTO(dto, T0));
            Assert.Equal(1, DC.DeleteDTO(dto, T0.AddDays(1)));
            Assert.Null(Get(dto));
        }

        [Fact]
        public void Occasions_AreDividedAndMerged()
        {
            var pp = Place().Pp;
            int t1 = Type(), t2 = Type(), id2 = 0, id3 = 0;
            var dto = Dto(pp, T0, T0.AddMinutes(10), t1);
            // The local wall time is taken as UTC, with no offset applied.
            ZonedDateTime Z(DateTime d) => LocalDateTime.FromDateTime(d).InUtc();

            // Splitting at +4 min replaces dto with two new rows whose ids come back through ref.
            // The first keeps t1 and the note "a", and the second gets t2 and the improvement
            // text.
            Assert.True(DC.DivideDTO(dto, Z(T0.AddMinutes(4)), Z(T0.AddDays(1)), t1, t2, "a", "b", null, "i", ref id2, ref id3, "", 5));
            Assert.Null(Get(dto));
            var (a, b) = (Get(id2), Get(id3));
            Assert.Equal((T0, T0.AddMinutes(4), t1, "a"), (a.BeginTime, a.EndTime.Value, a.DTType_Id.Value, a.Notes));
            Assert.Equal((T0.AddMinutes(4), T0.AddMinutes(10), t2, "i"), (b.BeginTime, b.EndTime.Value, b.DTType_Id.Value, b.Improvements));
            // The break at +5 min lies past id2's end at +4 min, so dividing throws.
            Assert.ThrowsAny<Exception>(() => DC.DivideDTO(id2, Z(T0.AddMinutes(5)), Z(T0), 0, 0, "", "", "", "", ref id2, ref id3, "", 5));

            // Without a break time an ongoing occasion is divided at now; an uncoded part stays uncoded.
            var open = Dto(pp, T0.AddHours(1), null);
            int o2 = 0, o3 = 0;
            // With no break, the split falls at T0 + 2 h, the third argument. Type 0 leaves the
            // first part uncoded, and the order number goes to the open second part.
            DC.DivideDTO(open, null, Z(T0.AddHours(2)), 0, t2, "", "", "", "", ref o2, ref o3, "ORD-1", 5);
            Assert.Equal((T0.AddHours(2), (short)0), (Get(o2).EndTime.Value, Get(o2).Flag));
            Assert.Equal((T0.AddHours(2), null, "ORD-1"), (Get(o3).BeginTime, Get(o3).EndTime, Col<string>("Order_No", o3)));

            // Production time: the hour minus its 10 minutes of downtime (in seconds).
            Assert.Equal(3000, DC.GetProdTimeForMerge(pp, T0, T0.AddHours(1)));
            // The ids may come in any order. The merge keeps the earliest one (id2), spans T0 to
            // +10 min, and keeps t1 with the new note.
            Assert.Equal(id2, DC.MergeDtos($"{id3},{id2}", pp, true, 5, "m", "mi", T0.AddDays(2), true));
            var m = Get(id2);
            Assert.Equal((T0, T0.AddMinutes(10), t1, "m"), (m.BeginTime, m.EndTime.Value, m.DTType_Id.Value, m.Notes));
            Assert.Null(Get(id3));
            // Merging with the open o3 leaves the end open, and with these flags the result stays
            // uncoded.
            Assert.Equal(o2, DC.MergeDtos($"{o2},{o3}", pp, false, 5, null, null, T0.AddDays(2), false));
            Assert.Null(Get(o2).EndTime);
            Assert.Null(Get(o2).DTType_Id);
        }

        [Fact]
        public void ManualDowntime_StartsAndStops_AndDelayTimeIsRead()
        {
            var (_, os, pp) = Place();
            var type = Type(notes: "planned cleaning");
            int order = Db.Insert("INSERT INTO Orders (Order_No, OperatorStation_Id, Active) VALUES (@n, @o, 1)", "n", Db.Name("o"), "o", os);
            // false starts a pause at T0, and the type's notes are copied into the new occasion.
            DC.DtoPauseCeaseStartStop(pp, T0, false, type);
            Assert.True(DC.IsOngoingPlannedDTO(pp.ToString()));
            Assert.False(OrderController.IsOrderCanBeStopped(order)); // the pause counts for the order running there
            var dto = (int)DC.GetOngoingDTOccasionsForOS(os).Rows[0]["DTOccasion_Id"];
            Assert.Equal(("planned cleaning", type), (Get(dto).Notes, Get(dto).DTType_Id.Value));
            // true ends the ongoing pause at +30 min.
            DC.DtoPauseCeaseStartStop(pp, T0.AddMinutes(30), true, type);
            Assert.Equal(T0.AddMinutes(30), Get(dto).EndTime);
            Assert.False(DC.IsOngoingPlannedDTO(pp.ToString()));
            Assert.True(OrderController.IsOrderCanBeStopped(order));
            // A start with type 0 creates no occasion, so the place still has exactly one.
            DC.DtoPauseCeaseStartStop(pp, T0, false, 0);
            Assert.Equal(1, Db.Value<int>("SELECT COUNT(*) FROM DowntimeOccasion WHERE ProdPlace_Id = @p", "p", pp));

            // With no module configured, the delay is 0.
            Assert.Equal(0f, DC.GetDelayTime(pp));
            // Configuration keys carry a number prefix, and the module is linked to the place
            // through its place-id entry.
            var module = Db.Insert("INSERT INTO AXS_Module (ModuleType) VALUES ('1.DOWNTIME_MODULE')");
            Db.Exec("INSERT INTO AXS_Module_Configuration VALUES (@m, '1.PRODPLACE_ID', @p), (@m, '5.SHORT_STOP_THRESHOLD', '10'), " +
                "(@m, '21.ALARM_START_THRESHOLD', '30'), (@m, '3.PULSE_CHANNEL_ID', '2')", "m", module, "p", pp.ToString());
            Assert.Equal(10f, DC.GetDelayTime(pp)); // a pulse channel and no alarm channel: the short-stop threshold
            Db.Exec("INSERT INTO AXS_Module_Configuration VALUES (@m, '7.ALARM_1_CHANNEL_ID', '1')", "m", module);
            // Once an alarm channel exists, the alarm start threshold of 30 is used instead.
            Assert.Equal(30f, DC.GetDelayTime(pp));
        }

        static void SetSetting(SettingSubject subject, string value)
        {
            // The value is saved to the current preset, and the cached manager is then refreshed
            // so the next read sees it.
            var manager = SettingsManager.GetSettingsManager();
            SettingsController.SettingValue_Save(manager.CurrentPresetId, (int)subject, value);
            manager.RefreshSettings();
        }

        [Fact]
        public void Announcement_GoesToApiPro()
        {
            var manager = SettingsManager.GetSettingsManager();
            // The previous values are kept (null if unset) so the finally block can restore them.
            var (system, url) = (manager[MAINTENANCE_EXTSYSTEM]?.StringValue, manager[APIPRO_LISTENER_URL]?.StringValue);
            // A local HTTP server receives the announcements and is disposed when the method ends.
            using var server = new ApiProServer();
            try
            {
                SetSetting(MAINTENANCE_EXTSYSTEM, "ApiPro");
                SetSetting(APIPRO_LISTENER_URL, server.Url);
                // The station's external id "MX-9" becomes part of the work order, "WO-MX-9-"
                // followed by the occasion id.
                var (_, _, pp) = Place("MX-9");
                var user = Db.Insert("INSERT INTO Users (UserName) VALUES (@n)", "n", Db.Name("u"));
                var type = Type(Group());
                var dto = Dto(pp, T0, T0.AddMinutes(2), type);
                DC.ExternalSystemAnnouncement(dto, user, "en");
                Assert.True(DC.DtoIsExportedToApiPro(dto, out var workOrder));
                Assert.Equal($"WO-MX-9-{dto}", workOrder);
                var sent = server.LastOccasion;
                // Two minutes are sent as 120 seconds, and EquipmentDT 2 arrives as true.
                Assert.Equal((Name(type), 120, true), (sent.DowntimeTypeName, sent.DowntimeTimeInSeconds, sent.IsEquipmentDT));
                Assert.Equal(1, Col<int>("ExportStatus", dto));

                // Refused: an uncoded occasion has no type for a work order.
                var uncoded = Dto(pp, T0.AddHours(1), T0.AddHours(2));
                // The exception message is stored as the export result with a "Fail: " prefix, and
                // ExportStatus stays 0.
                var ex = Assert.Throws<ApiProConnectionException>(() => DC.ExternalSystemAnnouncement(uncoded, user, "en"));
                Assert.False(DC.DtoIsExportedToApiPro(uncoded, out var failure));
                Assert.Equal("Fail: " + ex.Message, failure);
                Assert.Equal(0, Col<int>("ExportStatus", uncoded));
                // Id 0 fails with a plain Exception, the exact type that Assert.Throws requires.
                Assert.Throws<Exception>(() => DC.ExternalSystemAnnouncement(0, user, "en"));
                SetSetting(APIPRO_LISTENER_URL, "http://127.0.0.1:1/"); // nobody listens
                // An unreachable listener raises the same connection exception type.
                Assert.Throws<ApiProConnectionException>(() => DC.ExternalSystemAnnouncement(dto, user, "en"));

                // Another system: nothing is sent, the flag is set.
                SetSetting(MAINTENANCE_EXTSYSTEM, "None");
                var quiet = Dto(pp, T0.AddHours(3), T0.AddHours(4), type);
                DC.ExternalSystemAnnouncement(quiet, user, "en");
                Assert.False(DC.DtoIsExportedToApiPro(quiet, out var none));
                // Nothing was exported, so no work order text comes back, yet ExportStatus is
                // still set to 1.
                Assert.Null(none);
                Assert.Equal(1, Col<int>("ExportStatus", quiet));
                // The server's last occasion is still the uncoded one: that refused request
                // reached it, and neither later call did.
                Assert.Equal(uncoded, server.LastOccasion.DowntimeOcassion_Id);
            }
            finally
            {
                // These are restored even if an assert failed, since the settings are shared with
                // other tests.
                SetSetting(MAINTENANCE_EXTSYSTEM, system);
                SetSetting(APIPRO_LISTENER_URL, url);
            }
        }

        /// <summary>The value <paramref name="name"/> that the maintenance stand-in's procedure received in the
        /// announcement whose value <paramref name="key"/> is <paramref name="value"/>.</summary>
        static string Received(string procedure, string key, int value, string name) => Db.Value<string>(
            "SELECT JSON_VALUE(Received, CONCAT('$.', @name)) FROM maintenance.Announcement WHERE ProcedureName = @p " +
            "AND JSON_VALUE(Received, CONCAT('$.', @key)) = @v", "name", name, "p", procedure, "key", key, "v", value.ToString());

        [Fact]
        public void Announcement_GoesToTheSqlBasedMaintenanceSystems()
        {
            var manager = SettingsManager.GetSettingsManager();
            // Setting 514 is read along with the system name so that both can be restored.
            var (system, connection) = (manager[MAINTENANCE_EXTSYSTEM]?.StringValue, manager[(SettingSubject)514]?.StringValue);
            try
            {
                // Setting 514 receives the test connection string with the database switched to
                // "maintenance", where the announcements are recorded.
                SetSetting((SettingSubject)514, Db.Client.ConnectionString.Replace("Database=dbo", "Database=maintenance"));
                // With this system name, ExternalSystemAnnouncement goes through the first of the
                // SQL-based systems.
                SetSetting(MAINTENANCE_EXTSYSTEM, "Rejus");
                var (_, _, pp) = Place();
                var user = Db.Insert("INSERT INTO Users (UserName) VALUES (@n)", "n", Db.Name("u"));
                var type = Type(Group());
                var dto = Dto(pp, T0, T0.AddMinutes(2), type);
                // The notes set here become the announcement's description.
                Db.Exec("UPDATE DowntimeOccasion SET Notes = 'belt torn' WHERE DTOccasion_Id = @o", "o", dto);
                DC.ExternalSystemAnnouncement(dto, user, "en");
                Assert.Equal(1, Col<int>("ExportStatus", dto));
                // The record is found by PlantID = place id; its Header holds the type name,
                // Description the notes and UserID the user id.
                Assert.Equal((Name(type), "belt torn", user.ToString()),
                    (Received("FailureReport", "PlantID", pp, "Header"), Received("FailureReport", "PlantID", pp, "Description"),
                    Received("FailureReport", "PlantID", pp, "UserID")));

                // The other two, built by the factory from the setting's names.
                MaintenanceSystem.MaintenanceSystemFactory.Get("SolvilioMM", user, "n", dto, type).send_ProblemAnnouncement();
                // This system's record is found by mashine_id = place id and carries the type name
                // as DowntimeType.
                Assert.Equal(Name(type), Received("put_Task", "mashine_id", pp, "DowntimeType"));
                MaintenanceSystem.MaintenanceSystemFactory.Get("Aretics", user, "n", dto, type).send_ProblemAnnouncement();
                // This one is found by Dto_Id and carries the type id as text.
                Assert.Equal(type.ToString(), Received("AreticsReport", "Dto_Id", dto, "DTType_Id"));
                // The factory returns null for the HTTP system, which the earlier announcement
                // test covers.
                Assert.Null(MaintenanceSystem.MaintenanceSystemFactory.Get("ApiPro", user, "n", dto, type));
            }
            finally
            {
                SetSetting(MAINTENANCE_EXTSYSTEM, system);
                SetSetting((SettingSubject)514, connection);
            }
        }
    }
}
