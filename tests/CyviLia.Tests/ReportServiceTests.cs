/*
 * Checks the mobile report service and the profit report service against one seeded database, and
 * the text formatters that print each report at width 32. SeedAsync builds the menu, runs
 * migrations, saves a purchase invoice and writes four tickets with their orders and payments.
 * Most tests load a report for Day to Day+1 and compare its rows and totals with numbers worked
 * out from the seed. Printed checks only that each fragment appears somewhere in the text.
 */
using CyviLia.App.Models;
using CyviLia.App.Services;
using static CyviLia.App.Services.MobileReportPrintFormatter;

namespace CyviLia.Tests;

public sealed class ReportServiceTests
{
    /// <summary>
    /// Day is midnight, so T2 at exactly Day falls inside the day's range, and T4 at Day+1 falls
    /// outside it.
    /// </summary>
    private static readonly DateTime Day = new(2025, 3, 1);

    /// <summary>
    /// Day's tickets: T1 closed at 10:00 on Masa 1 (Cay 2 x 2, Dolma 1 x 9, a refunded Dolma; paid Nagd 10 and 3 by
    /// the Kart type), T2 closed at midnight (Dolma 2 x 9, a gifted Cay; Nagd 18), T3 open at 20:00 (Cay 2 x 2, 4 due).
    /// T4 is at the next midnight (Dolma 5 x 9, a refunded Cay; Kart 45). Cay was bought 3 at 1.00 and 1 at 2.00.
    /// </summary>
    private static async Task<PosDatabase> SeedAsync()
    {
        var db = new PosDatabase();
        var (_, _, cay, dolma) = MenuRepositoryTests.Seed(db);
        // Migration runs after the menu seed and before the invoice and payment rows are written.
        await new DatabaseMigrationService(db.Settings).MigrateAsync(default);
        await new PurchaseInvoiceRepository(db.Settings).SaveInvoiceAsync(new(null, PurchaseInvoiceKind.SoldProduct, "Azersun", Day.AddDays(-3),
            [new(cay, "Cay", 3m, 2m, 1m, true), new(cay, "Cay", 1m, 2m, 2m, true)]), default);
        var kart = db.Insert("PaymentTypes", new { Name = "Kart" });
        // refund and gift are order-state JSON values; each order's states are compared with
        // refund to set DecreaseInventory.
        var refund = SambaOrderStateJson.SetState(null, SambaOrderStates.StateName, SambaOrderStates.Refund, Day);
        var gift = SambaOrderStateJson.SetState(null, SambaOrderStates.StateName, SambaOrderStates.Gift, Day);
        int Ticket(string number, DateTime date, bool closed, decimal remaining, params (int Item, decimal Quantity, string? States)[] orders)
        {
            var id = db.Insert("Tickets", new { TicketNumber = number, Date = date, IsClosed = closed, RemainingAmount = remaining });
            foreach (var (item, quantity, states) in orders)
            {
                // An order with no state is priced; refunded and gifted orders are not, and only
                // refunded ones stop decreasing inventory. LastUpdateDateTime, 30 minutes after
                // the ticket, is the time the simple report prints, such as 10:30 and 00:30.
                db.Insert("Orders", new
                {
                    TicketId = id, MenuItemId = item, MenuItemName = item == cay ? "Cay" : "Dolma", PortionName = "Normal", Price = item == cay ? 2m : 9m,
                    Quantity = quantity, CalculatePrice = states is null, DecreaseInventory = states != refund, OrderStates = states, LastUpdateDateTime = date.AddMinutes(30),
                });
            }

            return id;
        }

        var t1 = Ticket("T1", Day.AddHours(10), true, 0m, (cay, 2m, null), (dolma, 1m, null), (dolma, 1m, refund));
        // This link gives T1 its table name "Masa 1"; the other tickets have none, so the simple
        // report shows only "#T2" for T2.
        db.Insert("TicketEntities", new { Ticket_Id = t1, EntityTypeId = db.Insert("EntityTypes", new { EntityName = "Table" }), EntityName = "Masa 1" });
        db.Insert("Payments", new { TicketId = t1, Name = "Nagd", Amount = 10m });
        // This payment has a PaymentTypeId and no Name, so it is grouped under its type, "Kart".
        db.Insert("Payments", new { TicketId = t1, PaymentTypeId = kart, Amount = 3m });
        db.Insert("Payments", new { TicketId = Ticket("T2", Day, true, 0m, (dolma, 2m, null), (cay, 1m, gift)), Name = "Nagd", Amount = 18m });
        Ticket("T3", Day.AddHours(20), false, 4m, (cay, 2m, null));
        db.Insert("Payments", new { TicketId = Ticket("T4", Day.AddDays(1), true, 0m, (dolma, 5m, null), (cay, 1m, refund)), Name = "Kart", Amount = 45m });
        return db;
    }

    private static void Printed(string text, params string[] parts) => Assert.All(parts, part => Assert.Contains(part, text));

    [Fact]
    public async Task DayEndCountsTicketsSalesByGroupAndPaymentsWithTheirShare()
    {
        using var db = await SeedAsync();

        var report = await new MobileReportService(db.Settings).LoadDayEndReportAsync(Day, Day.AddDays(1), default);

        // Sales are T1's 4 + 9, T2's 18 and T3's 4, which makes 35, with gifts and refunds adding
        // nothing. Payments are 10 + 3 + 18 = 31, and the 4 remaining is T3's, the one open
        // ticket.
        Assert.Equal((3, 2, 1, 35m, 31m, 4m), (report.TicketCount, report.ClosedTicketCount, report.OpenTicketCount, report.SalesTotal, report.PaymentTotal, report.RemainingTotal));
        // Ickiler is Cay, 4 from T1 and 4 from T3, which makes 8; Yemekler is Dolma, 9 + 18 = 27.
        Assert.Equal([new("Ickiler", 8m, null), new("Yemekler", 27m, null)], report.SalesRows);
        // Each share is the amount over the payment total as a percentage with two decimals: 3/31
        // gives 9.68 and 28/31 gives 90.32.
        Assert.Equal([new("Kart", 3m, 9.68m), new("Nagd", 28m, 90.32m)], report.RevenueRows);
        Printed(FormatDayEnd(report, Day, Day, 32), "  Yemekler", "27.00", "35.00", "  Nagd (90.32%)", "28.00", "31.00");
    }

    [Fact]
    public async Task ProductSalesCountGiftsAsSoldWithoutEarningAndLeaveRefundsOut()
    {
        using var db = await SeedAsync();

        var report = await new MobileReportService(db.Settings).LoadProductSalesReportAsync(Day, Day.AddDays(1), default);

        // Cay counts 2 + 1 gifted + 2 = 5, but the gift earns nothing, so its amount is 8. Dolma
        // counts 1 + 2 = 3, because the refunded one is left out.
        Assert.Equal([new("Cay", "Normal", 5m, 8m), new("Dolma", "Normal", 3m, 27m)], report.Rows);
        Assert.Equal((8m, 35m), (report.TotalQuantity, report.TotalAmount));
        Printed(FormatProductSales(report, Day, Day, 32), "  5 Normal", "  3 Normal", "27.00", "35.00");
    }

    [Fact]
    public async Task CashGroupsPaymentsByTheirNameOrPaymentType()
    {
        using var db = await SeedAsync();

        var report = await new MobileReportService(db.Settings).LoadCashReportAsync(Day, Day.AddDays(1), default);

        Assert.Equal([new("Kart", 1, 3m), new("Nagd", 2, 28m)], report.Rows);
        Assert.Equal(31m, report.TotalAmount);
        Printed(FormatCash(report, Day, Day, 32), "  1 odenis", "  2 odenis", "28.00", "31.00");
        // A name that leaves room for exactly one space still gets its amount.
        var name = new string('K', 32 - 1 - 3m.ToString("0.00").Length);
        Printed(FormatCash(report with { Rows = [new(name, 1, 3m)] }, Day, Day, 32), name + " " + 3m.ToString("0.00"));
    }

    [Fact]
    public async Task SimpleReportListsRefundsAndGiftsWithTheirCountsAndTotals()
    {
        using var db = await SeedAsync();

        var report = await new MobileReportService(db.Settings).LoadSimpleReportAsync(Day, Day.AddDays(1), default);

        // T4's refunded Cay lies outside the range, so only T1's refund and T2's gift are listed,
        // each with its price value of 9 and 2.
        Assert.Equal([new("Dolma", "Masa 1 #T1", "Iade 01.03 10:30", 1m, 9m), new("Cay", "#T2", "Ikram 01.03 00:30", 1m, 2m)], report.Rows);
        Assert.Equal([1m, 9m, 1m, 2m], report.Metrics.Select(m => m.Value));
        Printed(FormatSimple(report, Day, Day, 32), "Masa 1 #T1 | Iade 01.03 10:30", "Iade cemi", "9.00", "Ikram sayi", "  Miqdar: 1");
    }

    [Fact]
    public async Task ProfitWeighsPurchasePricesByQuantityAndCostsANeverBoughtProductNothing()
    {
        using var db = await SeedAsync();

        var report = await new ProfitReportService(db.Settings).LoadProfitReportAsync(Day, Day.AddDays(1), default);

        // Cay: 5 at (3 x 1 + 1 x 2) / 4 = 1.25 cost 6.25 against sales 8.
        Assert.Equal([new("Ickiler", "Cay", 5m, 6.25m, 8m, 1.75m, 28m), new("Yemekler", "Dolma", 3m, 0m, 27m, 27m, 0m)], report.Rows);
        // Total profit is 1.75 + 27 = 28.75, and 28.75 over the 6.25 cost gives 460%.
        Printed(FormatProfit(report, Day, Day, 32), "6.25", "1.75 (28%)", "28.75", "Menfeet faizi", "460%");
    }

    [Fact]
    public async Task RangeTakesATicketAtItsStartButNotAtItsEndAndAnEmptyRangeGivesZeros()
    {
        using var db = await SeedAsync();
        var service = new MobileReportService(db.Settings);

        // The end is exclusive, so T1 at 10:00 is left out and only T2 counts, with 18 sold and 18
        // paid.
        var morning = await service.LoadDayEndReportAsync(Day, Day.AddHours(10), default);
        // T4 at the next midnight is the start of this range, so its Kart 45 is counted.
        var nextDay = await service.LoadCashReportAsync(Day.AddDays(1), Day.AddDays(2), default);
        var (start, end) = (Day.AddDays(5), Day.AddDays(6));

        Assert.Equal((1, 18m, 18m), (morning.TicketCount, morning.SalesTotal, morning.PaymentTotal));
        Assert.Equal([new("Kart", 1, 45m)], nextDay.Rows);
        var dayEnd = await service.LoadDayEndReportAsync(start, end, default);
        Assert.Equal((0, 0, 0m, 0m, 0m), (dayEnd.TicketCount, dayEnd.SalesRows.Count + dayEnd.RevenueRows.Count, dayEnd.SalesTotal, dayEnd.PaymentTotal, dayEnd.RemainingTotal));
        var sales = await service.LoadProductSalesReportAsync(start, end, default);
        var cash = await service.LoadCashReportAsync(start, end, default);
        var simple = await service.LoadSimpleReportAsync(start, end, default);
        var profit = await new ProfitReportService(db.Settings).LoadProfitReportAsync(start, end, default);
        Assert.Equal((0, 0m, 0, 0m, 0, 0m, 0, 0m), (sales.Rows.Count, sales.TotalAmount, cash.Rows.Count, cash.TotalAmount,
            simple.Rows.Count, simple.Metrics.Sum(m => m.Value), profit.Rows.Count, profit.TotalProfit));
    }
}
