using CyviLia.App.Models;
using static CyviLia.App.Services.MobileReportService;
using static CyviLia.App.Services.PosSql;

namespace CyviLia.App.Services;

/// <summary>
/// Sold quantity and sales per product as MobileReportService counts them. A unit costs the product's
/// average UnitPrice over all its sold-product purchase invoice lines, whatever their date, weighted by
/// quantity (SUM(Quantity × UnitPrice) / SUM(Quantity)); a product never bought costs 0.
/// </summary>
public sealed class ProfitReportService(ISambaSettingsService settingsService) : IProfitReportService
{
    public async Task<ProfitReport> LoadProfitReportAsync(DateTime startDate, DateTime endDateExclusive, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken);
        var unitCosts = (await db.QueryAsync($@"SELECT l.MenuItemId, SUM(l.Quantity * l.UnitPrice), SUM(l.Quantity)
FROM {PurchaseInvoiceRepository.Lines}
WHERE i.Kind = @kind AND l.MenuItemId IS NOT NULL
GROUP BY l.MenuItemId;", static r => KeyValuePair.Create(r.GetInt32(0), r.GetDecimal(2) == 0m ? 0m : r.GetDecimal(1) / r.GetDecimal(2)),
            P("@kind", (int)PurchaseInvoiceKind.SoldProduct))).ToDictionary();
        var rows = await db.QueryAsync($@"SELECT o.MenuItemId, COALESCE(mi.GroupCode, N''), COALESCE(o.MenuItemName, N''), SUM(o.Quantity), {Sales}
FROM {OrdersOfTickets} LEFT JOIN MenuItems mi ON mi.Id = o.MenuItemId
WHERE {InRange} AND {SambaTicketSql.ActiveOrderPredicate("o")}
GROUP BY o.MenuItemId, mi.GroupCode, o.MenuItemName
ORDER BY mi.GroupCode, o.MenuItemName;", r =>
        {
            var (quantity, sales) = (r.GetDecimal(3), r.GetDecimal(4));
            var cost = Math.Round(quantity * unitCosts.GetValueOrDefault(r.GetInt32(0)), 2);
            var profit = sales - cost;
            return new ProfitReportRow(r.GetString(1), r.GetString(2), quantity, cost, sales, profit, cost == 0m ? 0m : profit * 100m / cost);
        }, Range(startDate, endDateExclusive));
        return new ProfitReport(startDate, endDateExclusive, rows);
    }
}
