/*
 * Builds the phone app's day-end, product sales, cash, and refund and gift reports from the POS
 * database for a half-open date range. Each public method opens its own connection through PosSql,
 * runs parameterised queries assembled from the shared SQL fragments below, and shapes the rows
 * into report records. The day-end and cash reports take their payment rows from the same
 * LoadPaymentsAsync query. Range supplies the @start and @end parameters that InRange refers to,
 * so any query that embeds InRange must also pass Range.
 */
using CyviLia.App.Models;
using Microsoft.Data.SqlClient;
using static CyviLia.App.Services.PosSql;

namespace CyviLia.App.Services;

/// <summary>
/// Reports over the tickets whose Date is in the range, as TicketHistoryRepository takes it. A live order
/// (SambaTicketSql.ActiveOrderPredicate) always counts its quantity, and its Price × Quantity only when it
/// calculates price, so a gift is sold without earning.
/// </summary>
public sealed class MobileReportService(ISambaSettingsService settingsService) : IMobileReportService
{
    internal const string OrdersOfTickets = "Orders o JOIN Tickets t ON t.Id = o.TicketId";
    /// <summary>
    /// The range is half-open: a ticket dated exactly at the end belongs to the next period, so
    /// back-to-back day ranges never count a ticket twice.
    /// </summary>
    internal const string InRange = "t.Date >= @start AND t.Date < @end";
    /// <summary>
    /// An order with CalculatePrice 0 adds 0. For example, 2 × 5.00 priced plus 1 × 3.00 unpriced
    /// gives 10.00. COALESCE turns the NULL sum of a group with no rows into 0.
    /// </summary>
    internal const string Sales = "COALESCE(SUM(CASE WHEN o.CalculatePrice = 1 THEN o.Price * o.Quantity ELSE 0 END), 0)";

    internal static SqlParameter[] Range(DateTime startDate, DateTime endDateExclusive) => [P("@start", startDate), P("@end", endDateExclusive)];

    public async Task<MobileDayEndReport> LoadDayEndReportAsync(DateTime startDate, DateTime endDateExclusive, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken);
        // Returns a single row: the number of tickets in range, the number closed, and the unpaid
        // remainder. The open count is worked out below as count minus closed.
        var (count, closed, remaining) = (await db.QueryAsync($@"SELECT COUNT(*), COALESCE(SUM(CASE WHEN t.IsClosed = 1 THEN 1 ELSE 0 END), 0),
    COALESCE(SUM(t.RemainingAmount), 0)
FROM Tickets t WHERE {InRange};", static r => (r.GetInt32(0), r.GetInt32(1), r.GetDecimal(2)), Range(startDate, endDateExclusive)))[0];
        // Orders whose menu item is missing or has no group code are reported under an empty group
        // name because of the LEFT JOIN and COALESCE.
        var sales = await db.QueryAsync($@"SELECT COALESCE(mi.GroupCode, N''), {Sales}
FROM {OrdersOfTickets} LEFT JOIN MenuItems mi ON mi.Id = o.MenuItemId
WHERE {InRange} AND {SambaTicketSql.ActiveOrderPredicate("o")}
GROUP BY mi.GroupCode
ORDER BY mi.GroupCode;", static r => new MobileReportAmountRow(r.GetString(0), r.GetDecimal(1), null), Range(startDate, endDateExclusive));
        var payments = await LoadPaymentsAsync(db, startDate, endDateExclusive);
        var paymentTotal = payments.Sum(static p => p.TotalAmount);
        // Each payment row's share is its amount over the payment total, rounded to two places;
        // 30.00 of 120.00 gives 25.00. A zero total gives every row a 0 share instead of dividing
        // by zero.
        return new MobileDayEndReport(startDate, endDateExclusive, count, closed, count - closed, sales,
            payments.Select(p => new MobileReportAmountRow(p.PaymentType, p.TotalAmount,
                paymentTotal == 0m ? 0m : Math.Round(p.TotalAmount * 100m / paymentTotal, 2))).ToList(),
            sales.Sum(static s => s.Amount), paymentTotal, remaining);
    }

    public async Task<MobileProductSalesReport> LoadProductSalesReportAsync(DateTime startDate, DateTime endDateExclusive, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken);
        // Rows are grouped by the item and portion names stored on the order, so one item sold in
        // two portions gives two rows.
        var rows = await db.QueryAsync($@"SELECT COALESCE(o.MenuItemName, N''), COALESCE(o.PortionName, N''), SUM(o.Quantity), {Sales}
FROM {OrdersOfTickets}
WHERE {InRange} AND {SambaTicketSql.ActiveOrderPredicate("o")}
GROUP BY o.MenuItemName, o.PortionName
ORDER BY o.MenuItemName, o.PortionName;",
            static r => new MobileProductSalesRow(r.GetString(0), r.GetString(1), r.GetDecimal(2), r.GetDecimal(3)), Range(startDate, endDateExclusive));
        return new MobileProductSalesReport(startDate, endDateExclusive, rows, rows.Sum(static r => r.Quantity), rows.Sum(static r => r.TotalAmount));
    }

    public async Task<MobileCashReport> LoadCashReportAsync(DateTime startDate, DateTime endDateExclusive, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken);
        var rows = await LoadPaymentsAsync(db, startDate, endDateExclusive);
        return new MobileCashReport(startDate, endDateExclusive, rows, rows.Sum(static r => r.TotalAmount));
    }

    /// <summary>
    /// Refunded orders are not live, so they are read here by their state, as OpenTablesRepository reads
    /// them; the time shown is the order's last update. Amounts are Price × Quantity.
    /// </summary>
    public async Task<MobileSimpleReport> LoadSimpleReportAsync(DateTime startDate, DateTime endDateExclusive, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken);
        // The LIKE patterns only narrow the rows to orders whose state text mentions a refund or a
        // gift. The JSON check in the loop decides which state each order really has.
        var orders = await db.QueryAsync($@"SELECT COALESCE(o.MenuItemName, N''), {OpenTablesRepository.TableNameSql("t")}, COALESCE(t.TicketNumber, N''),
    COALESCE(o.LastUpdateDateTime, t.Date), o.Quantity, o.Price, o.OrderStates
FROM {OrdersOfTickets}
WHERE {InRange} AND (o.OrderStates LIKE @refund OR o.OrderStates LIKE @gift)
ORDER BY o.LastUpdateDateTime, o.Id;",
            static r => (Product: r.GetString(0), Place: $"{r.GetString(1)} #{r.GetString(2)}".Trim(), Time: r.GetDateTime(3),
                Quantity: r.GetDecimal(4), Amount: r.GetDecimal(5) * r.GetDecimal(4), States: r.GetString(6)),
            [.. Range(startDate, endDateExclusive), P("@refund", $"%{SambaOrderStates.Refund}%"), P("@gift", $"%{SambaOrderStates.Gift}%")]);
        var rows = new List<MobileSimpleReportRow>();
        var metrics = new List<MobileSimpleReportMetric>();
        // An order holding both states appears once under each label and counts in both totals.
        // Each label always adds a count metric and a money metric, even when both are zero.
        foreach (var (state, label) in new[] { (SambaOrderStates.Refund, "Iade"), (SambaOrderStates.Gift, "Ikram") })
        {
            var stateOrders = orders.Where(o => SambaOrderStateJson.HasState(o.States, SambaOrderStates.StateName, state)).ToList();
            // Place joins the table name and ticket number, such as "T5 #102". The earlier Trim
            // turns a missing table name into just "#102".
            rows.AddRange(stateOrders.Select(o => new MobileSimpleReportRow(o.Product, o.Place, $"{label} {o.Time:dd.MM HH:mm}", o.Quantity, o.Amount)));
            metrics.Add(new($"{label} sayi", stateOrders.Count, "number"));
            metrics.Add(new($"{label} cemi", stateOrders.Sum(static o => o.Amount), "money"));
        }

        return new MobileSimpleReport(startDate, endDateExclusive, "IADE VE IKRAM HESABATI", metrics, rows);
    }

    /// <summary>
    /// Payments of the range's tickets by their own name, else their payment type's.
    /// </summary>
    private static Task<List<MobileCashReportRow>> LoadPaymentsAsync(PosSql db, DateTime startDate, DateTime endDateExclusive) =>
        db.QueryAsync($@"SELECT COALESCE(p.Name, pt.Name, N''), COUNT(*), COALESCE(SUM(p.Amount), 0)
FROM Payments p JOIN Tickets t ON t.Id = p.TicketId LEFT JOIN PaymentTypes pt ON pt.Id = p.PaymentTypeId
WHERE {InRange}
GROUP BY COALESCE(p.Name, pt.Name, N'')
ORDER BY COALESCE(p.Name, pt.Name, N'');",
            static r => new MobileCashReportRow(r.GetString(0), r.GetInt32(1), r.GetDecimal(2)), Range(startDate, endDateExclusive));
}
