/*
 * Integration tests that drive the production controllers against a real database and check the
 * rows they leave behind. Each test builds its own site, department, operator station and order
 * rows through the Db helper, then calls the controllers in the order the shop floor would: start
 * an order, use or approve amounts, stop batches, then query. The static helpers at the top create
 * fixture rows or read results back as plain values, so assertions can compare whole tuples and id
 * arrays. All times are offsets from T0, turned into zoned times by Z in UTC, the zone Station
 * gives every site.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using NodaTime;
using Xunit;
using MBC = SYNORA.MaterialBatchController;
using OBC = SYNORA.OrderBatchController;
using ST = SYNORA.ScrapTypeController;

namespace SYNORA.Tests
{
    public class ProductionTests
    {
        /// <summary>
        /// Fixed base time; every time in the tests is an offset from it, so expected values can be
        /// written as exact sums such as T0.AddHours(1.5).
        /// </summary>
        static readonly DateTime T0 = new DateTime(2026, 3, 2, 6, 0, 0);

        /// <summary>
        /// Reads the DateTime as a UTC local time, so Z(T0) and a DateTime T0 written straight to a
        /// table mean the same instant while the site zone is UTC.
        /// </summary>
        static ZonedDateTime Z(DateTime t) => LocalDateTime.FromDateTime(t).InUtc();

        /// <summary>
        /// Inserts a site in UTC, a department under it and one operator station; the department id
        /// is returned too so a test can add more stations or link scrap types to it.
        /// </summary>
        static (int Dept, int Os) Station()
        {
            int site = Db.Insert("INSERT INTO Sites (Name, TimeZoneId) VALUES (@n, 'UTC')", "n", Db.Name("site"));
            int dept = Db.Insert("INSERT INTO Department (Name, Site_Id) VALUES (@n, @s)", "n", Db.Name("dept"), "s", site);
            return (dept, OperatorStation(dept));
        }

        /// <summary>
        /// Kept apart from Station so a second station can be added to a department that already
        /// exists.
        /// </summary>
        static int OperatorStation(int dept) => Db.Insert("INSERT INTO OperatorStation (Name, Department_Id) VALUES (@n, @d)", "n", Db.Name("os"), "d", dept);

        static int Order(int os) =>
            Db.Insert("INSERT INTO Orders (Order_No, OperatorStation_Id, WipNumber) VALUES (@n, @os, @n)", "n", Db.Name("order"), "os", os);

        /// <summary>A material on the order's bill of materials.</summary>
        static int Material(int order)
        {
            // The tests rely on the Orders_Material link when they expect IsOrderMaterial to be
            // true and GetListMaterialsForOrder to list this material.
            int m = Db.Insert("INSERT INTO Material (MaterialNo) VALUES (@n)", "n", Db.Name("mat"));
            Db.Exec("INSERT INTO Orders_Material (Order_Id, SequenceNumber, Material_Id) VALUES (@o, 1, @m)", "o", order, "m", m);
            return m;
        }

        /// <summary>
        /// Amount and BatchLeft both start at the given amount, so a new batch is full; with no
        /// barcode a generated name is used, and Created is always T0.
        /// </summary>
        static int MatBatch(int material, decimal amount, string barcode = null) =>
            Db.Insert("INSERT INTO MaterialBatch (Material_Id, Barcode, Amount, BatchLeft, Created) VALUES (@m, @b, @a, @a, @c)",
                "m", material, "b", barcode ?? Db.Name("bc"), "a", amount, "c", T0);

        static int User() => Db.Insert("INSERT INTO Users (UserName) VALUES (@n)", "n", Db.Name("user"));

        /// <summary>
        /// A scrap type with only a name, for tests that need a valid ScrapType_Id without a
        /// category tree.
        /// </summary>
        static int ScrapTypeRow() => Db.Insert("INSERT INTO ScrapType (Name) VALUES (@n)", "n", Db.Name("st"));

        /// <summary>
        /// Reads one int column from each row in the order the query returned them, so assertions
        /// check ordering as well as membership.
        /// </summary>
        static int[] Ids(DataTable t, string column = "MaterialBatch_Id") => t.Rows.Cast<DataRow>().Select(r => (int)r[column]).ToArray();

        /// <summary>
        /// GetById takes the order too, so the same batch can show different usage for different
        /// orders; only the first row is read.
        /// </summary>
        static DataRow MB(int mb, int order) => MBC.GetById(mb, order).Rows[0];

        /// <summary>What is left in the batch, what the order used of it, and its status.</summary>
        static (decimal, decimal, int) Use(int mb, int order)
        {
            // Returned as a tuple so one Assert.Equal checks all three values, e.g. (90m, 10m, 1)
            // after 10 of 100 is used.
            var r = MB(mb, order);
            return ((decimal)r["BatchLeft"], (decimal)r["UsedInOrder"], (int)r["Status"]);
        }

        /// <summary>
        /// The index is the row position in OrderBatchGet's result, so Batch(order, 0) is the first
        /// order batch in that query's order.
        /// </summary>
        static int Batch(int order, int index) => Ids(OBC.OrderBatchGet(order), "OrderBatch_Id")[index];

        /// <summary>
        /// Follows one batch through use, a left-over report and emptying, and a second batch
        /// through being sent back.
        /// </summary>
        [Fact]
        public void StartingAnOrderLoadsItsMaterialBatchesWhichAreThenUsedUp()
        {
            var (_, os) = Station();
            int order = Order(os), mat = Material(order), user = User();
            string code = Db.Name("bc");
            // Only mb1 gets a known barcode, so GetByBarcode must pick it out from mb2.
            int mb1 = MatBatch(mat, 100, code), mb2 = MatBatch(mat, 50);

            // The id list may have spaces after commas; with 0 as the last argument both listed
            // batches are loaded.
            MBC.StartOrder(Z(T0), order, $"{mb1}, {mb2}", user, 0);

            Assert.True(Db.Value<bool>("SELECT Active FROM Orders WHERE Order_Id = @o", "o", order));
            Assert.Equal(new[] { mb1, mb2 }, Ids(MBC.GetByOrder(order)));
            Assert.Equal(mb1, Ids(MBC.GetByBarcode(order, code)).Single());
            Assert.True(Convert.ToBoolean(MB(mb1, order)["IsOrderMaterial"]));
            Assert.True(MBC.IsUnfinishedBatchesExist(order));

            // Using 10 of 100 leaves 90 in the batch and 10 recorded for this order.
            MBC.MaterialUsed(mb1, 10m, order, user, Z(T0.AddHours(1)));
            Assert.Equal((90m, 10m, 1), Use(mb1, order));

            // What is left is set; the order's recorded usage is made up to the total reported.
            MBC.MaterialLeft(mb1, 80m, 25m, order, user, null);
            // BatchLeft becomes 80 and the order's usage rises from 10 to 25, the reported total,
            // instead of adding 25 to make 35.
            Assert.Equal((80m, 25m, 1), Use(mb1, order));

            // Emptied: the rest counts as used and the batch is unloaded.
            MBC.SetEmpty(mb1, user, order, null);
            // The 80 left is added to usage: 25 + 80 = 105, BatchLeft becomes 0, status 2, and mb1
            // is no longer returned by GetByOrder.
            Assert.Equal((0m, 105m, 2), Use(mb1, order));
            Assert.Equal(new[] { mb2 }, Ids(MBC.GetByOrder(order)));

            // mb2 held 50 and 30 comes back, so 50 − 30 = 20 counts as used; the status read back
            // equals the 3 passed.
            MBC.SendBack(mb2, 30m, order, user, 3, null);
            Assert.Equal((30m, 20m, 3), Use(mb2, order));
            Assert.False(MBC.IsUnfinishedBatchesExist(order));

            // Unlike GetByOrder, these queries still list batches that were emptied or sent back.
            Assert.Equal(new[] { mb1, mb2 }, Ids(MBC.GetByWholeOrder(order)));
            Assert.Equal(new[] { mb1, mb2 }, Ids(MBC.GetByOrderBatchId(Batch(order, 0))));
            // Every usage row here was written with the same user, so the maximum must be that
            // user.
            Assert.Equal(user, Db.Value<int>("SELECT MAX(User_Id) FROM MaterialBatchUsage WHERE Order_Id = @o", "o", order));
        }

        /// <summary>
        /// Runs once committing and once rolling back to show StartOrder writes through the
        /// transaction it is handed.
        /// </summary>
        [Fact]
        public void StartingAnOrderJoinsTheCallersTransaction()
        {
            var (_, os) = Station();
            foreach (bool commit in new[] { true, false })
            {
                int order = Order(os);
                // A connection of its own, apart from the one Db uses, so reads through Db stand
                // outside this transaction.
                using var con = new SqlConnection(Db.Client.ConnectionString);
                con.Open();
                var tran = con.BeginTransaction();
                var raw = new SqlCommand("UPDATE Orders SET Notes = 'raw' WHERE Order_Id = @o", con, tran);
                raw.Parameters.AddWithValue("@o", order);
                raw.ExecuteNonQuery();
                // The raw update before this call puts a write of the test's own in the
                // transaction, so the outcome covers both writes together.
                MBC.StartOrder(Z(T0), order, "", 0, 0, tran);
                raw.CommandText = "SELECT Active FROM Orders WHERE Order_Id = @o";
                Assert.True((bool)raw.ExecuteScalar());   // inside: both writes are seen
                // Seen from outside the transaction, Active is still false: StartOrder's write is
                // not yet committed.
                Assert.False(Db.Value<bool>("SELECT Active FROM Orders WHERE Order_Id = @o", "o", order));

                if (commit) tran.Commit(); else tran.Rollback();
                var row = Db.Table("SELECT Active, Notes FROM Orders WHERE Order_Id = @o", "o", order).Rows[0];
                // After commit both writes are present; after rollback Active is false and Notes
                // is null, so both were undone together.
                Assert.Equal(commit ? new object[] { true, "raw" } : new object[] { false, DBNull.Value }, row.ItemArray);
            }
        }

        [Fact]
        public void MaterialBatchesAreRearrangedRemovedAndLeftToTheNextOrder()
        {
            var (_, os) = Station();
            int orderA = Order(os), mat = Material(orderA);
            int mb1 = MatBatch(mat, 10), mb2 = MatBatch(mat, 10), mb3 = MatBatch(mat, 10);

            // Two material inputs: the third listed batch is not loaded.
            MBC.StartOrder(Z(T0), orderA, $"{mb1},{mb2},{mb3}", 0, 2);
            Assert.Equal(new[] { mb1, mb2 }, Ids(MBC.GetByOrder(orderA)));
            Assert.Equal(0, MB(mb3, orderA)["Status"]);

            // The new list is the full order; mb3, left out before, is now loaded and the loaded
            // batches follow the given sequence.
            MBC.UpgradeOrderMBs(orderA, $"{mb2},{mb3},{mb1}", 0, Z(T0.AddMinutes(5)), null);
            Assert.Equal(new[] { mb2, mb3, mb1 }, Ids(MBC.GetByOrder(orderA)));

            // The 5 passed comes back as LinkExportStatus on the removed batch, whose status
            // returns to 0.
            MBC.RemoveBatch(mb3, 5, orderA);
            Assert.Equal(new[] { mb2, mb1 }, Ids(MBC.GetByOrder(orderA)));
            Assert.Equal(0, MB(mb3, orderA)["Status"]);
            var removed = MBC.GetByWholeOrder(orderA).Select("MaterialBatch_Id = " + mb3).Single();
            Assert.Equal(5, removed["LinkExportStatus"]);

            MBC.SetEmpty(mb2, 0, orderA, null);
            // GetListByOrder drops the emptied mb2 but still lists the removed mb3, unlike
            // GetByOrder.
            Assert.Equal(new[] { mb1, mb3 }, Ids(MBC.GetListByOrder(orderA)));

            // Order A ends with mb1 still in use: the next order on the station can take it over.
            OBC.StopOrderBatch(orderA, 0, "", T0.AddHours(1), true);
            // A later order on the same station is offered mb1, which was still loaded when order
            // A ended.
            int orderB = Order(os);
            Assert.Equal(new[] { mb1 }, Ids(MBC.GetFromPrevOrder(orderB)));
            // An order on a new station has no previous order, so nothing is offered.
            Assert.Empty(MBC.GetFromPrevOrder(Order(Station().Os)).Rows);
        }

        [Fact]
        public void OrderMaterialsWipAreasAndUsageCorrections()
        {
            var (_, os) = Station();
            int order = Order(os), mat = Material(order);
            string area = Db.Name("wip"), otherArea = Db.Name("wip");
            // Only this area has a StockLastUpdate and a link to the material; the second area has
            // neither, so asking for it gives null.
            int wip = Db.Insert("INSERT INTO WIPArea (WIPAreaName, StockLastUpdate) VALUES (@n, @t)", "n", area, "t", T0);
            Db.Insert("INSERT INTO WIPArea (WIPAreaName) VALUES (@n)", "n", otherArea);
            Db.Exec("INSERT INTO WIPArea_Material (WIPArea_Id, Material_Id) VALUES (@w, @m)", "w", wip, "m", mat);

            // Material ids come back as strings.
            Assert.Equal(new List<string> { mat.ToString() }, MBC.GetListMaterialsForOrder(order));
            Assert.Equal(new List<string> { area }, MBC.GetOrderMaterialsWipAreaNames(order, null));
            Assert.NotNull(MBC.RequestMaterialsOnWipArea(order, area, DateTimeZone.Utc, null));
            Assert.Null(MBC.RequestMaterialsOnWipArea(order, otherArea, DateTimeZone.Utc, null));
            // StockLastUpdate stored as T0 comes back as Z(T0) when read in UTC.
            Assert.Equal(Z(T0), MBC.GetWipAreaLastUpdate(area, DateTimeZone.Utc, null));
            Assert.Equal(Db.Value<string>("SELECT Order_No FROM Orders WHERE Order_Id = @o", "o", order), MBC.GetOrderWipNumber(order));

            int mb = MatBatch(mat, 100);
            MBC.MaterialUsed(mb, 10m, order, 0, Z(T0));
            // Trace: 10 used plus a 2.5 correction gives BatchUsed 12.5 and CorrectionUsed 2.5,
            // and BatchLeft drops from 100 to 87.5; status stays 0 because StartOrder never loaded
            // this batch.
            MBC.FinishedOrderUsageCorrection(mb, 2.5m, order, 0);
            var usage = MBC.GetFinishedOrderUsageCorrection(order).Rows[0];
            Assert.Equal((12.5m, 2.5m), ((decimal)usage["BatchUsed"], (decimal)usage["CorrectionUsed"]));
            Assert.Equal((87.5m, 12.5m, 0), Use(mb, order));
        }

        [Fact]
        public void OrderBatchesAreStoppedApprovedAndEndTheOrder()
        {
            var (_, os) = Station();
            int order = Order(os), other = Order(os);
            MBC.StartOrder(Z(T0), order, "", 0, 0);
            // StartOrder opens the order's first batch, which is active.
            int first = (int)OBC.OrderBatchGetActive(order).Rows[0]["OrderBatch_Id"];

            // Stopping without the final true opens a second batch, which becomes the active one.
            OBC.StopOrderBatch(order, 0, "", T0.AddHours(1));
            int second = (int)OBC.OrderBatchGetLast(order).Rows[0]["OrderBatch_Id"];
            Assert.Equal(new[] { first, second }, Ids(OBC.OrderBatchGet(order), "OrderBatch_Id"));
            Assert.Equal(second, (int)OBC.OrderBatchGetActive(order).Rows[0]["OrderBatch_Id"]);

            // Approval goes to the stopped batch and puts its roll in store.
            OBC.ApproveAmount(order, 95, 12.5, 5, 0.5, 0, T0.AddHours(1.1));
            // Pulses at 0:30 and 1:30 fall in the first batch (ended 1:00) and the second, giving
            // ProducedAmount 7 and 3.
            Db.Exec("INSERT INTO PUTimeEnd (Order_Id, PUTime, Amount) VALUES (@o, @a, 7), (@o, @b, 3)",
                "o", order, "a", T0.AddMinutes(30), "b", T0.AddHours(1.5));
            var units = OBC.GetUnits(order, T0.AddHours(2)).Rows;
            // The first unit holds the 95 approved and UnitNo 1; the second has nothing approved
            // and no unit number.
            Assert.Equal(new object[] { 95.0, 7.0, 1 }, new[] { "ApprovedAmount", "ProducedAmount", "UnitNo" }.Select(c => units[0][c]));
            Assert.Equal(new object[] { 0.0, 3.0, DBNull.Value }, new[] { "ApprovedAmount", "ProducedAmount", "UnitNo" }.Select(c => units[1][c]));

            // An order with no approval still gets a row, with 0; an empty id list returns no
            // rows.
            var approved = OBC.GetApprovedAmountForJaldatorCase(new List<int> { order, other });
            Assert.Equal(95.0, approved.Select("Order_Id = " + order).Single()["ApprovedAmount"]);
            Assert.Equal(0.0, approved.Select("Order_Id = " + other).Single()["ApprovedAmount"]);
            Assert.Empty(OBC.GetApprovedAmountForJaldatorCase(new List<int>()).Rows);

            // Stopping with true opens no new batch, leaves none active, and marks the order
            // inactive and completed with EndTime 2:00.
            OBC.StopOrderBatch(order, 0, "", T0.AddHours(2), true);
            Assert.Empty(OBC.OrderBatchGetActive(order).Rows);
            Assert.Equal(2, OBC.OrderBatchGet(order).Rows.Count);
            // A late pulse is moved onto the end of the last batch, and counts there.
            Db.Exec("INSERT INTO PUTimeEnd (Order_Id, PUTime, Amount) VALUES (@o, @c, 2)", "o", order, "c", T0.AddHours(2.5));
            // The pulse at 2:30 comes after the last batch's 2:00 end; after UpdatePUTime that
            // batch counts 3 + 2 = 5.
            OrderController.UpdatePUTime(order);
            Assert.Equal(5.0, OBC.GetUnits(order, T0.AddHours(3)).Rows[1]["ProducedAmount"]);
            var o = Db.Table("SELECT Active, Completed, EndTime FROM Orders WHERE Order_Id = @o", "o", order).Rows[0];
            Assert.Equal((false, true, T0.AddHours(2)), ((bool)o["Active"], (bool)o["Completed"], (DateTime)o["EndTime"]));
        }

        /// <summary>
        /// Checks the time lookups before and after batches exist, editing batch times and the
        /// time-in-production figures.
        /// </summary>
        [Fact]
        public void OrderBatchTimesAndFields()
        {
            var (_, os) = Station();
            int order = Order(os);
            var now = Z(T0.AddHours(3));
            // With no batch yet, both lookups fall back to the now passed in.
            Assert.Equal(now, OBC.GetStartTime(order, now));
            Assert.Equal(now, OBC.GetLastEndTime(order, now));

            MBC.StartOrder(Z(T0), order, "", 0, 0);
            // The open batch has no end yet, so the fallback is still used.
            Assert.Equal(now, OBC.GetLastEndTime(order, now));
            OBC.StopOrderBatch(order, 0, "", T0.AddHours(1), true);
            int ob = Batch(order, 0);
            Assert.Equal(Z(T0), OBC.GetStartTime(order, now));
            Assert.Equal(Z(T0.AddHours(1)), OBC.GetLastEndTime(order, now));
            // 0:30 lies in the 0:00–1:00 batch; 2:00 does not.
            Assert.True(OBC.IsDateInOrderBatch(order, Z(T0.AddMinutes(30)), now));
            Assert.False(OBC.IsDateInOrderBatch(order, Z(T0.AddHours(2)), now));

            // A start of −0:30 before the 1:00 end is saved, a start of 2:00 after it is refused;
            // an end of 1:30 is saved, an end before the start is refused, and id 0 matches no
            // batch.
            Assert.True(OBC.SaveStartTime(ob, T0.AddMinutes(-30)));
            Assert.False(OBC.SaveStartTime(ob, T0.AddHours(2)));
            Assert.True(OBC.SaveEndTime(ob, T0.AddHours(1.5)));
            Assert.False(OBC.SaveEndTime(ob, T0.AddHours(-1)));
            Assert.False(OBC.SaveEndTime(0, T0));

            // Planned 0:00–4:00 gives 14400 s; the batch now runs −0:30 to 1:30, giving 7200 s;
            // the amount of 1 reported below gives the third value.
            Db.Exec("UPDATE Orders SET StartTime_planned = @s, EndTime_planned = @e WHERE Order_Id = @o", "s", T0, "e", T0.AddHours(4), "o", order);
            ReportAmountController.InsertToOrderReport(Z(T0.AddMinutes(10)), order, 0, 1, 0, null, null);
            var time = OBC.GetTimeInProductionAndBatch(T0, order, now.ToDateTimeUnspecified(), ob).Rows[0];
            Assert.Equal(new[] { 14400.0, 7200.0, 1.0 }, time.ItemArray.Select(Convert.ToDouble));

            Assert.False(OBC.IsExportedOrderBatch(ob));
            // Setting ExportStatus070 to 100 is enough for the batch to count as exported.
            Db.Exec("UPDATE OrderBatch SET ExportStatus070 = 100 WHERE OrderBatch_Id = @b", "b", ob);
            Assert.True(OBC.IsExportedOrderBatch(ob));

            // The field number picks the column: 3 writes CS3.
            OBC.UpdateCsField(ob, 3, "three");
            Assert.Equal("three", OBC.OrderBatchGet(order).Rows[0]["CS3"]);
        }

        [Fact]
        public void RollsGoFromStoreOntoPallets()
        {
            var (_, os) = Station();
            int order = Order(os);
            MBC.StartOrder(Z(T0), order, "", 0, 0);
            // The roll of the still-running batch is listed only when the third argument is true.
            OBC.ApproveAmount(order, 10, 1, 0, 0, 0, T0.AddMinutes(10));
            Assert.Empty(PalletController.GetFreeRolls(os, order).Rows);
            Assert.Single(PalletController.GetFreeRolls(os, order, true).Rows);

            OBC.StopOrderBatch(order, 0, "", T0.AddHours(1));
            OBC.ApproveAmount(order, 20, 2, 0, 0, 0, T0.AddHours(1));
            OBC.StopOrderBatch(order, 0, "", T0.AddHours(2));
            OBC.ApproveAmount(order, 30, 3, 0, 0, 0, T0.AddHours(2));
            // Without an order argument all free rolls of the station are listed; here only 20 and
            // 30, in that order.
            var free = PalletController.GetFreeRolls(os);
            Assert.Equal(new[] { 20.0, 30.0 }, free.Rows.Cast<DataRow>().Select(r => (double)r["Amount"]));

            // An empty id list creates no pallet.
            PalletController.FinishPallet(os, "", Z(T0.AddHours(3)));
            Assert.Equal(0, Db.Value<int>("SELECT COUNT(*) FROM Pallet WHERE OperatorStation_Id = @os", "os", os));
            // A pallet of both free rolls: Rolls 2 and Amount 20 + 30 = 50.
            PalletController.FinishPallet(os, string.Join(",", Ids(free, "OrderBatch_Id")), Z(T0.AddHours(3)));
            Assert.Empty(PalletController.GetFreeRolls(os, order).Rows);
            var attached = PalletController.GetAttachedRolls(0, order);
            Assert.Equal(2, attached.Rows.Count);
            Assert.Equal(3, attached.Rows[0]["ExportStatus"]);
            var pallet = PalletController.GetForReprint(order).Rows.Cast<DataRow>().Single();
            Assert.Equal((2, 50.0), (Convert.ToInt32(pallet["Rolls"]), (double)pallet["Amount"]));
            // Reprinting twice leaves a single PalletPrint row.
            PalletController.ReprintPallet((int)pallet["Pallet_Id"]);
            PalletController.ReprintPallet((int)pallet["Pallet_Id"]);
            Assert.Equal(1, Db.Value<int>("SELECT COUNT(*) FROM PalletPrint WHERE Pallet_Id = @p", "p", pallet["Pallet_Id"]));

            // A roll made empty, and one taken out of store, are no longer free.
            OBC.StopOrderBatch(order, 0, "", T0.AddHours(3));
            OBC.ApproveAmount(order, 40, 4, 0, 0, 0, T0.AddHours(3));
            // Batch(order, 2) is the third batch; emptying it sets its ApprovedAmount to 0 and it
            // is no longer free.
            OBC.MakeRollProductionEmpty(Batch(order, 2));
            Assert.Empty(PalletController.GetFreeRolls(os, order).Rows);
            Assert.Equal(0.0, OBC.OrderBatchGet(order).Rows[2]["ApprovedAmount"]);
            OBC.StopOrderBatch(order, 0, "", T0.AddHours(4));
            OBC.ApproveAmount(order, 5, 1, 0, 0, 0, T0.AddHours(4));
            Assert.Single(PalletController.GetFreeRolls(os, order).Rows);
            // The batch id is passed as a string.
            OBC.RemoveFromStoreToPallet(Batch(order, 3).ToString());
            Assert.Empty(PalletController.GetFreeRolls(os, order).Rows);

            // Rolls out of store, or ids of no roll, make no pallet.
            PalletController.FinishPallet(os, $"{Batch(order, 3)}, 987654", Z(T0.AddHours(5)));
            // Neither a roll out of store nor an id matching no roll creates a pallet, so the
            // count stays at 1 and the batch keeps a null Pallet_Id.
            Assert.Equal(1, Db.Value<int>("SELECT COUNT(*) FROM Pallet WHERE OperatorStation_Id = @os", "os", os));
            Assert.Null(Db.Value<int?>("SELECT Pallet_Id FROM OrderBatchUnit WHERE OrderBatch_Id = @b", "b", Batch(order, 3)));
        }

        [Fact]
        public void AmountReportsAndManualAmounts()
        {
            var (_, os) = Station();
            int order = Order(os), st = ScrapTypeRow();
            var at = Z(T0);
            // Stored events: "Finish" becomes "Order finished", "Resume" becomes "Partly report",
            // "Scrap add" is kept; the 150-character location is cut to 100 and an empty one is
            // stored as null.
            ReportAmountController.InsertToOrderReport(at, order, 0, 90, 0, "n", "sig", new string('L', 150), null, "Finish");
            ReportAmountController.InsertToOrderReport(at, order, 0, 0, 4, null, null, "", null, "Scrap add", st);
            ReportAmountController.InsertToOrderReport(at, order, 0, 5, 0, null, null, null, null, "Resume");
            var rows = Db.Table("SELECT ReportEvent, Location, ScrapType_Id FROM ReportedAmount WHERE Order_Id = @o ORDER BY ReportedAmount_Id",
                "o", order).Rows;
            Assert.Equal(new object[] { "Order finished", new string('L', 100), DBNull.Value }, rows[0].ItemArray);
            Assert.Equal(new object[] { "Scrap add", DBNull.Value, st }, rows[1].ItemArray);
            Assert.Equal("Partly report", rows[2]["ReportEvent"]);

            Assert.True(ReportAmountController.InsertToPUTimeEndManual(order, 12, at));
            Assert.True(ReportAmountController.InsertToPUTimeScrappedManual(order, 3, at));
            ScrapController.Insert(new ScrapController.ScrapParameters
                { Amount = 2, OrderId = order, PUTime = at, ScrapTime = at, DateTimeNow = at, ScrapTypeId = st });

            // Trace: produced 12 from the manual entry, scrapped 3 + 2 = 5, reported approved 90 +
            // 5 = 95, reported scrapped 4.
            var whole = ReportAmountController.GetScrappedAndReportedUntilNowByOrderId(order).Rows[0];
            Assert.Equal(new[] { 12.0, 5.0, 95.0, 4.0 },
                new[] { "ProducedAmount", "ScrappedAmount", "ReportedApprovedAmount", "ReportedScrappedAmount" }.Select(c => (double)whole[c]));
            // Only the typed scrap forms a group, so the untyped manual 3 is absent: 2 scrapped
            // and 4 reported for st.
            var byScrap = ReportAmountController.GetScrappedAndReportedUntilNowByOrderIdAndScrap(order, null).Rows.Cast<DataRow>().Single();
            Assert.Equal((st, 2.0, 4.0), ((int)byScrap["ScrapType_Id"], (double)byScrap["ScrappedAmount"], (double)byScrap["ReportedScrappedAmount"]));
        }

        [Fact]
        public void ScrapIsRegisteredChangedAndDeleted()
        {
            var (_, os) = Station();
            int order = Order(os), st1 = ScrapTypeRow(), st2 = ScrapTypeRow();
            var p = new ScrapController.ScrapParameters
                { Amount = 3, OrderId = order, PUTime = Z(T0), ScrapTime = Z(T0), DateTimeNow = Z(T0), Note = "n", UserId = "7", ScrapTypeId = st1 };
            int a = ScrapController.Insert(p);
            // Second insert with no scrap type, stored as null, and true as the third argument.
            p.ScrapTypeId = 0;
            p.Amount = 2;
            int b = ScrapController.Insert(p, null, true);
            Assert.True(b > a);

            var list = ScrapController.GetForOrder(order, 10).Rows;
            var cols = new[] { "PUTimeScrapped_Id", "Amount", "ScrapType_Id", "UserId", "UseAmountPerUnit" };
            // With 10 as the second argument the stored 3 and 2 are listed as 30 and 20; UserId
            // "7" comes back as the int 7, and UseAmountPerUnit follows Insert's third argument.
            Assert.Equal(new object[] { a, 30.0, st1, 7, false }, cols.Select(c => list[0][c]));
            Assert.Equal(new object[] { b, 20.0, DBNull.Value, 7, true }, cols.Select(c => list[1][c]));

            p.PUTimeScrappedId = a;
            p.Amount = 4;
            p.ScrapTypeId = st2;
            // With a null id list only row a changes; with "a,b" both rows get st1.
            Assert.True(ScrapController.Update(p, null));
            Assert.Equal(4.0, ScrapController.GetPuTimeScrappedAmountById(a));
            p.ScrapTypeId = st1;
            Assert.True(ScrapController.Update(p, $"{a},{b}"));
            Assert.Equal(new object[] { st1, st1 }, ScrapController.GetForOrder(order, 1).Rows.Cast<DataRow>().Select(r => r["ScrapType_Id"]));

            // A write the database refuses (unknown scrap type) comes back as false.
            p.ScrapTypeId = int.MaxValue;
            Assert.False(ScrapController.Update(p, null));

            // Delete takes a comma-separated id list; afterwards the amount lookup returns null.
            Assert.True(ScrapController.Delete($"{a},{b}"));
            Assert.Null(ScrapController.GetPuTimeScrappedAmountById(a));
            Assert.Empty(ScrapController.GetForOrder(order, 1).Rows);
        }

        [Fact]
        public void ScrapTypesAreKeptPerDepartmentAndStation()
        {
            var (dept, os) = Station();
            string d = dept.ToString(), catName = Db.Name("cat"), subName = Db.Name("sub");
            // Builds a three-level tree cat > sub > leaf plus an unrelated top-level type, all
            // linked to the department.
            int cat = ST.InsertScrapType(new ST.ScrapTypeParameters { Name = catName });
            int sub = ST.InsertScrapType(new ST.ScrapTypeParameters { Name = subName, Parent = cat });
            int leaf = ST.InsertScrapType(new ST.ScrapTypeParameters
                { Name = Db.Name("leaf"), Parent = sub, TerminalPoint = true, MustHaveNote = true, DefaultSortOrderNo = 4 });
            int other = ST.InsertScrapType(new ST.ScrapTypeParameters { Name = Db.Name("other") });
            foreach (int id in new[] { cat, sub, leaf, other })
                Assert.True(ST.ScrapType_DepartmentsInsert(id, d));

            Assert.Equal(4, ST.GetAll(d).Rows.Count);
            // CategoryPath joins the ancestor names with " / ".
            Assert.Equal($"{catName} / {subName}", ST.GetById(leaf)["CategoryPath"]);
            // With cat as the second argument only other is returned; with 0, three of the four
            // types are.
            Assert.Equal(new[] { other }, Ids(ST.GetCategoriesWithoutChilds(d, cat), "ScrapType_Id"));
            Assert.Equal(3, ST.GetCategoriesWithoutChilds(d, 0).Rows.Count);

            // UpdateScrapType returns the number of rows changed: 1 for leaf, 0 for id 0.
            Assert.Equal(1, ST.UpdateScrapType(new ST.ScrapTypeParameters
                { ScrapType_Id = leaf, Name = "renamed", Parent = sub, TerminalPoint = true, MustHaveNote = true, DefaultSortOrderNo = 4 }));
            Assert.Equal(0, ST.UpdateScrapType(new ST.ScrapTypeParameters { ScrapType_Id = 0, Name = "none" }));

            int os2 = OperatorStation(dept), order = Order(os);
            // The link takes the type's DefaultSortOrderNo 4 as SortOrderNo, and GetByOrder finds
            // leaf through the order's station.
            ST.ConnectScrapTypeToOSes(leaf, $"{os}");
            var link = ST.GetOperatorStationsByScrapTypeId(leaf).Rows[0];
            Assert.Equal((os, 4), ((int)link["OperatorStation_Id"], (int)link["SortOrderNo"]));
            var byOrder = ST.GetByOrder(order).Single();
            Assert.Equal((leaf, "renamed", sub, 4, true, true),
                (byOrder.Id, byOrder.Name, byOrder.Parent, byOrder.SortOrder, byOrder.MustHaveNotes, byOrder.TerminalPoint));
            // Passing os2 as the new list and os as the old one replaces the link.
            ST.UpdateConnectionScrapTypeToOSes(leaf, $"{os2}", $"{os}");
            Assert.Equal(new[] { os2 }, Ids(ST.GetOperatorStationsByScrapTypeId(leaf), "OperatorStation_Id"));

            // Most common on the station over the last 30 days.
            int second = ScrapTypeRow(), old = ScrapTypeRow();
            // Two uses of leaf and one of second are within 30 days; the three uses of old, 40–42
            // days back, fall outside, so old is not listed despite having the most.
            foreach (var (type, days) in new[] { (leaf, 1), (leaf, 2), (second, 3), (old, 40), (old, 41), (old, 42) })
            {
                var at = Z(T0.AddDays(-days));
                ScrapController.Insert(new ScrapController.ScrapParameters
                    { Amount = 1, OrderId = order, PUTime = at, ScrapTime = at, DateTimeNow = at, ScrapTypeId = type });
            }
            var common = ST.Get5MostCommonByOrder(order, Z(T0));
            Assert.Equal(new[] { leaf, second }, common.Select(c => c.Id));
            Assert.Equal(($"{catName} / {subName}", true), (common[0].CategoryPath, common[0].MustHaveNotes));

            // Deleting: a type used by scrap stays, inactive; an unused one goes; one still in another department stays.
            int dept2 = Station().Dept;
            Assert.True(ST.ScrapType_DepartmentsInsert(cat, $"{dept2}"));
            Assert.True(ST.DeleteScrapType(leaf, d));
            Assert.True(ST.DeleteScrapType(other, d));
            Assert.True(ST.DeleteScrapType(cat, d));
            // leaf, used by scrap, stays but inactive; other is gone; cat is listed only for dept2
            // and sub alone remains in d.
            Assert.False((bool)ST.GetById(leaf)["Active"]);
            Assert.Equal(0, Db.Value<int>("SELECT COUNT(*) FROM ScrapType WHERE ScrapType_Id = @i", "i", other));
            Assert.Equal(new[] { cat }, Ids(ST.GetAll($"{dept2}"), "ScrapType_Id"));
            Assert.Equal(new[] { sub }, Ids(ST.GetAll(d), "ScrapType_Id"));
        }
    }
}
