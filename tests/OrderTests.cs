/*
 * Integration tests run the order, article and custom-label controllers against the database
 * reached through the Db helper. They seed rows with plain SQL and check what the controllers read
 * back or write. Each test builds its own site, department and operator station with Station, then
 * adds orders, batches, counter pulses and production places through small insert helpers, so
 * counts and lists stay limited to that test's rows. Times are fixed offsets from T0, handed to
 * NodaTime-based methods through Zoned in UTC, matching the site's UTC time zone. Several tests
 * drive one order through a chain of steps where each step depends on the rows the earlier ones
 * left, so their statements cannot be reordered freely.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using NodaTime;
using PDT.BL.Common.Classes;
using Xunit;

namespace SYNORA.Tests
{
    public class OrderTests
    {
        /// <summary>
        /// All times are offsets from T0, so T0 minus 20 hours falls at noon on the previous
        /// calendar day, which the today-total test relies on.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2024, 3, 4, 8, 0, 0);

        /// <summary>A site, department and operator station of their own; returns the station and department ids.</summary>
        static (int Os, int Dep) Station(int multipleOrders = 0, bool manual = false)
        {
            // The site's TimeZoneId is UTC, matching Zoned; the station's Unit kg and ImpMachineId
            // IMP7 reappear in the counter and print-label assertions.
            int site = Db.Insert("INSERT INTO Sites (Name, TimeZoneId) VALUES (@n, 'UTC')", "@n", Db.Name("site"));
            int dep = Db.Insert("INSERT INTO Department (Name, Site_Id) VALUES (@n, @s)", "@n", Db.Name("dep"), "@s", site);
            // multipleOrders and manual fill the MultipleOrders and ManualOrderHandle columns;
            // OrderLookups passes 2 and expects the multiple flag back as true, OrderChecks passes
            // manual.
            int os = Db.Insert("INSERT INTO OperatorStation (Name, Department_Id, MultipleOrders, ManualOrderHandle, Unit, ImpMachineId) " +
                "VALUES (@n, @d, @m, @h, 'kg', 'IMP7')", "@n", Db.Name("os"), "@d", dep, "@m", multipleOrders, "@h", manual);
            return (os, dep);
        }

        /// <summary>
        /// Every order gets EstimatedAmount 100 and OPUnitTime 36, so 100 × 36 s = 3600 s of
        /// estimated work, the hour OrderChecks compares with a one-hour plan. A null number is
        /// replaced by a fresh Db.Name value.
        /// </summary>
        static int Order(int os, string no = null, bool active = false, bool completed = false, DateTime? start = null, DateTime? end = null,
            string product = null, int? priority = null, DateTime? plannedStart = null, DateTime? plannedEnd = null, string operation = null) =>
            Db.Insert("INSERT INTO Orders (Order_No, OperatorStation_Id, Active, Completed, StartTime, EndTime, ProductNo, Priority, " +
                "StartTime_planned, EndTime_planned, OperationNo, EstimatedAmount, OPUnitTime) VALUES (@no, @os, @a, @c, @s, @e, @p, @pr, @ps, @pe, @op, 100, 36)",
                "@no", no ?? Db.Name("ord"), "@os", os, "@a", active, "@c", completed, "@s", start, "@e", end, "@p", product,
                "@pr", priority, "@ps", plannedStart, "@pe", plannedEnd, "@op", operation);

        /// <summary>
        /// A batch without an end is an open run; PauseByOS and OrderEnd close open batches and
        /// RemoveLastBatch removes one.
        /// </summary>
        static int Batch(int order, DateTime start, DateTime? end = null) =>
            Db.Insert("INSERT INTO OrderBatch (Order_Id, StartTime, EndTime) VALUES (@o, @s, @e)", "@o", order, "@s", start, "@e", end);

        /// <summary>
        /// The table name goes into the SQL text because a table cannot be a bound parameter; the
        /// tests pass only PUTimeStart, PUTimeEnd or PUTimeEndManual, one pulse of amount at time
        /// per call.
        /// </summary>
        static void Pulse(string table, int order, DateTime time, double amount) =>
            Db.Exec($"INSERT INTO {table} (Order_Id, PUTime, Amount) VALUES (@o, @t, @a)", "@o", order, "@t", time, "@a", amount);

        /// <summary>
        /// Ties a production place to the station; GetPpId, GetActiveArticles by place and the
        /// downtime rows in later tests reach the station through it.
        /// </summary>
        static int Pp(int os) => Db.Insert("INSERT INTO ProdPlace (Name, OperatorStation_Id) VALUES (@n, @os)", "@n", Db.Name("pp"), "@os", os);

        /// <summary>
        /// The DateTime's wall-clock value is placed in UTC, which has no gaps or overlaps for
        /// leniency to resolve, so Zoned(T0) is exactly T0 in UTC.
        /// </summary>
        static ZonedDateTime Zoned(DateTime t) => LocalDateTime.FromDateTime(t).InZoneLeniently(DateTimeZone.Utc);

        /// <summary>
        /// Keeps row order, so assertions built on Ids check the controller's sort order as well as
        /// membership; tests that don't care about order sort both sides.
        /// </summary>
        static List<int> Ids(DataTable t, string column = "Order_Id") => t.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[column])).ToList();

        /// <summary>
        /// where is appended after the Order_Id condition as it stands, so it must begin with AND,
        /// as in the open-batch count.
        /// </summary>
        static int Count(string table, int order, string where = "") =>
            Db.Value<int>($"SELECT COUNT(*) FROM {table} WHERE Order_Id = @o {where}", "@o", order);

        [Fact]
        public void ArticlesAreListedWithFiltersDocumentsAndScrapDefaults()
        {
            var (os, dep) = Station();
            // A second department lets a3 belong to two departments and report DeptCount 2.
            var (_, dep2) = Station();
            string no = Db.Name("art");
            int a1 = Db.Insert("INSERT INTO Articles (Article_No, RiggTime) VALUES (@n, 120)", "@n", no);
            // a2 is inactive and has its own scrap factor and unit, so it shows only when
            // activeOnly is false.
            int a2 = Db.Insert("INSERT INTO Articles (Article_No, notActive, AmountPerScrapFactor, AmountPerScrapUnit) VALUES (@n, 1, 2.5, 'm')", "@n", no + "b");
            int a3 = Db.Insert("INSERT INTO Articles (Article_No) VALUES (@n)", "@n", no + "c");
            foreach (var (a, d) in new[] { (a1, dep), (a2, dep), (a3, dep), (a3, dep2) })
                Db.Exec("INSERT INTO Article_Department VALUES (@a, @d)", "@a", a, "@d", d);
            // The stored path keeps a {0} placeholder that GetAll fills with rootFolder, shown
            // under a Doc_ column named after the link type Drawing.
            int doc = Db.Insert("INSERT INTO Document (Name, Path) VALUES ('spec', @p)", "@p", @"{0}\spec.pdf");
            Db.Exec("INSERT INTO Article_Document VALUES (@a, @d, 'Drawing')", "@a", a1, "@d", doc);

            // Department filter with active articles only leaves a1 and a3; the second argument 60
            // divides RiggTime, so 120 becomes 2.0, and empty scrap fields come back as factor 1.0
            // and unit pcs.
            var rows = ArticleController.GetAll(dep.ToString(), 60, rootFolder: @"D:\Docs").Rows.Cast<DataRow>().ToList();
            Assert.Equal(new[] { a1, a3 }, rows.Select(r => (int)r["Article_Id"]));
            Assert.Equal(@"D:\Docs\spec.pdf", rows[0]["Doc_Drawing"]);
            Assert.Equal((2.0, 1.0, "pcs"), (rows[0]["RiggTime"], rows[0]["AmountPerScrapFactor"], rows[0]["AmountPerScrapUnit"]));
            // a3 is linked to dep and dep2, so its department count is 2, returned as a long.
            Assert.Equal(2L, rows[1]["DeptCount"]);

            // Filtering by station reaches its department, and activeOnly false lets a2 through
            // with its own 2.5 and m instead of the defaults.
            var all = ArticleController.GetAll(operatorStationId: os, activeOnly: false);
            var inactive = all.Rows.Cast<DataRow>().Single(r => (int)r["Article_Id"] == a2);
            Assert.Equal((2.5, "m"), (inactive["AmountPerScrapFactor"], inactive["AmountPerScrapUnit"]));
            Assert.Equal(3, all.Rows.Count);

            Order(os, active: true, product: no);
            Db.Exec("UPDATE Orders SET Article_Id = @a WHERE ProductNo = @n", "@a", a1, "@n", no);
            // Only a1 is attached to an active order at os once Article_Id is set, so
            // fromActiveOrdersOnly keeps a1 alone.
            Assert.Equal(new[] { a1 }, Ids(ArticleController.GetAll(operatorStationId: os, fromActiveOrdersOnly: true), "Article_Id"));

            Assert.Equal("spec", ArticleController.GetDocumentById(doc)["Name"]);

            var (_, dep3) = Station();
            // a1 and a2 were linked only to dep and move to dep3; a3, shared with dep2, keeps both
            // its links.
            Assert.True(ArticleController.ReconnectUniqueToNewDepartment(dep, dep3));
            Assert.Equal(new[] { a1, a2 }, Ids(ArticleController.GetAll(dep3.ToString(), activeOnly: false), "Article_Id"));
            Assert.Equal(new[] { dep, dep2 }, Ids(Db.Table("SELECT Department_Id FROM Article_Department WHERE Article_Id = @a ORDER BY 1", "@a", a3), "Department_Id"));

            // After the move dep holds only a3, yet the department route still finds a1's number,
            // so all three routes find the article of the active order at os.
            int pp = Pp(os);
            foreach (var found in new[] { ArticleController.GetActiveArticles(new List<int> { os }), ArticleController.GetActiveArticles(null, new List<int> { pp }),
                         ArticleController.GetActiveArticles(depIds: new List<int> { dep }) })
                Assert.Equal(no, Assert.Single(found)["Article_No"]);
        }

        [Fact]
        public void OrderIsCreatedChangedNumberedAndDeleted()
        {
            var (os, _) = Station();
            string art = Db.Name("art");
            int article = Db.Insert("INSERT INTO Articles (Article_No) VALUES (@n)", "@n", art);
            // OrderId starts at 0, so the call inserts; order goes by ref and comes back with the
            // new id, and Article_Id is resolved from ProductNumber.
            var order = new OrderParameters { OperatorStationId = os, OrderNumber = Db.Name("ord"), ProductNumber = art, EstimatedAmount = 50, GoalCycleTime = 12, UserId = 3 };
            string error = null;
            Assert.True(OrderController.ChangeOrderCommonFields(ref order, ref error));
            var row = OrderController.GetOrderById(order.OrderId);
            Assert.Equal((article, 50.0), (row["Article_Id"], row["EstimatedAmount"]));

            int id = order.OrderId;
            order.EstimatedAmount = 80;
            order.ProductDescription = "changed";
            // With the OrderId now set the same call updates the row in place, keeping the id.
            Assert.True(OrderController.ChangeOrderCommonFields(ref order, ref error));
            Assert.Equal(id, order.OrderId);
            row = OrderController.GetOrderById(id);
            Assert.Equal((80.0, "changed"), (row["EstimatedAmount"], row["ProductDes"]));

            var noStation = new OrderParameters { OrderNumber = Db.Name("ord") };
            var noNumber = new OrderParameters { OperatorStationId = os, OrderNumber = " " };
            // An order without a station or with a blank number is refused.
            Assert.False(OrderController.ChangeOrderCommonFields(ref noStation, ref error));
            Assert.False(OrderController.ChangeOrderCommonFields(ref noNumber, ref error));

            Order(os, art + "-1");
            // With art-1 present the next number is art-2, whether the product is given by article
            // id or by number with id 0.
            Assert.Equal(art + "-2", OrderController.GetNewOrderNo(article));
            Assert.Equal(art + "-2", OrderController.GetNewOrderNo(0, art));

            // An open batch does not block deletion; afterwards the order reads as null and a
            // second delete reports false.
            Batch(id, T0);
            Assert.True(OrderController.OrderDelete(id));
            Assert.Null(OrderController.GetOrderById(id));
            Assert.False(OrderController.OrderDelete(id));
        }

        [Fact]
        public void OrderLookups()
        {
            // MultipleOrders 2 makes GetActiveOrderWithArticle report multiple as true.
            var (os, _) = Station(multipleOrders: 2);
            int pp = Pp(os);
            string no = Db.Name("ord");
            int running = Order(os, no, active: true, start: T0, product: "P1", operation: "20");
            int other = Order(os);
            Assert.Equal(no, OrderController.GetOrderNo(running));
            Assert.Equal(os, OrderController.GetOSIdByOrderId(running));
            // An unknown order id yields 0 rather than an exception.
            Assert.Equal(0, OrderController.GetOSIdByOrderId(-1));
            // Numbers come back in the order of the ids passed in.
            Assert.Equal(new List<string> { no, OrderController.GetOrderNo(other) }, OrderController.GetOrderNums(new[] { running, other }));

            string orderNo = null, productNo = null; int orderId = 0; bool multiple = false;
            // Return code 0 with the refs filled from the station's single active order; an idle
            // station gives -2 below.
            Assert.Equal(0, OrderController.GetActiveOrderWithArticle(os, ref orderNo, ref orderId, ref productNo, ref multiple));
            Assert.Equal((no, running, "P1", true), (orderNo, orderId, productNo, multiple));
            Assert.Equal(1, OrderController.GetActiveOrdersCount(os));
            orderNo = null; orderId = 0;
            // Asked with the unstarted order, the method still reports the station's one active
            // order, running.
            Assert.Equal(0, OrderController.GetSingleActiveOrderByOrderId(other, ref orderNo, ref orderId));
            Assert.Equal(running, orderId);
            var active = OrderController.GetActiveOrderForOs(os);
            // Article_No carries ProductNo P1 although no article row exists, and Operation is the
            // order's OperationNo.
            Assert.Equal(("20", "P1"), (active["Operation"], active["Article_No"]));
            // The production place is found through the order's station; order id 0 gives null.
            Assert.Equal(pp, OrderController.GetPpId(running));
            Assert.Null(OrderController.GetPpId(0));

            var (idle, _) = Station();
            Assert.Equal(-2, OrderController.GetActiveOrderWithArticle(idle, ref orderNo, ref orderId, ref productNo, ref multiple));
            // No active order gives an empty result, not null.
            Assert.Equal(0, OrderController.GetActiveOrderForOs(idle).Count);

            // Label data joins the station's ImpMachineId, the order's number, operation and
            // EstimatedAmount 100, and the site name.
            var label = OrderController.GetPrintLabelData(running);
            Assert.Equal(("IMP7", no, "20", 100.0), (label.ImpMachineId, label.OrderNo, label.OrderOperation, label.EstimatedAmount));
            Assert.StartsWith("site-", label.SiteName);
            Assert.Null(OrderController.GetPrintLabelData(-1));
            int doc = Db.Insert("INSERT INTO Order_Document (Order_Id, Name, Path) VALUES (@o, 'plan', 'x.pdf')", "@o", running);
            Assert.Equal("x.pdf", OrderController.GetDocumentById(doc)["Path"]);
            Assert.Null(OrderController.GetDocumentById(-1));
            int doc2 = Db.Insert("INSERT INTO Order_Document (Order_Id, Name, Path) VALUES (@o, 'plan 2', 'y.pdf')", "@o", running);
            // Ids come in insert order, each followed by a comma, so the text ends with one; an
            // order without documents gives an empty string.
            Assert.Equal($"{doc},{doc2},", OrderController.GetOrdersDocumentIds(running));
            Assert.Equal("", OrderController.GetOrdersDocumentIds(other));

            Pulse("PUTimeStart", running, T0, 4);
            Pulse("PUTimeEnd", running, T0, 3);
            Pulse("PUTimeEnd", running, T0.AddHours(2), 5);
            Pulse("PUTimeEndManual", running, T0, 1.5);
            var counters = OrderController.GetOrderStartEndCountersInfo(running);
            // Start counter 4; end counter 3 + 5 = 8 over all times, without the manual pulse;
            // Unit is the station's kg.
            Assert.Equal((4.0, 8.0, false, "kg"), (counters.StartAmount, counters.EndAmount, counters.StartCounterActive, counters.Unit));
            Assert.Equal(0.0, OrderController.GetOrderStartEndCountersInfo(other).EndAmount);
            // Up to T0+1h the end pulse 3 and the manual pulse 1.5 count, 4.5 in all; the pulse 5
            // at T0+2h and the start counter are left out.
            Assert.Equal(4.5, OrderController.GetOrderAmounts(running, T0.AddHours(1)));
        }

        [Fact]
        public void OrderStateChanges()
        {
            Db.Culture();
            var (os, _) = Station();
            int a = Order(os, active: true, start: T0), b = Order(os, active: true, start: T0);
            int batchA = Batch(a, T0), batchB = Batch(b, T0);
            // Pausing by station acts on both active orders: neither stays active, a is marked
            // Paused, and b's open batch is closed at T0+1h.
            OrderController.PauseByOS(os, T0.AddHours(1));
            Assert.Equal(0, OrderController.GetActiveOrdersCount(os));
            Assert.True((bool)OrderController.GetOrderById(a)["Paused"]);
            Assert.Equal(T0.AddHours(1), Db.Value<DateTime>("SELECT EndTime FROM OrderBatch WHERE OrderBatch_Id = @b", "@b", batchB));

            Batch(a, T0.AddHours(2));
            // The new open batch at T0+2h is the one removed, leaving batchA.
            OrderController.RemoveLastBatch(a);
            Assert.Equal(new[] { batchA }, Ids(Db.Table("SELECT OrderBatch_Id FROM OrderBatch WHERE Order_Id = @o", "@o", a), "OrderBatch_Id"));
            OrderController.RemoveLastBatch(a);   // a stopped batch stays
            Assert.Equal(1, Count("OrderBatch", a));

            Batch(a, T0.AddHours(2));
            // Completion clears Active, stamps EndTime T0+3h and user 7, and closes the open batch
            // from T0+2h at that time.
            OrderController.OrderEnd(a, 7, T0.AddHours(3));
            var row = OrderController.GetOrderById(a);
            Assert.Equal((true, false, T0.AddHours(3), 7), ((bool)row["Completed"], (bool)row["Active"], (DateTime)row["EndTime"], (int)row["UserId"]));
            Assert.Equal(0, Count("OrderBatch", a, "AND EndTime IS NULL"));
            Pulse("PUTimeEnd", a, T0.AddHours(4), 1);   // a late pulse moves to the end of the last batch
            // The pulse at T0+4h is pulled back to T0+3h, the end OrderEnd gave the last batch.
            OrderController.UpdatePUTime(a);
            Assert.Equal(T0.AddHours(3), Db.Value<DateTime>("SELECT MAX(PUTime) FROM PUTimeEnd WHERE Order_Id = @o", "@o", a));
            // Reverting undoes completion but leaves the order paused rather than active, with no
            // end time.
            OrderController.RevertOrder(a, T0.AddHours(4));
            row = OrderController.GetOrderById(a);
            Assert.Equal((false, true), ((bool)row["Completed"], (bool)row["Paused"]));
            Assert.True(row.IsNull("EndTime"));

            Pulse("PUTimeEnd", b, T0.AddHours(-20), 10);   // the day before
            Pulse("PUTimeEnd", b, T0, 30);
            // b has 10 from the day before and 30 today; setting today's total to 100 replaces the
            // 30, so the whole order reads 10 + 100 = 110. A null last argument targets the end
            // counter.
            Assert.True(OrderController.ChangeTodayTotalAmount(b, 100, Zoned(T0.AddHours(1)), null));
            Assert.Equal(110.0, OrderController.GetOrderAmounts(b, T0.AddDays(1)));
            Assert.False(OrderController.ChangeTodayTotalAmount(b, 100, Zoned(T0.AddHours(2)), false));   // nothing to change
            // false also means the end counter, already 100 today, hence false above; true
            // switches to the start counter, whose total becomes 5.
            Assert.True(OrderController.ChangeTodayTotalAmount(b, 5, Zoned(T0.AddHours(2)), true));
            Assert.Equal(5.0, OrderController.GetOrderStartEndCountersInfo(b).StartAmount);

            // ChangeAmountData makes the produced amount at T0+5h 150; FixStartEndCountersMismatch
            // then brings the start counter to the same 150.
            OrderController.ChangeAmountData(b, 150, T0.AddHours(5));
            Assert.Equal(150.0, OrderController.GetOrderAmounts(b, T0.AddHours(5)));
            OrderController.FixStartEndCountersMismatch(b);
            Assert.Equal(150.0, OrderController.GetOrderStartEndCountersInfo(b).StartAmount);

            int material = Db.Insert("INSERT INTO Material (MaterialNo) VALUES (@n)", "@n", Db.Name("mat"));
            Db.Exec("INSERT INTO Orders_Material (Order_Id, SequenceNumber, Material_Id) VALUES (@o, 1, @m), (@o, 2, @m)", "@o", b, "@m", material);
            // Persons used 3 is stored on the order, and only sequence 2 gets a used amount, so
            // sequence 1 stays DBNull; each line also shows the order's produced 150 and scrapped
            // 0.
            Assert.True(OrderController.SaveOrdersMaterial(b, 3, new List<Tuple<int, double>> { Tuple.Create(2, 7.5) }));
            Assert.Equal(3.0, OrderController.GetOrderById(b)["NumberOfPersonsUsed"]);
            var materials = OrderController.GetOrdersMaterial(b).Rows.Cast<DataRow>().ToList();
            Assert.Equal(new object[] { DBNull.Value, 7.5 }, materials.Select(r => r["UsedAmount"]));
            Assert.Equal((2, 150.0, 0.0), ((int)materials[1]["SequenceNumber"], materials[1]["ProducedAmount"], materials[1]["ScrappedAmount"]));

            // b ran T0-T0+1h, and runs again from T0+2h; a completed order planned for two hours never ran.
            Batch(b, T0.AddHours(2));
            // At T0+3h: closed batch T0 to T0+1h plus the open one from T0+2h, 3600 + 3600 = 7200
            // s real; b has no planned times, so planned is DBNull.
            var time = OrderController.GetOrdersPlannedRealTime(b, Zoned(T0.AddHours(3))).Rows[0];
            Assert.Equal((DBNull.Value, 7200), (time["PlannedProductionTime"], time["RealProductionTime"]));
            // Planned T0 to T0+2h is 7200 s; with no batches the real time is 0.
            time = OrderController.GetOrdersPlannedRealTime(Order(os, completed: true, plannedStart: T0, plannedEnd: T0.AddHours(2)), Zoned(T0)).Rows[0];
            Assert.Equal((7200, 0), (time["PlannedProductionTime"], time["RealProductionTime"]));

            // Notes are appended to; a NULL note counts as empty.
            Db.Exec("UPDATE Orders SET Notes = 'first' WHERE Order_Id = @o", "@o", a);
            // The text is appended as given, so the caller supplies the separator.
            Assert.True(OrderController.SaveOrdersProdTimeNotes(a, ", second"));
            Assert.True(OrderController.SaveOrdersProdTimeNotes(b, "never"));
            Assert.Equal(("first, second", "never"), (Db.Value<string>("SELECT Notes FROM Orders WHERE Order_Id = @o", "@o", a),
                Db.Value<string>("SELECT Notes FROM Orders WHERE Order_Id = @o", "@o", b)));
        }

        [Fact]
        public void OrderIdsAreFoundByBarcode_ActiveFirstThenNotStartedThenCompleted_NewestStartFirst()
        {
            var (os, _) = Station();
            // The non-numeric entry x in the station list does not stop the lookup.
            string report = Db.Name("rep"), stations = $"x,{os}";
            int done = Order(os, completed: true, start: T0.AddHours(-1)), planned = Order(os);
            int older = Order(os, active: true, start: T0), newer = Order(os, active: true, start: T0.AddHours(1));
            // Every order at the station gets the same report number and notes, so only the
            // ranking decides the result.
            Db.Exec("UPDATE Orders SET ReportNo = @r, Notes = @r WHERE OperatorStation_Id = @os", "@r", report, "@os", os);
            // While active orders match only they are returned, newest start first: newer at T0+1h
            // before older at T0.
            Assert.Equal($"{newer},{older}", OrderController.GetOrderIdFromReportNo(report, "cBarcode", stations));
            // cNotes matches the Notes column instead of ReportNo.
            Assert.Equal($"{newer},{older}", OrderController.GetOrderIdFromReportNo(report, "cNotes", stations));
            // Lower-case q and w in the input still act as the markers.
            Assert.Equal($"{newer},{older}", OrderController.GetOrderIdFromReportNo($" q2w{report}q9 ", "CS1", stations));   // the first Q after the W

            Db.Exec("UPDATE Orders SET Active = 0, Completed = 1 WHERE Order_Id IN (@a, @b)", "@a", older, "@b", newer);
            // With no active order left, the unstarted order outranks the completed ones.
            Assert.Equal($"{planned}", OrderController.GetOrderIdFromReportNo(report, "cBarcode", stations));
            Db.Exec("UPDATE Orders SET ReportNo = NULL WHERE Order_Id = @o", "@o", planned);
            // Once it no longer matches, completed orders come back newest start first: T0+1h, T0,
            // T0-1h.
            Assert.Equal($"{newer},{older},{done}", OrderController.GetOrderIdFromReportNo(report, "cBarcode", stations));
            // A station with no matching order gives null rather than an empty string.
            Assert.Null(OrderController.GetOrderIdFromReportNo(report, "cBarcode", $"{Station().Os}"));
        }

        [Fact]
        public void OrderLists()
        {
            var (os, _) = Station();
            int p1 = Order(os, product: "X-1", priority: 2, plannedStart: T0);
            int p2 = Order(os, product: "X-2", priority: 1, plannedStart: T0.AddHours(5), plannedEnd: T0.AddHours(6));
            int plain = Order(os, plannedStart: T0.AddHours(1), plannedEnd: T0.AddHours(2));
            // true selects orders with a priority, lowest value first, so p2 with 1 precedes p1
            // with 2; the indices are zero-based row positions and an empty filter means none.
            Assert.Equal(new[] { p2, p1 }, Ids(OrderController.GetForPrioDlg(os, true, 0, 5, "")));
            // Position 1 is the second row, p1.
            Assert.Equal(new[] { p1 }, Ids(OrderController.GetForPrioDlg(os, true, 1, 0, null)));   // toIndex extended to fromIndex
            Assert.Equal(new[] { p1 }, Ids(OrderController.GetForPrioDlg(os, true, 0, 5, "X-1")));
            // false gives the orders without a priority, here only plain.
            Assert.Equal(new[] { plain }, Ids(OrderController.GetForPrioDlg(os, false, 0, 5, null)));

            int done = Order(os, "done-" + os, completed: true, start: T0, end: T0.AddHours(2), product: "X-3");
            int running = Order(os, active: true, start: T0.AddHours(3), product: "X-1");
            Batch(running, T0.AddHours(3));
            // All five orders at the station: p1, p2, plain, done and running.
            Assert.Equal(5, OrderController.GetFilteredOrdersForView(osId: os).Tables[0].Rows.Count);
            // status 1 with the station given as loggedInOS keeps only the active order.
            Assert.Equal(new[] { running }, Ids(OrderController.GetFilteredOrdersForView(status: 1, loggedInOS: os.ToString()).Tables[0]));
            Assert.Equal(new[] { done }, Ids(OrderController.GetFilteredOrdersForView(osId: os, orderNo: "done-" + os).Tables[0]));
            // From T0+1h with product X, running (from T0+3h) and done (T0 to T0+2h) remain,
            // newest start first; p1 and p2 never started.
            Assert.Equal(new[] { running, done }, Ids(OrderController.GetFilteredOrdersForView(osId: os, productNo: "X", startTime: T0.AddHours(1)).Tables[0]));
            Assert.Equal(new[] { running }, Ids(OrderController.GetFilteredOrdersForView(2, osId: os, startTime: T0.AddHours(1)).Tables[0]));
            // p2's planned start T0+5h is the only one after T0+4h, and topN caps the rows at one.
            Assert.Equal(new[] { p2 }, Ids(OrderController.GetFilteredOrdersForView(osId: os, plannedStartTime: T0.AddHours(4), topN: 1).Tables[0]));
            // Rows for an id list have no asserted order, so both sides are sorted.
            Assert.Equal(new[] { p1, plain }, Ids(OrderController.GetFilteredOrdersForView(osId: os, orderIds: new List<int> { p1, plain }).Tables[0]).OrderBy(i => i));

            // The window T0+1h to T0+4h catches done, ending T0+2h, and running, from T0+3h,
            // oldest start first; the last argument becomes the open batch's end in the second
            // table.
            var tg = OrderController.GetOrdersForTG(T0.AddHours(1), T0.AddHours(4), os.ToString(), T0.AddHours(5));
            Assert.Equal(new[] { done, running }, Ids(tg.Tables[0]));
            Assert.Equal(T0.AddHours(5), tg.Tables[1].Rows[0]["EndTime"]);
            // Only active orders are listed and the unknown -1 does no harm; an empty list gives
            // null.
            Assert.Equal(new[] { running }, Ids(OrderController.GetOrdersByOSes(os + ",-1")));
            Assert.Null(OrderController.GetOrdersByOSes(""));

            // done overlaps T0+1h to T0+9h when checking plain, but checking done itself excludes
            // it.
            Assert.Equal(new[] { done }, Ids(OrderController.GetCompletedOverlaps(T0.AddHours(1), T0.AddHours(9), plain, os)));
            Assert.Empty(Ids(OrderController.GetCompletedOverlaps(T0.AddHours(1), T0.AddHours(9), done, os)));
            // From T0+3h, running and p2, planned T0+5h to T0+6h, overlap plain, in that order.
            Assert.Equal(new[] { running, p2 }, Ids(OrderController.GetActiveAndPlannedOverlaps(T0.AddHours(3), plain, os)));

            Pulse("PUTimeEnd", running, T0.AddHours(3), 12);
            // Spaces after commas are accepted; rows follow the list order and Produced sums the
            // PUTimeEnd pulses, 12 here; a blank list gives null.
            var amounts = OrderController.GetMultipleOrdersChangeAmountData($"{running}, {done}");
            Assert.Equal(new[] { running, done }, Ids(amounts));
            Assert.Equal(12.0, amounts.Rows[0]["Produced"]);
            Assert.Null(OrderController.GetMultipleOrdersChangeAmountData(" "));
        }

        [Fact]
        public void OrderChecks()
        {
            // ManualOrderHandle is on for this station, yet only the unstarted order reports it
            // below.
            var (os, _) = Station(manual: true);
            int pp = Pp(os);
            string product = Db.Name("Q");
            int running = Order(os, "N-" + os, active: true, start: T0, product: product, operation: "10");
            // Both orders share number and product; operation 9 precedes 10, so planned is the
            // first operation.
            int planned = Order(os, "N-" + os, product: product, operation: "9", plannedStart: T0, plannedEnd: T0.AddHours(1));
            Assert.False(OrderController.CheckStartedOrder(running, os));
            Assert.True(OrderController.CheckStartedOrder(planned, os));
            Assert.True(OrderController.IsManualOrderHandle(planned));
            Assert.False(OrderController.IsManualOrderHandle(running));
            // Existence is checked by the order id passed as text.
            Assert.True(OrderController.CheckIfOrderExists(running.ToString()));
            Assert.False(OrderController.CheckIfOrderExists("-1"));

            Assert.True(OrderController.IsOrderCanBeStopped(running));
            Assert.False(OrderController.IsHavePauseChangeOverOnOs(running));
            // An IsMDT downtime tied to running blocks stopping it, and the pause check from
            // planned sees it too, so it is found through the order's station.
            Db.Exec("INSERT INTO DowntimeOccasion (ProdPlace_Id, BeginTime, Updated, Order_Id, IsMDT) VALUES (@p, @t, @t, @o, 1)", "@p", pp, "@t", T0, "@o", running);
            Assert.False(OrderController.IsOrderCanBeStopped(running));
            Assert.True(OrderController.IsHavePauseChangeOverOnOs(planned));

            Batch(running, T0);
            Assert.False(OrderController.BatchlessOrdersExist(running.ToString()));
            // running now has a batch and planned has none; any batchless id in the list makes the
            // result true.
            Assert.True(OrderController.BatchlessOrdersExist($"{running},{planned}"));

            Assert.True(OrderController.IsOrderFirstOperation(planned));
            Assert.False(OrderController.IsOrderFirstOperation(running));
            Assert.False(OrderController.IsPreviousOrderFinished(planned));   // the running one is not finished
            Assert.True(OrderController.IsPreviousOrderFinished(running));    // none before it

            int val = -1;
            Assert.False(OrderController.OrderCheckPlanedEstimatedDiff(planned, ref val));   // 1 h planned, 100 x 36 s estimated
            Assert.Equal(0, val);
            Db.Exec("UPDATE Orders SET EstimatedAmount = 50 WHERE Order_Id = @o", "@o", planned);
            // 50 × 36 s = 1800 s, half the one-hour plan, so a difference is reported and val
            // becomes 1.
            Assert.True(OrderController.OrderCheckPlanedEstimatedDiff(planned, ref val));
            Assert.Equal(1, val);
        }

        [Fact]
        public void OrderNumberAndUncodedStopsAreCountedOnConnectionsOfTheirOwn()
        {
            var (os, _) = Station();
            string no = Db.Name("N");
            int order = Order(os, no);
            Order(os, no);
            // The count of orders with that number comes back as text; no match gives an empty
            // string rather than 0.
            Assert.Equal("2", OrderController.CheckOrderNo(no));
            Assert.Equal("", OrderController.CheckOrderNo(Db.Name("none")));

            // Null connection and transaction make the method open its own; with no downtime at
            // the station nothing is found.
            Assert.False(OrderController.UncodedDtoExists(order, null, null));
            Db.Exec("INSERT INTO DowntimeOccasion (ProdPlace_Id, BeginTime, Updated) VALUES (@p, @t, @t)", "@p", Pp(os), "@t", T0);
            // A downtime on the station's place with no order id counts as uncoded for this order.
            Assert.True(OrderController.UncodedDtoExists(order, null, null));
        }

        /// <summary>
        /// Insert parameters with fixed product, estimate and cycle time, planned from T0; each
        /// call draws a new number from Db.Name.
        /// </summary>
        static OrderParameters Params(int os) => new OrderParameters
        {
            OrderNumber = Db.Name("RC"), OperatorStationId = os, ProductNumber = "P-1", EstimatedAmount = 100, GoalCycleTime = 36,
            DistributionFactor = 1, StartTimePlanned = Zoned(T0)
        };

        /// <summary>
        /// con and tran start null and go in by ref, so StartStopOrder opens a connection of its
        /// own; uncodedBlocks sets the switch that refuses completion while an uncoded stop exists.
        /// </summary>
        static bool Change(int order, ChangeOrderStateCommand command, DateTime now, out string message, bool uncodedBlocks = false)
        {
            SqlConnection con = null;
            SqlTransaction tran = null;
            return OrderController.StartStopOrder(order, command, ref con, ref tran, out message, Zoned(now),
                gblnDisableOrderCompleteIfUncodedDtoExists: uncodedBlocks);
        }

        /// <summary>The order's Active, Paused and Completed flags, and its start and end.</summary>
        static object[] State(int order) =>
            new[] { "Active", "Paused", "Completed", "StartTime", "EndTime" }.Select(c => OrderController.GetOrderById(order)[c]).ToArray();

        /// <summary>
        /// Start and end of each of the order's batches, in the order OrderBatchGet returns them.
        /// </summary>
        static (object, object)[] Batches(int order) =>
            OrderBatchController.OrderBatchGet(order).Rows.Cast<DataRow>().Select(r => (r["StartTime"], r["EndTime"])).ToArray();

        [Fact]
        public void OrdersAreInsertedChangedStartedPausedAndCompletedOnConnectionsOfTheirOwn()
        {
            var (os, _) = Station();
            int error = 0;
            var ids = new List<int>();
            // No transaction, a transaction begun and committed within the call, and one left open
            // on con and tran for a later call.
            foreach (var handling in new[] { SqlTransactionHandling.NoTransaction, SqlTransactionHandling.StartNow, SqlTransactionHandling.StartForLaterUse })
            {
                var p = Params(os);
                SqlConnection con = null;
                SqlTransaction tran = null;
                Assert.True(OrderController.RunCommand(OrderCommand.Insert, ref p, ref con, ref tran, ref error, Zoned(T0), handling));
                ids.Add(p.OrderId);
                if (handling != SqlTransactionHandling.StartForLaterUse) continue;
                // The open transaction hides the row; the next call on the same con and tran
                // inserts a second order and commits both, and another Commit after that returns
                // false.
                Assert.Null(OrderController.GetOrderById(p.OrderId));   // not committed yet
                var second = Params(os);
                Assert.True(OrderController.RunCommand(OrderCommand.Insert, ref second, ref con, ref tran, ref error, Zoned(T0), SqlTransactionHandling.Commit));
                ids.Add(second.OrderId);
                Assert.False(OrderController.RunCommand(OrderCommand.Insert, ref second, ref con, ref tran, ref error, Zoned(T0), SqlTransactionHandling.Commit));
            }
            // Four orders were inserted: one per mode plus the second committed one.
            Assert.Equal(ids.OrderBy(i => i), Ids(OrderController.GetFilteredOrdersForView(osId: os).Tables[0]).OrderBy(i => i));
            int order = ids[0];

            // Started, paused, started again and completed: a batch for each run.
            Assert.True(Change(order, ChangeOrderStateCommand.Start, T0, out _));
            // Start sets Active and StartTime T0 and opens the first batch.
            Assert.Equal(new object[] { true, false, false, T0, DBNull.Value }, State(order));
            Assert.True(Change(order, ChangeOrderStateCommand.Pause, T0.AddHours(1), out _));
            // A second pause is refused with a message key and changes nothing.
            Assert.False(Change(order, ChangeOrderStateCommand.Pause, T0.AddHours(1), out var message));
            Assert.Equal("cOrderPausedAlready", message);
            Assert.Equal(new object[] { false, true, false, T0, DBNull.Value }, State(order));
            Assert.True(Change(order, ChangeOrderStateCommand.Start, T0.AddHours(2), out _));
            Assert.True(Change(order, ChangeOrderStateCommand.Complete, T0.AddHours(3), out _));
            Assert.Equal(new object[] { false, false, true, T0, T0.AddHours(3) }, State(order));
            // Two runs give two batches, one closed by the pause and one by completion.
            Assert.Equal(new[] { ((object)T0, (object)T0.AddHours(1)), (T0.AddHours(2), T0.AddHours(3)) }, Batches(order));
            Assert.False(Change(order, ChangeOrderStateCommand.Complete, T0.AddHours(4), out message));
            Assert.Equal("cOrderCompletedAlready", message);

            // Changed with its batch times: the first batch moves with the order's start.
            var changed = Params(os);
            changed.OrderId = order;
            changed.Notes = "changed";
            changed.StartTime = Zoned(T0.AddMinutes(-30));
            changed.EndTime = Zoned(T0.AddHours(3));
            SqlConnection c = null;
            SqlTransaction t = null;
            // The update applies Notes and moves the first batch's start to the new StartTime, T0
            // minus 30 minutes; error stays 0.
            Assert.True(OrderController.RunCommand(OrderCommand.Update, ref changed, ref c, ref t, ref error, Zoned(T0.AddHours(5)), SqlTransactionHandling.StartNow));
            Assert.Equal((0, "changed"), (error, OrderController.GetOrderById(order)["Notes"]));
            Assert.Equal(T0.AddMinutes(-30), Batches(order)[0].Item1);
            // RunCommand does not accept Delete and throws ArgumentException.
            Assert.Throws<ArgumentException>(() => OrderController.RunCommand(OrderCommand.Delete, ref changed, ref c, ref t, ref error, Zoned(T0)));
        }

        [Fact]
        public void OrderStateChangesAreRefusedForUncodedStopsAndDeletedOrders()
        {
            var (os, _) = Station();
            int order = Order(os);
            Assert.True(Change(order, ChangeOrderStateCommand.Start, T0, out _));
            Db.Exec("INSERT INTO DowntimeOccasion (ProdPlace_Id, BeginTime, Updated) VALUES (@p, @t, @t)", "@p", Pp(os), "@t", T0);
            // With the switch on, the uncoded stop refuses completion and the order stays active;
            // without it the same completion goes through.
            Assert.False(Change(order, ChangeOrderStateCommand.Complete, T0.AddHours(1), out var message, uncodedBlocks: true));
            Assert.Equal("cCantStopOrderMDTExists", message);
            Assert.True((bool)OrderController.GetOrderById(order)["Active"]);
            Assert.True(Change(order, ChangeOrderStateCommand.Complete, T0.AddHours(1), out _));

            int gone = Order(os);
            Assert.True(OrderController.OrderDelete(gone));
            // Starting a deleted order fails with a message meant for the user.
            Assert.False(Change(gone, ChangeOrderStateCommand.Start, T0, out message));
            Assert.Equal("Record was deleted by another user.", message);
        }

        [Fact]
        public void CustomerLabelsAndManHours()
        {
            var (os, _) = Station();
            string no = Db.Name("ord");
            int order = Order(os, no, product: "L1");
            Assert.Equal(no, CustomController.GetOrderForLabelQuaroro(order).Rows[0]["Order_No"]);

            CustomController.SetOrderPrintLabel(order, 4, 250);
            // The second call replaces the first, leaving one row with 6 labels and 300 per
            // pallet.
            CustomController.SetOrderPrintLabel(order, 6, 300);
            var cyvinia = CustomController.GetOrderForLabelCyvinia(order).Rows.Cast<DataRow>().Single();
            Assert.Equal((no, 6, 300), (cyvinia["Order_No"], cyvinia["NumberOfLabels"], cyvinia["AmountPerPallet"]));

            CustomController.AddPrintLabelGalnenex(order, 1, 10, 2, 20);
            CustomController.AddPrintLabelGalnenex(order, 11, 12, null, 30);
            CustomController.AddPrintLabelGalnenex(order, null, null, null, null);
            // ORDER BY 1 DESC puts range rows first, 11 before 1, and NULL FromNum rows last since
            // SQL Server sorts NULL lowest, then label count 2 before 6; DBNull joins as an empty
            // field. So the first call gives a range row and a count row, the range-only call
            // keeps no pallet amount, and the all-null call adds nothing.
            var labels = Db.Table("SELECT FromNum, ToNum, NumberOfLabels, AmountPerPallet FROM OrderPrintLabel WHERE Order_Id = @o ORDER BY 1 DESC, 3",
                "@o", order).Rows.Cast<DataRow>().Select(r => string.Join("/", r.ItemArray)).ToList();
            Assert.Equal(new[] { "11/12//", "1/10//", "//2/20", "//6/300" }, labels);

            Db.Exec("UPDATE Orders SET NumberOfPersons = 2 WHERE Order_Id = @o", "@o", order);
            Batch(order, T0, T0.AddMinutes(90));
            // 2 persons × 90 minutes of batch time = 3.0 man-hours.
            Assert.Equal(3.0, CustomController.GetManHoursForOrder_Fendatia(order).Rows[0]["ManHour"]);
            CustomController.Fendatia_ChangeManHourForCompletedOrder(order, 9);   // not completed: unchanged
            Assert.Equal(3.0, CustomController.GetManHoursForOrder_Fendatia(order).Rows[0]["ManHour"]);
            Db.Exec("UPDATE Orders SET Completed = 1 WHERE Order_Id = @o", "@o", order);
            // Once the order is completed the override 9 replaces the computed value.
            CustomController.Fendatia_ChangeManHourForCompletedOrder(order, 9);
            Assert.Equal(9.0, CustomController.GetManHoursForOrder_Fendatia(order).Rows[0]["ManHour"]);
        }
    }

    /// <summary>Empties the ScrapUnit setting on a new preset for a moment, so it runs alone with the settings tests.</summary>
    [Collection("Settings")]
    public class OrderSettingTests
    {
        [Fact]
        public void MissingScrapUnitWithoutTheSettingIsTheQuantityText()
        {
            Db.Culture();
            // The article has no scrap unit, so the setting decides what GetAll shows for it.
            int article = Db.Insert("INSERT INTO Articles (Article_No) VALUES (@n)", "@n", Db.Name("art"));
            var manager = SettingsManager.GetSettingsManager();
            SettingsController.SettingPreset_Add(0);
            // The test works on whatever preset is current right after adding one.
            int id = manager.Presets.CurrentPresetId();
            try
            {
                // With ScrapUnit saved empty and settings reloaded, a missing scrap unit shows as
                // the text Quantity.
                SettingsController.SettingValue_Save(id, (int)SettingSubject.ScrapUnit, "");
                manager.RefreshSettings();
                Assert.Equal("Quantity", ArticleController.GetAll(activeOnly: false).Select("Article_Id = " + article)[0]["AmountPerScrapUnit"]);
            }
            finally
            {
                // Deletes the preset's values and the preset, then reloads so later tests read
                // settings without it.
                Db.Exec("DELETE FROM SettingValue WHERE SettingPreset_Id = @id; DELETE FROM SettingPreset WHERE SettingPreset_Id = @id", "@id", id);
                manager.RefreshSettings();
            }
        }
    }
}
