/*
 * Tests PurchaseInvoiceRepository on a database seeded by MenuRepositoryTests.Seed and migrated by
 * DatabaseMigrationService. The tests cover saving, replacing, listing, totalling, reporting and
 * deleting invoices per kind and date range, as well as remaining stock and save validation.
 */
using CyviLia.App.Models;
using CyviLia.App.Services;
using static CyviLia.App.Models.PurchaseInvoiceKind;

namespace CyviLia.Tests;

public class PurchaseInvoiceRepositoryTests
{
    private static readonly DateTime Day = new(2026, 3, 10);

    /// <summary>
    /// Migration runs twice, which checks that a second run on an already migrated database does
    /// not fail.
    /// </summary>
    private static async Task<PurchaseInvoiceRepository> MigratedAsync(PosDatabase db)
    {
        var migration = new DatabaseMigrationService(db.Settings);
        await migration.MigrateAsync(default);
        await migration.MigrateAsync(default);
        return new PurchaseInvoiceRepository(db.Settings);
    }

    /// <summary>
    /// Raw material lines carry no product id. Their fifth value drives the line total, such as 3 x
    /// 1.335 for Un.
    /// </summary>
    private static PurchaseInvoiceLineDraft Raw(string name, decimal quantity, decimal unitPrice) => new(null, name, quantity, 0m, unitPrice, false);

    [Fact]
    public async Task InvoicesSaveEditListTotalReportAndDeletePerKindAndRange()
    {
        using var db = new PosDatabase();
        var (_, _, cay, dolma) = MenuRepositoryTests.Seed(db);
        var repository = await MigratedAsync(db);
        Assert.Contains(new PurchaseProductOption(cay, "Cay", "Ickiler", 2m), await repository.LoadProductsAsync(default));

        var soldId = await repository.SaveInvoiceAsync(new PurchaseInvoiceDraft(null, SoldProduct, "Azersun", Day.AddHours(9),
            [new(cay, "Cay", 10m, 2m, 1.2m, true), new(dolma, "Dolma", 5m, 9m, 3m, true)]), default);
        var rawId = await repository.SaveInvoiceAsync(new PurchaseInvoiceDraft(null, RawMaterial, "Bazar", Day.AddDays(1), [Raw("Un", 3m, 1.335m), Raw("Seker", 2m, 1.5m)]), default);
        // Saving with an existing id replaces the lines: the Dolma line is gone and a second Cay
        // line appears.
        await repository.SaveInvoiceAsync(new PurchaseInvoiceDraft(soldId, SoldProduct, "Azersun", Day.AddHours(9),
            [new(cay, "Cay", 10m, 2m, 1.2m, true), new(cay, "Cay", 4m, 2.5m, 1.25m, true)]), default);

        Assert.Equal([("Cay", 10m), ("Cay", 4m)], (await repository.LoadInvoiceAsync(soldId, default))!.Lines.Select(l => (l.ProductName, l.Quantity)).ToArray());
        // The total of 17 comes from 10 x 1.2 + 4 x 1.25 on the fifth values.
        Assert.Equal(new PurchaseInvoiceSummary(soldId, "Azersun", Day.AddHours(9), 17m, 2), Assert.Single(await repository.LoadRecentInvoicesAsync(SoldProduct, default)));
        Assert.Equal((rawId, 7m), (await repository.LoadAllInvoicesAsync(RawMaterial, default)).Select(i => (i.Id, i.TotalAmount)).Single());
        Assert.Equal((17m, 7m), (await repository.LoadInvoicesTotalAsync(SoldProduct, default), await repository.LoadInvoicesTotalAsync(RawMaterial, default)));
        // The range ends before endDate: the raw invoice dated exactly the next midnight is outside [Day, Day + 1).
        Assert.Equal((17m, 0m), (await repository.LoadInvoicesTotalAsync(SoldProduct, Day, Day.AddDays(1), default), await repository.LoadInvoicesTotalAsync(RawMaterial, Day, Day.AddDays(1), default)));
        Assert.Equal(["Seker", "Un"], await repository.LoadRawMaterialNamesAsync(default));
        // Both Cay lines merge into one row: 14 bought for 17.
        Assert.Equal([new PurchaseReportRow("Ickiler", "Cay", 14m, 17m)], await repository.LoadPurchaseReportAsync(SoldProduct, Day, Day.AddDays(1), default));
        // 3 x 1.335 = 4.005 rounds to even, as the draft's line total does.
        Assert.Equal([new PurchaseReportRow("Xammal", "Seker", 2m, 3m), new PurchaseReportRow("Xammal", "Un", 3m, 4m)], await repository.LoadPurchaseReportAsync(RawMaterial, Day, Day.AddDays(2), default));

        await repository.DeleteInvoiceAsync(soldId, default);

        Assert.Null(await repository.LoadInvoiceAsync(soldId, default));
        // Deleting the sold invoice removes its lines, leaving only the raw invoice's 2.
        Assert.Equal(2, db.Scalar<int>("SELECT COUNT(*) FROM CyviLia_PurchaseInvoiceLines"));
    }

    [Fact]
    public async Task RemainingStockIsBoughtLessLiveOrdersPricedByTheNewestLine()
    {
        using var db = new PosDatabase();
        var (_, _, cay, _) = MenuRepositoryTests.Seed(db);
        var repository = await MigratedAsync(db);
        await repository.SaveInvoiceAsync(new PurchaseInvoiceDraft(null, SoldProduct, "Azersun", Day, [new(cay, "Cay", 10m, 2m, 1.2m, true)]), default);
        await repository.SaveInvoiceAsync(new PurchaseInvoiceDraft(null, SoldProduct, "Azersun", Day.AddDays(1), [new(cay, "Cay", 4m, 2.5m, 1.25m, true)]), default);
        // Quantity 3 has an empty state list and counts as sold. The order carrying the state
        // string is not subtracted.
        foreach (var (quantity, states) in new[] { (3m, "[]"), (2m, "[{\"S\":\"İade\"}]") })
        {
            db.Insert("Orders", new { TicketId = 1, MenuItemId = cay, Quantity = quantity, CalculatePrice = true, DecreaseInventory = true, OrderStates = states });
        }

        // Of 14 bought, 3 were sold, leaving 11. The 4 and 2.5 match the newest line's first two
        // numbers, and 13.75 = 11 x 1.25 and 27.5 = 11 x 2.5 use its prices.
        Assert.Equal(new RemainingProductRow(cay, "Cay", 14m, 3m, 11m, 4m, 2.5m, 13.75m, 27.5m), Assert.Single(await repository.LoadRemainingProductsAsync(default)));
    }

    [Fact]
    public async Task SaveRefusesABlankFirmNoLinesOrAnUnknownInvoice()
    {
        using var db = new PosDatabase();
        var repository = await MigratedAsync(db);

        // A whitespace firm name or an empty line list throws ArgumentException. An unknown
        // invoice id throws InvalidOperationException, and none of the three writes any line.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.SaveInvoiceAsync(new(null, RawMaterial, " ", Day, [Raw("Un", 1m, 1m)]), default));
        await Assert.ThrowsAsync<ArgumentException>(() => repository.SaveInvoiceAsync(new(null, RawMaterial, "Bazar", Day, []), default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.SaveInvoiceAsync(new(42, RawMaterial, "Bazar", Day, [Raw("Un", 1m, 1m)]), default));
        Assert.Equal(0, db.Scalar<int>("SELECT COUNT(*) FROM CyviLia_PurchaseInvoiceLines"));
    }
}
