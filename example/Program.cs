/*
 * Runs the library end to end in the order a real plant would use it. It first reads the company,
 * database version and settings, and stores a grid layout. It then builds a site, department,
 * operator station and production place, with each insert's id feeding the next insert. After that
 * it creates downtime and scrap types, an order and a material batch, and records production, a
 * coded and divided downtime occasion, and a logbook note. Every name carries an HHmmss suffix, so
 * runs at different seconds create distinctly named rows.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using BRATAFEN.BL.Standard.Machines;
using NodaTime;
using PDT.BL.Common.Classes;
using PDT.BL.Common.DB;
using SYNORA;

// Uses the library as a caller would, against the database that stubs/db.sh starts.
Console.WriteLine("Company:          " + Utils.GetCompanyName());
// The patch version is printed beside the database version.
Console.WriteLine("Database version: " + Utils.GetDBVersion() + " (patch " + Utils.GetPatchVersion() + ")");

var settings = SettingsManager.GetSettingsManager();
// The settings manager is indexed by SettingSubject and returns a setting whose text is read
// through StringValue.
Console.WriteLine("Scrap unit:       " + settings[SettingSubject.ScrapUnit].StringValue);
Console.WriteLine("Time unit:        " + settings.SettingTimeUnitCode() + ", coefficient " + settings.SettingTimeUnitCoeff());

const string layoutKey = "Example.OrderBatchGrid";
// The default is written only when the key reads back as "", so a rerun keeps whatever layout is
// already stored under it.
if (ClientLayoutController.GetClientLayout(layoutKey) == "")
    ClientLayoutController.SetClientLayout(layoutKey, ClientLayoutController.DEFAULT_ORDERBATCH_LAYOUT);
// Only the length is printed, because a layout string is too long to show.
Console.WriteLine("Layout saved:     " + ClientLayoutController.GetClientLayout(layoutKey).Length + " characters");

// The plant: a site, a department, an operator station and its production place.
var suffix = DateTime.Now.ToString("HHmmss");
int siteId = 0;
// siteId starts at 0 and is filled through ref; the department insert below needs it.
SiteController.Add(new SiteController.SiteEntity { Name = "Plant " + suffix, Color = Color.SteelBlue, TimeZone = TimeZoneInfo.Utc }, ref siteId);
// The department id this returns becomes the parent of the operator station.
int deptId = DepartmentController.Insert("Pressing " + suffix, siteId, 0, -1, 0);
// The station is set to MultipleOrderState.Single, counts in "pcs", and gets the code "PL-" plus
// the suffix.
int osId = OperatorStationController.Insert("Press line " + suffix, deptId, "", 0, -1, "", null, false, false, false, null,
    MultipleOrderState.Single, false, "pcs", "PL-" + suffix, false);
// ppId is used later for the stops, the coded occasion and the logbook note.
int ppId = ProdPlaceController.Insert("Press 1", osId, "", -1, "", "", 85, 2, 0, 90, 80, 95, 0, 0, 0, 0, 0, 0, 0, 120, 300);
Console.WriteLine($"Site {siteId}, department {deptId}, station {osId}, production place {ppId}");

// A downtime type in its group, and a scrap type.
int groupId = 0;
// groupId is filled through ref and then placed in the downtime type's parameters.
DowntimeTypeController.InsertDTTypeGroup(ref groupId, "Mechanical " + suffix, "", 255, 1);
int dtTypeId = DowntimeTypeController.InsertDTType(new DowntimeTypeController.DTTypeParameters
    { DTTypeName = "Tool change " + suffix, DTTypeGroup_Id = groupId, TerminalPoint = true, ERPCode = "" });
int scrapTypeId = ScrapTypeController.InsertScrapType(new ScrapTypeController.ScrapTypeParameters { Name = "Cracks " + suffix, TerminalPoint = true });
Console.WriteLine($"Downtime type {dtTypeId} (group {groupId}), scrap type {scrapTypeId}");

// An order, and a material batch in stock for it (as the ERP import would write them).
var order = new OrderParameters { OperatorStationId = osId, OrderNumber = "ORD-" + suffix, ProductNumber = "ART-100",
    ProductDescription = "Bracket", EstimatedAmount = 500, GoalCycleTime = 6 };
string error = null;
// The initializer sets no OrderId, so the order.OrderId read below comes from this ref call.
OrderController.ChangeOrderCommonFields(ref order, ref error);
var db = new DatabaseClient();
// One batch inserts the material, keeps its id in @m, and links it to the order as sequence 1. It
// then adds a batch of 1000 with 1000 left, using the material number as barcode. The final SELECT
// returns the batch's id, because that batch is the last insert.
int materialBatchId = db.GetValue<int>(
    "INSERT INTO Material (MaterialNo) VALUES (@no); SET @m = LAST_INSERT_ID(); " +
    "INSERT INTO Orders_Material (Order_Id, SequenceNumber, Material_Id) VALUES (@order, 1, @m); " +
    "INSERT INTO MaterialBatch (Material_Id, Barcode, Amount, BatchLeft, Created) VALUES (@m, @no, 1000, 1000, NOW()); " +
    "SELECT LAST_INSERT_ID()",
    new() { new SqlParameter("@no", "STEEL-" + suffix), new SqlParameter("@order", order.OrderId) }, CommandType.Text);
Console.WriteLine($"Order {order.OrderId} ({order.OrderNumber}), material batch {materialBatchId}");

// Production: start the order with the material batch, report an amount and a scrap.
var start = SystemClock.Instance.GetCurrentInstant().InUtc().Minus(Duration.FromHours(2));
// The batch id is passed as text.
MaterialBatchController.StartOrder(start, order.OrderId, materialBatchId.ToString(), 0, 0);
var active = OrderController.GetActiveOrderForOs(osId);
Console.WriteLine($"Active order on the station: {active["Order_No"]} ({active["Article_No"]}, {active["EstimatedAmount"]} planned)");
// This reports 240 pieces at start plus 60 minutes.
ReportAmountController.InsertToOrderReport(start.Plus(Duration.FromHours(1)), order.OrderId, 0, 240, 0, "First pallet", "Anna");
// Six pieces are scrapped at start plus 70 minutes, and the same instant is used for all three
// times.
ScrapController.Insert(new ScrapController.ScrapParameters { OrderId = order.OrderId, Amount = 6, ScrapTypeId = scrapTypeId,
    PUTime = start.Plus(Duration.FromMinutes(70)), ScrapTime = start.Plus(Duration.FromMinutes(70)), DateTimeNow = start.Plus(Duration.FromMinutes(70)), UserId = "0" });
var amounts = ReportAmountController.GetScrappedAndReportedUntilNowByOrderId(order.OrderId).Rows[0];
Console.WriteLine($"Reported so far: {amounts["ReportedApprovedAmount"]} approved; scrap registered: {amounts["ScrappedAmount"]}");

// Downtime: a manual stop on the place, coded, then divided at its middle.
var stopBegin = start.Plus(Duration.FromMinutes(80)).ToDateTimeUnspecified();
DTOController.DtoPauseCeaseStartStop(ppId, stopBegin, false, dtTypeId);
// The occasion id is read between the two calls from the station's ongoing occasions. Rows[0]
// throws when there are none.
int dtoId = (int)DTOController.GetOngoingDTOccasionsForOS(osId).Rows[0]["DTOccasion_Id"];
DTOController.DtoPauseCeaseStartStop(ppId, stopBegin.AddMinutes(20), true, dtTypeId);
var occasion = DTOController.GetDTOByID(dtoId, "en-US");
// The occasion's own begin, end and Updated values, read just before, are passed back unchanged
// with the type and texts.
DTOController.CodeDTO(dtoId, dtTypeId, ppId, "Worn punch", "Check tool wear weekly", occasion.BeginTime, occasion.EndTime,
    occasion.Updated, 0, 0, DateTime.Now);
// The occasion is read again, so the printed line shows the coded type and notes.
occasion = DTOController.GetDTOByID(dtoId, "en-US");
Console.WriteLine($"Occasion {dtoId}: {occasion.BeginTime:HH:mm}-{occasion.EndTime:HH:mm} {occasion.DTTypeName}, \"{occasion.Notes}\"");
int firstId = 0, secondId = 0;
// The stop ran from start plus 80 to start plus 100 minutes; the two times passed here are start
// plus 90 and start plus 120. The two new ids come back through ref.
DTOController.DivideDTO(dtoId, start.Plus(Duration.FromMinutes(90)), start.Plus(Duration.FromHours(2)), dtTypeId, dtTypeId,
    "Punch removed", "Punch replaced", "", "", ref firstId, ref secondId, order.OrderNumber, 0);
foreach (var id in new[] { firstId, secondId })
{
    // Each part is read back by its id to print its times and note.
    var part = DTOController.GetDTOByID(id, "en-US");
    Console.WriteLine($"  divided into {id}: {part.BeginTime:HH:mm}-{part.EndTime:HH:mm} \"{part.Notes}\"");
}

// A logbook note for the station's teams.
int noteId = LogbookController.InsertNote(DateTime.Now, "Press 1 tool changed, watch the first parts.", "Anna",
    TeamAction.AllTeams, osId.ToString(), false, ppId.ToString());
// The note is read back by the id that InsertNote returned.
Console.WriteLine($"Logbook note {noteId}: {LogbookController.GetNoteById(noteId).Rows[0]["Text"]}");
