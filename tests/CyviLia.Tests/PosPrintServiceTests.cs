/*
 * Checks PosPrintService on one seeded ticket with three orders: kitchen orders split across
 * printers by menu group, bill printing and the print job chosen for it, refunded and closed
 * tickets, report text fitted to the printer width, waiter bill locking and unlocking, and the
 * errors when the POS folder is unset or lacks the print DLLs. Every test builds its own Pos, with
 * a separate database, POS folder and local settings file. Printed output is read back per printer
 * through PosFolder.PrintedLines.
 */
using CyviLia.App.Models;
using CyviLia.App.Services;

namespace CyviLia.Tests;

public class PosPrintServiceTests
{
    /// <summary>
    /// Kebab, Cay and Salat hold order ids. TableStateId is the EntityStateValues row of the
    /// ticket's table.
    /// </summary>
    private sealed record Pos(PosDatabase Db, PosFolder Folder, PosPrintService Service, int TicketId, int TableStateId, int Kebab, int Cay, int Salat) : IDisposable
    {
        /// <summary>
        /// withDlls false leaves the print DLLs out of the folder. folderSet false saves an empty
        /// SambaPosDirectory.
        /// </summary>
        public static Pos Create(bool withDlls = true, bool folderSet = true)
        {
            var db = new PosDatabase();
            var folder = new PosFolder(withDlls);
            // The settings file lives in the database folder, so disposing the database also
            // removes it.
            var store = new LocalServiceSettingsStore(Path.Combine(db.Folder, "local-service-settings.json"));
            store.Save(new LocalServiceSettings { SambaPosDirectory = folderSet ? folder.Path : string.Empty });
            var service = new PosPrintService(db.Settings, new SambaRealtimeNotifier(), new AgentLogService(Path.Combine(db.Folder, "logs")), store);
            var now = DateTime.Now;
            // Printer widths are 48 for Kassa, 42 for Metbex and 32 for Bar. The report test
            // checks that lines fit the 48.
            int Printer(string name, int width) => db.Insert("Printers", new { Name = name, ShareName = name, PrinterType = 0, CodePage = 857, CharsPerLine = width, PageHeight = 0 });
            int Template(string name, string text) => db.Insert("PrinterTemplates", new { Name = name, Template = text, MergeLines = false });
            // SortOrder copies WhatToPrint, so the bill job (0) sorts before the kitchen job (1).
            int Job(string name, int whatToPrint) => db.Insert("PrintJobs", new { Name = name, WhatToPrint = whatToPrint, ExcludeTax = false, UseForPaidTickets = false, SortOrder = whatToPrint });
            void Map(int job, string group, int printer, int template) => db.Insert("PrinterMaps", new { PrintJobId = job, MenuItemGroupCode = group, MenuItemId = 0, PrinterId = printer, PrinterTemplateId = template, TerminalId = 0, DepartmentId = 0, TicketTypeId = 0 });
            // One kitchen job is mapped twice, routing group Yemek to Metbex and group Ickiler to
            // Bar. The bill job matches every group through "*".
            var kitchenJob = Job("Metbex", 1);
            // The bill template contains {ORDER TAGS}, which the bill test expects to find in the
            // print log as an unrecognised tag.
            Map(Job("Hesab", 0), "*", Printer("Kassa", 48), Template("Hesab", "[LAYOUT]\n<T>HESAB {TICKET NO}\n{ORDERS}\n<F>=\n<J00>Cem|{TICKET TOTAL}\n{ORDER TAGS}\n[ORDERS]\n<J00>{QUANTITY} {NAME}|{TOTAL PRICE}"));
            Map(kitchenJob, "Yemek", Printer("Metbex", 42), Template("Metbex", "[LAYOUT]\n<T>METBEX {USER NAME}\nMasa: {ENTITY NAME:Masalar}\n{ORDERS}\n[ORDERS]\n- {QUANTITY} {NAME}"));
            // The Bar template has no [LAYOUT] header. Its {TABLE NAME} and {PORTION} print as
            // "Masa 5" and "Normal".
            Map(kitchenJob, "Ickiler", Printer("Bar", 32), Template("Bar", "BAR {TABLE NAME}\n{ORDERS}\n[ORDERS]\n{QUANTITY}x {NAME} {PORTION}"));
            var type = db.Insert("EntityTypes", new { Name = "Masalar", EntityName = "Masa" });
            var table = db.Insert("Entities", new { Name = "Masa 5", EntityTypeId = type });
            var state = db.Insert("EntityStateValues", new { EntityId = table, LastUpdateTime = now, EntityStates = SambaEntityStatus.BuildStateJson(SambaEntityStatus.NewOrders, now) });
            // Remaining amount and total are both 14: Kebab 8 + Cay 2 x 1 + Salat 4.
            var ticket = db.Insert("Tickets", new { TicketNumber = "105", Date = now, LastOrderDate = now, LastUpdateTime = now, IsClosed = false, IsLocked = false, RemainingAmount = 14m, TotalAmount = 14m, DepartmentId = 1, TicketTypeId = 1, TerminalId = 0, TicketStates = SambaTicketStatus.BuildStateJson(SambaTicketStatus.Unpaid, now) });
            db.Insert("TicketEntities", new { Ticket_Id = ticket, EntityTypeId = type, EntityId = table, EntityName = "Masa 5" });
            // Each order inserts its own MenuItems row carrying the group code. That code decides
            // which printer map the order matches.
            int Order(string name, string group, decimal price, decimal quantity) => db.Insert("Orders", new
            {
                TicketId = ticket, MenuItemId = db.Insert("MenuItems", new { Name = name, GroupCode = group }), MenuItemName = name, PortionName = "Normal", Price = price, Quantity = quantity,
                PortionCount = 1, CalculatePrice = true, DecreaseInventory = true, OrderNumber = 1, CreatingUserName = "Aysel", CreatedDateTime = now, LastUpdateDateTime = now,
            });
            return new Pos(db, folder, service, ticket, state, Order("Kebab", "Yemek", 8m, 1m), Order("Cay", "Ickiler", 1m, 2m), Order("Salat", "Yemek", 4m, 1m));
        }

        public void Dispose()
        {
            Folder.Dispose();
            Db.Dispose();
        }
    }

    [Fact]
    public async Task KitchenOrdersPrintOnTheirMapsPrintersWithTheirTemplates()
    {
        using var pos = Pos.Create();

        // Salat is not in the list, so only Kebab (to Metbex) and Cay (to Bar) print. {USER NAME}
        // shows the name passed in, Rauf, not the order creator.
        await pos.Service.PrintKitchenOrdersAsync(pos.TicketId, "Rauf", [pos.Kebab, pos.Cay], CancellationToken.None);

        Assert.Equal(["<T>METBEX Rauf", "Masa: Masa 5", "- 1 Kebab"], pos.Folder.PrintedLines("Metbex"));
        Assert.Equal(["BAR Masa 5", "2x Cay Normal"], pos.Folder.PrintedLines("Bar"));
        Assert.Empty(pos.Folder.PrintedLines("Kassa"));

        await using var connection = new Microsoft.Data.SqlClient.SqlConnection(pos.Db.Settings.Read().ConnectionString);
        await connection.OpenAsync();
        // The call returns true, and afterwards exactly one OM_PrintJob row is named Metbex.
        Assert.True(await pos.Service.EnsureKitchenPrintQueueAsync(connection, "Metbex", CancellationToken.None));
        Assert.Equal(1, pos.Db.Scalar<int>("SELECT COUNT(*) FROM OM_PrintJob WHERE PrintJobName = 'Metbex'"));
    }

    [Fact]
    public async Task TicketBillPrintsEveryOrderOnTheBillPrinterAndReportsUnknownTags()
    {
        using var pos = Pos.Create();

        await pos.Service.PrintTicketAsync(pos.TicketId, CancellationToken.None);

        // The [ORDERS] lines replace {ORDORDERS} in order of insertion, and totals show two
        // decimals. The {ORDER TAGS} line prints nothing.
        Assert.Equal(["<T>HESAB 105", "<J00>1 Kebab|8.00", "<J00>2 Cay|2.00", "<J00>1 Salat|4.00", "<F>=", "<J00>Cem|14.00"], pos.Folder.PrintedLines("Kassa"));
        Assert.Contains("{ORDER TAGS}", File.ReadAllText(Directory.GetFiles(Path.Combine(pos.Db.Folder, "logs", "print")).Single()));

        // The print job that the POS's rules name for the bill comes before the fallback.
        var job = pos.Db.Insert("PrintJobs", new { Name = "Adisyon", WhatToPrint = 0, SortOrder = 9 });
        // Template id 1 is used for the new map. The final check expects Kassa2's output to equal
        // Kassa's.
        pos.Db.Insert("PrinterMaps", new { PrintJobId = job, MenuItemGroupCode = "*", MenuItemId = 0, PrinterId = pos.Db.Insert("Printers", new { Name = "Kassa2", PrinterType = 0 }), PrinterTemplateId = 1 });
        // The rule's action has a [:PrintJobName] parameter, and the container fills it with
        // Adisyon. The next bill print should use that job instead of the Hesab fallback.
        var rule = pos.Db.Insert("AppRules", new { Name = "Hesab", EventName = "AutomationCommandExecuted", SortOrder = 0 });
        var action = pos.Db.Insert("AppActions", new { Name = "Cap", ActionType = "ExecutePrintJob", Parameter = "{\"PrintJobName\":\"[:PrintJobName]\"}" });
        pos.Db.Insert("ActionContainers", new { AppRuleId = rule, AppActionId = action, ParameterValues = "PrintJobName=Adisyon", SortOrder = 0 });
        await pos.Service.PrintTicketAsync(pos.TicketId, CancellationToken.None);

        // Kassa still holds only the first bill, which shows the second print went to Kassa2
        // alone.
        Assert.Equal(pos.Folder.PrintedLines("Kassa"), pos.Folder.PrintedLines("Kassa2"));
    }

    [Fact]
    public async Task AClosedTicketWhoseOrdersWereRefundedStillPrintsItsBillButNothingInTheKitchen()
    {
        using var pos = Pos.Create();
        // Every order gets the refund state, and the ticket is closed with zero amounts.
        pos.Db.Execute("UPDATE Orders SET OrderStates = @states", new { states = SambaOrderStateJson.SetState(null, SambaOrderStates.StateName, SambaOrderStates.Refund, DateTime.Now) });
        pos.Db.Execute("UPDATE Tickets SET IsClosed = 1, TotalAmount = 0, RemainingAmount = 0");

        await pos.Service.PrintTicketAsync(pos.TicketId, CancellationToken.None);
        await pos.Service.PrintKitchenOrdersAsync(pos.TicketId, "Rauf", [pos.Kebab], CancellationToken.None);

        // The bill prints its header and footer with no order lines and a total of 0.00. The
        // refunded Kebab prints nothing in the kitchen.
        Assert.Equal(["<T>HESAB 105", "<F>=", "<J00>Cem|0.00"], pos.Folder.PrintedLines("Kassa"));
        Assert.Empty(pos.Folder.PrintedLines("Metbex"));
    }

    [Fact]
    public async Task ReportTextPrintsOnTheBillPrinterAtItsWidth()
    {
        using var pos = Pos.Create();
        var report = new MobileCashReport(DateTime.Today, DateTime.Today, [new MobileCashReportRow("Nagd", 3, 42.5m)], 42.5m);

        // PrintAsync hands the bill printer's width to the formatter, so the text is laid out for
        // 48 characters.
        await pos.Service.PrintAsync(width => MobileReportPrintFormatter.FormatCash(report, DateTime.Today, DateTime.Today, width), CancellationToken.None);

        var lines = pos.Folder.PrintedLines("Kassa");
        // The cash total line is padded to exactly 48 characters, with the amount at the right
        // edge.
        Assert.Contains(lines, line => line.StartsWith("Kassa cemi") && line.EndsWith("42.50") && line.Length == 48);
        Assert.All(lines, line => Assert.True(line.Length <= 48));
    }

    [Fact]
    public async Task WaiterBillLocksTheTicketAndMarksTheTableUntilUnlocked()
    {
        // Read returns the IsLocked column, the locked or open state parsed from TicketStates, and
        // the table's state name.
        using var pos = Pos.Create();
        (bool, string, string) Read() => (
            pos.Db.Scalar<bool>("SELECT IsLocked FROM Tickets WHERE Id = @id", new { id = pos.TicketId }),
            SambaTicketStatus.IsLocked(pos.Db.Scalar<string>("SELECT TicketStates FROM Tickets WHERE Id = @id", new { id = pos.TicketId })) ? "locked" : "open",
            SambaEntityStatus.Parse(pos.Db.Scalar<string>("SELECT EntityStates FROM EntityStateValues WHERE Id = @id", new { id = pos.TableStateId })).Name);

        await pos.Service.PrintWaiterBillAsync(pos.TicketId, "Rauf", [pos.Kebab, pos.Salat], CancellationToken.None);
        var locked = Read();
        await pos.Service.UnlockWaiterTicketAsync(pos.TicketId, "Rauf", CancellationToken.None);
        var unlocked = Read();
        // A ticket left with nothing live no longer holds its table.
        await pos.Service.PrintWaiterBillAsync(pos.TicketId, "Rauf", [], CancellationToken.None);
        pos.Db.Execute("UPDATE Orders SET Quantity = 0");
        pos.Db.Execute("UPDATE Tickets SET RemainingAmount = 0");
        await pos.Service.UnlockWaiterTicketAsync(pos.TicketId, "Rauf", CancellationToken.None);

        // Only the two chosen orders print, but the total line shows the full ticket total of
        // 14.00, not the 12 they add up to.
        Assert.Equal(["<T>HESAB 105", "<J00>1 Kebab|8.00", "<J00>1 Salat|4.00", "<F>=", "<J00>Cem|14.00"], pos.Folder.PrintedLines("Kassa")[..5]);
        Assert.Equal((true, "locked", SambaEntityStatus.BillRequested), locked);
        Assert.Equal((false, "open", SambaEntityStatus.NewOrders), unlocked);
        Assert.Equal((false, "open", SambaEntityStatus.Available), Read());
    }

    [Fact]
    public async Task PrintingFailsWithTheReasonWhenThePosFolderIsUnsetOrLacksTheDlls()
    {
        using var unset = Pos.Create(folderSet: false);
        using var noDlls = Pos.Create(withDlls: false);

        var unsetError = await Assert.ThrowsAsync<InvalidOperationException>(() => unset.Service.PrintTicketAsync(unset.TicketId, CancellationToken.None));
        var noDllsError = await Assert.ThrowsAsync<InvalidOperationException>(() => noDlls.Service.PrintWaiterBillAsync(noDlls.TicketId, "Rauf", [], CancellationToken.None));

        Assert.Contains("SambaPOS qovlugu secilmeyib", unsetError.Message);
        Assert.Contains("print DLL files were not found", noDllsError.Message);
        // The failed waiter bill leaves the ticket's IsLocked column false.
        Assert.False(noDlls.Db.Scalar<bool>("SELECT IsLocked FROM Tickets WHERE Id = @id", new { id = noDlls.TicketId }));
    }
}
