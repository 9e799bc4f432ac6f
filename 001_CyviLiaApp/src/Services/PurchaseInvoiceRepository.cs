/*
 * Reads and writes purchase invoices and their lines, and builds the invoice summaries, purchase
 * report and remaining-stock report from them. Most methods open their own PosSql through the
 * settings service and dispose it before returning. Only saving and deleting ask for a
 * transaction, and they commit it at the end. The Lines join and the InRange filter are shared SQL
 * fragments, so queries that use them refer to lines as l and invoices as i.
 */
using CyviLia.App.Models;
using Microsoft.Data.SqlClient;
using static CyviLia.App.Services.PosSql;

namespace CyviLia.App.Services;

/// <summary>
/// Purchase invoices in the agent's own tables (DatabaseMigrationService); every date range here is
/// startDate &lt;= InvoiceDate &lt; endDate.
/// </summary>
public sealed class PurchaseInvoiceRepository(ISambaSettingsService settingsService) : IPurchaseInvoiceRepository
{
    /// <summary>
    /// ProfitReportService uses this join too; any query built on it must write its columns and
    /// filters with the aliases l and i.
    /// </summary>
    internal const string Lines = "dbo.CyviLia_PurchaseInvoiceLines l JOIN dbo.CyviLia_PurchaseInvoices i ON i.Id = l.InvoiceId";
    private const string InRange = "i.Kind = @kind AND (@start IS NULL OR i.InvoiceDate >= @start) AND (@end IS NULL OR i.InvoiceDate < @end)";

    /// <summary>
    /// The product choices come from the Samba menu snapshot, not from the invoice tables.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseProductOption>> LoadProductsAsync(CancellationToken cancellationToken) =>
        (await new SambaMenuRepository(settingsService).LoadSnapshotAsync(cancellationToken)).Products
            .Select(static product => new PurchaseProductOption(product.Id, product.Name, product.GroupCode, product.Price)).ToList();

    public async Task<IReadOnlyList<string>> LoadRawMaterialNamesAsync(CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken);
        // Names come only from raw material lines, each appearing once, in sorted order.
        return await db.QueryAsync($"SELECT DISTINCT l.ProductName FROM {Lines} WHERE i.Kind = @kind ORDER BY l.ProductName;",
            static r => r.GetString(0), P("@kind", (int)PurchaseInvoiceKind.RawMaterial));
    }

    /// <summary>
    /// The TOP (20) prefix goes in front of the select list; combined with the newest-first
    /// ordering, it keeps the 20 latest invoices.
    /// </summary>
    public Task<IReadOnlyList<PurchaseInvoiceSummary>> LoadRecentInvoicesAsync(PurchaseInvoiceKind kind, CancellationToken cancellationToken) =>
        LoadSummariesAsync("TOP (20) ", kind, null, null, cancellationToken);

    public Task<IReadOnlyList<PurchaseInvoiceSummary>> LoadAllInvoicesAsync(PurchaseInvoiceKind kind, CancellationToken cancellationToken) =>
        LoadSummariesAsync("", kind, null, null, cancellationToken);

    /// <summary>
    /// The total is summed in memory from the summaries rather than by a separate SQL total.
    /// </summary>
    public async Task<decimal> LoadInvoicesTotalAsync(PurchaseInvoiceKind kind, CancellationToken cancellationToken) =>
        (await LoadAllInvoicesAsync(kind, cancellationToken)).Sum(static i => i.TotalAmount);

    public Task<IReadOnlyList<PurchaseInvoiceSummary>> LoadInvoicesAsync(PurchaseInvoiceKind kind, DateTime startDate, DateTime endDate, CancellationToken cancellationToken) =>
        LoadSummariesAsync("", kind, startDate, endDate, cancellationToken);

    public async Task<decimal> LoadInvoicesTotalAsync(PurchaseInvoiceKind kind, DateTime startDate, DateTime endDate, CancellationToken cancellationToken) =>
        (await LoadInvoicesAsync(kind, startDate, endDate, cancellationToken)).Sum(static i => i.TotalAmount);

    public async Task<PurchaseInvoiceDetails?> LoadInvoiceAsync(int invoiceId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken);
        // The lines are read first; if the header query then finds no row, FirstOrDefault returns
        // null and the lines are dropped. A NULL MenuItemId becomes a null int through Value.
        var lines = await db.QueryAsync(@"SELECT Id, MenuItemId, ProductName, Quantity, SalePrice, UnitPrice, IncludeInRemainingReport
FROM dbo.CyviLia_PurchaseInvoiceLines WHERE InvoiceId = @id ORDER BY Id;",
            static r => new PurchaseInvoiceLineDetails(r.GetInt32(0), Value<int>(r, 1), r.GetString(2), r.GetDecimal(3), r.GetDecimal(4), r.GetDecimal(5), r.GetBoolean(6)),
            P("@id", invoiceId));
        return (await db.QueryAsync("SELECT Kind, FirmName, InvoiceDate FROM dbo.CyviLia_PurchaseInvoices WHERE Id = @id;",
            r => new PurchaseInvoiceDetails(invoiceId, (PurchaseInvoiceKind)r.GetInt32(0), r.GetString(1), r.GetDateTime(2), lines),
            P("@id", invoiceId))).FirstOrDefault();
    }

    /// <summary>
    /// A draft with an id replaces that invoice's header and lines.
    /// </summary>
    public async Task<int> SaveInvoiceAsync(PurchaseInvoiceDraft draft, CancellationToken cancellationToken)
    {
        // The firm name is trimmed before the check, so a name of only spaces is rejected; with no
        // lines, the lines message wins even when the name is empty too.
        var firmName = draft.FirmName?.Trim();
        if (string.IsNullOrEmpty(firmName) || draft.Lines.Count == 0)
        {
            throw new ArgumentException(draft.Lines.Count == 0 ? "Fakturada en azi bir setir olmalidir." : "Firma adi bos ola bilmez.");
        }

        await using var db = await OpenAsync(settingsService, cancellationToken, true);
        // The insert and the update share this one parameter array; @id is NULL for a new draft.
        SqlParameter[] header = [P("@kind", (int)draft.Kind), P("@firm", firmName), P("@date", draft.InvoiceDate), P("@id", draft.Id)];
        // A new draft gets its id from SCOPE_IDENTITY through InsertAsync, while an existing one
        // keeps draft.Id.
        var id = draft.Id ?? await db.InsertAsync("INSERT INTO dbo.CyviLia_PurchaseInvoices (Kind, FirmName, InvoiceDate) VALUES (@kind, @firm, @date);", header);
        // The update and the line delete run as one batch. A count of zero is taken to mean a
        // missing invoice, and throwing before CommitAsync leaves the transaction uncommitted.
        if (draft.Id is not null && await db.ExecuteAsync(@"UPDATE dbo.CyviLia_PurchaseInvoices SET Kind = @kind, FirmName = @firm, InvoiceDate = @date WHERE Id = @id;
DELETE FROM dbo.CyviLia_PurchaseInvoiceLines WHERE InvoiceId = @id;", header) == 0)
        {
            throw new InvalidOperationException("Faktura tapilmadi.");
        }

        foreach (var line in draft.Lines)
        {
            // Every line is inserted again under id, so an edit replaces the old lines wholesale;
            // the product name is trimmed and LineTotal is stored exactly as the draft gives it.
            await db.ExecuteAsync(@"INSERT INTO dbo.CyviLia_PurchaseInvoiceLines
    (InvoiceId, MenuItemId, ProductName, Quantity, SalePrice, UnitPrice, LineTotal, IncludeInRemainingReport)
VALUES (@id, @item, @name, @quantity, @sale, @unit, @total, @include);",
                P("@id", id), P("@item", line.MenuItemId), P("@name", line.ProductName.Trim()), P("@quantity", line.Quantity),
                P("@sale", line.SalePrice), P("@unit", line.UnitPrice), P("@total", line.LineTotal), P("@include", line.IncludeInRemainingReport));
        }

        // The header and the lines become committed together only here.
        await db.CommitAsync();
        return id;
    }

    public async Task DeleteInvoiceAsync(int invoiceId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken, true);
        // Lines are deleted first, then the header; an unknown id affects no rows and still
        // commits.
        await db.ExecuteAsync(@"DELETE FROM dbo.CyviLia_PurchaseInvoiceLines WHERE InvoiceId = @id;
DELETE FROM dbo.CyviLia_PurchaseInvoices WHERE Id = @id;", P("@id", invoiceId));
        await db.CommitAsync();
    }

    /// <summary>
    /// Per menu item on lines that count for this report, newest purchase first: remaining = all bought
    /// less all that live orders sold; last purchased quantity, sale price and unit price are the newest
    /// line's (latest invoice date, then line id); remaining purchase total = remaining × that unit
    /// price, remaining sale total = remaining × that sale price.
    /// </summary>
    public async Task<IReadOnlyList<RemainingProductRow>> LoadRemainingProductsAsync(CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken);
        // Newest-first order matters here: GroupBy keeps the source order inside each group, so
        // group.First() below is the item's latest line.
        var lines = await db.QueryAsync($@"SELECT l.MenuItemId, l.ProductName, l.Quantity, l.SalePrice, l.UnitPrice FROM {Lines}
WHERE l.IncludeInRemainingReport = 1 AND l.MenuItemId IS NOT NULL
ORDER BY i.InvoiceDate DESC, l.Id DESC;", static r => (Id: r.GetInt32(0), Name: r.GetString(1), Quantity: r.GetDecimal(2), Sale: r.GetDecimal(3), Unit: r.GetDecimal(4)));
        // Sold quantities cover every active order, with no date range applied.
        var sold = (await db.QueryAsync($@"SELECT o.MenuItemId, SUM(o.Quantity) FROM Orders o
WHERE {SambaTicketSql.ActiveOrderPredicate("o")}
GROUP BY o.MenuItemId;", static r => KeyValuePair.Create(r.GetInt32(0), r.GetDecimal(1)))).ToDictionary();
        return lines.GroupBy(static line => line.Id).Select(group =>
        {
            // Example: lines of 10 and 5 bought and 12 sold give a remaining of 3. With a newest
            // unit price of 2.50 and sale price of 4, the purchase total is 7.50 and the sale
            // total 12. Selling more than was bought gives a negative remaining.
            var (newest, bought, soldQuantity) = (group.First(), group.Sum(static line => line.Quantity), sold.GetValueOrDefault(group.Key));
            var remaining = bought - soldQuantity;
            return new RemainingProductRow(group.Key, newest.Name, bought, soldQuantity, remaining, newest.Quantity, newest.Sale,
                remaining * newest.Unit, remaining * newest.Sale);
        }).ToList();
    }

    /// <summary>
    /// Grouped by the menu item's group code; raw material lines share one group.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseReportRow>> LoadPurchaseReportAsync(PurchaseInvoiceKind kind, DateTime startDate, DateTime endDate,
        CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken);
        // Lines with no menu item, or whose item no longer exists, have a NULL GroupCode, which
        // Text turns into an empty group name; for raw material every row gets the same fixed
        // label instead.
        return await db.QueryAsync($@"SELECT mi.GroupCode, l.ProductName, SUM(l.Quantity), SUM(l.LineTotal)
FROM {Lines} LEFT JOIN MenuItems mi ON mi.Id = l.MenuItemId
WHERE {InRange}
GROUP BY mi.GroupCode, l.ProductName
ORDER BY mi.GroupCode, l.ProductName;",
            r => new PurchaseReportRow(kind == PurchaseInvoiceKind.RawMaterial ? "Xammal" : Text(r, 0), r.GetString(1), r.GetDecimal(2), r.GetDecimal(3)),
            Range(kind, startDate, endDate));
    }

    /// <summary>
    /// Nullable bounds let the full and recent listings pass null and still reuse InRange.
    /// </summary>
    private static SqlParameter[] Range(PurchaseInvoiceKind kind, DateTime? start, DateTime? end) =>
        [P("@kind", (int)kind), P("@start", start), P("@end", end)];

    private async Task<IReadOnlyList<PurchaseInvoiceSummary>> LoadSummariesAsync(string top, PurchaseInvoiceKind kind, DateTime? startDate,
        DateTime? endDate, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken);
        // The LEFT JOIN keeps invoices that have no lines, giving them a total of 0 and a count of
        // 0; the kind and date filters apply to i only.
        return await db.QueryAsync($@"SELECT {top}i.Id, i.FirmName, i.InvoiceDate, COALESCE(SUM(l.LineTotal), 0), COUNT(l.Id)
FROM dbo.CyviLia_PurchaseInvoices i LEFT JOIN dbo.CyviLia_PurchaseInvoiceLines l ON l.InvoiceId = i.Id
WHERE {InRange}
GROUP BY i.Id, i.FirmName, i.InvoiceDate
ORDER BY i.InvoiceDate DESC, i.Id DESC;",
            static r => new PurchaseInvoiceSummary(r.GetInt32(0), r.GetString(1), r.GetDateTime(2), r.GetDecimal(3), r.GetInt32(4)),
            Range(kind, startDate, endDate));
    }
}
