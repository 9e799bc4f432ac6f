/*
 * Reads and edits the POS menu: products, their portions and default prices, and screen menu
 * categories. Reads go through ItemsQuery, which returns one row per portion of each item; callers
 * either keep the first row per item or keep every portion row. Writes open a transactional PosSql
 * connection, validate the name and category with CheckAsync, apply changes through SaveAsync and
 * SetPriceAsync, and call CommitAsync only after every step. SaveAsync also keeps the item's
 * GroupCode and its first screen menu button in step with the chosen category.
 */
using CyviLia.App.Models;
using static CyviLia.App.Services.PosSql;

namespace CyviLia.App.Services;

/// <summary>
/// Menu items, their portions and default prices (PriceTag NULL or ''). A product's category is its
/// first ScreenMenuItems row, its price its first portion's (lowest ids); GroupCode = category name.
/// </summary>
public sealed class SambaMenuRepository(ISambaSettingsService settingsService) : ISambaMenuRepository
{
    /// <summary>
    /// For each portion this picks the lowest-id price row whose PriceTag is NULL or empty. Tagged
    /// prices are ignored, and a portion without such a row gets a null price.
    /// </summary>
    internal const string DefaultPriceJoin =
        "LEFT JOIN MenuItemPrices pr ON pr.Id = (SELECT MIN(Id) FROM MenuItemPrices WHERE MenuItemPortionId = p.Id AND (PriceTag IS NULL OR PriceTag = N''))";

    private const string ItemsQuery = $@"SELECT mi.Id, mi.Name, mi.GroupCode, mi.Barcode, mi.Tag, c.Id, c.Name, p.Id, p.Name, pr.Id, pr.Price
FROM MenuItems mi
LEFT JOIN ScreenMenuItems s ON s.Id = (SELECT MIN(Id) FROM ScreenMenuItems WHERE MenuItemId = mi.Id)
LEFT JOIN ScreenMenuCategories c ON c.Id = s.ScreenMenuCategoryId
LEFT JOIN MenuItemPortions p ON p.MenuItemId = mi.Id
{DefaultPriceJoin}
WHERE @id IS NULL OR mi.Id = @id
ORDER BY mi.Name, mi.Id, p.Id;";

    private sealed record ItemRow(int Id, string Name, string GroupCode, string Barcode, string Tag, int? CategoryId, string CategoryName,
        int? PortionId, string PortionName, int? PriceId, decimal? Price);

    public async Task<DatabaseSnapshot> LoadSnapshotAsync(CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken);
        // Categories are ordered by screen menu, sort order and id. ItemsAsync opens its own
        // connection, and DistinctBy keeps the first row per item, so each product shows its
        // lowest-id portion and that portion's default price.
        return new DatabaseSnapshot(
            await db.QueryAsync(@"SELECT c.Id, c.Name, c.ScreenMenuId, m.Name FROM ScreenMenuCategories c JOIN ScreenMenus m ON m.Id = c.ScreenMenuId
ORDER BY m.Id, c.SortOrder, c.Id;", static r => new MenuCategoryOption(r.GetInt32(0), Text(r, 1), r.GetInt32(2), Text(r, 3))),
            (await ItemsAsync(null, cancellationToken)).DistinctBy(static i => i.Id)
                .Select(static i => new ProductListItem(i.Id, i.Name, i.GroupCode, i.CategoryName, i.PortionName, i.Price, i.Barcode)).ToList());
    }

    public async Task<AddProductResult> AddProductAsync(NewProductDraft draft, CancellationToken cancellationToken)
    {
        var name = draft.Name?.Trim() ?? "";
        await using var db = await OpenAsync(settingsService, cancellationToken, true);
        // An error from CheckAsync takes precedence over the portion count. When CheckAsync finds
        // nothing wrong, an empty portion list is still refused. Failures come back in the result
        // rather than as exceptions.
        var error = (await CheckAsync(db, 0, name, draft.ScreenMenuCategoryId)).Error ?? (draft.Portions.Count == 0 ? "En azi bir porsiya olmalidir." : null);
        if (error is not null)
        {
            return new AddProductResult(false, null, error);
        }

        // Only the name goes into the first insert; SaveAsync then sets GroupCode, barcode, tag,
        // the screen menu button and the portions. SaveAsync re-checks the name with the new id,
        // so the row just inserted isn't counted as a duplicate.
        var id = await db.InsertAsync("INSERT INTO MenuItems (Name) VALUES (@name);", P("@name", name));
        await SaveAsync(db, id, name, draft.ScreenMenuCategoryId, draft.Barcode, draft.Tag,
            draft.Portions.Select(static portion => new ProductEditPortion(0, null, portion.Name, portion.Price)));
        await db.CommitAsync();
        return new AddProductResult(true, id, "Mehsul elave edildi.");
    }

    public async Task<IReadOnlyList<ProductSearchResult>> SearchProductsAsync(string query, CancellationToken cancellationToken) =>
        (await ItemsAsync(null, cancellationToken)).DistinctBy(static i => i.Id)
            .Where(i => new[] { i.Name, i.GroupCode, i.Barcode }.Any(v => v.Contains(query?.Trim() ?? "", StringComparison.CurrentCultureIgnoreCase)))
            .Select(static i => new ProductSearchResult(i.Id, i.Name, i.GroupCode, i.CategoryName, i.Barcode, i.Price)).ToList();

    public async Task<ProductEditDetails?> LoadProductForEditAsync(int menuItemId, CancellationToken cancellationToken)
    {
        var rows = await ItemsAsync(menuItemId, cancellationToken);
        // An unknown id gives no rows and so null. Portion rows without an id are dropped, and a
        // missing price reads as 0.
        return rows is not [var first, ..] ? null : new ProductEditDetails(first.Id, first.Name, first.Barcode, first.Tag, first.CategoryId,
            rows.Where(static i => i.PortionId is not null).Select(static i => new ProductEditPortion(i.PortionId!.Value, i.PriceId, i.PortionName, i.Price ?? 0m)).ToList());
    }

    public async Task UpdateProductAsync(ProductEditDraft draft, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken, true);
        await SaveAsync(db, draft.MenuItemId, draft.Name, draft.ScreenMenuCategoryId, draft.Barcode, draft.Tag, draft.Portions);
        await db.CommitAsync();
    }

    public async Task<IReadOnlyList<ProductPriceRow>> LoadProductPriceRowsAsync(CancellationToken cancellationToken) =>
        (await ItemsAsync(null, cancellationToken)).Where(static i => i.PortionId is not null)
            .Select(static i => new ProductPriceRow(i.Id, i.Name, i.GroupCode, i.CategoryId, i.PortionId!.Value, i.PortionName, i.PriceId, i.Price ?? 0m)).ToList();

    public async Task UpdatePricesAsync(IReadOnlyList<ProductPriceUpdate> updates, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken, true);
        // All updates share one transaction and are committed together after the loop.
        foreach (var update in updates)
        {
            await SetPriceAsync(db, update);
        }

        await db.CommitAsync();
    }

    public async Task UpdateProductIdentityAsync(ProductIdentityEditDraft draft, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken, true);
        // A null barcode and tag keep the stored values, and the empty portion list leaves
        // portions untouched, so only the name, group and category button change.
        await SaveAsync(db, draft.MenuItemId, draft.Name, draft.ScreenMenuCategoryId, null, null, []);
        await db.CommitAsync();
    }

    public async Task<IReadOnlyList<ScreenMenuOption>> LoadScreenMenusAsync(CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken);
        return await db.QueryAsync("SELECT Id, Name FROM ScreenMenus ORDER BY Id;", static r => new ScreenMenuOption(r.GetInt32(0), Text(r, 1)));
    }

    public async Task<int> AddMenuCategoryAsync(MenuCategoryCreateDraft draft, CancellationToken cancellationToken)
    {
        var name = draft.Name?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Kateqoriya adi bos ola bilmez.");
        }

        await using var db = await OpenAsync(settingsService, cancellationToken, true);
        if ((await db.QueryAsync("SELECT Id FROM ScreenMenus WHERE Id = @menu;", static r => r.GetInt32(0), P("@menu", draft.ScreenMenuId))).Count == 0)
        {
            throw new InvalidOperationException("Ekran menyusu tapilmadi.");
        }

        // INSERT ... SELECT over MAX always yields one row. The first category in a menu gets
        // SortOrder 1, and later ones get the highest sort order plus one, for example 3 when the
        // highest is 2.
        var id = await db.InsertAsync(@"INSERT INTO ScreenMenuCategories (Name, ScreenMenuId, SortOrder, MostUsedItemsCategory, ColumnCount, MenuItemButtonHeight, MainButtonHeight, MaxItems, PageCount)
SELECT @name, @menu, COALESCE(MAX(SortOrder), 0) + 1, 0, 0, 65, 65, 0, 1 FROM ScreenMenuCategories WHERE ScreenMenuId = @menu;", P("@name", name), P("@menu", draft.ScreenMenuId));
        await db.CommitAsync();
        return id;
    }

    private async Task<List<ItemRow>> ItemsAsync(int? menuItemId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken);
        // Columns 5, 7, 9 and 10 come from LEFT JOINs and are read as nullable values.
        return await db.QueryAsync(ItemsQuery, static r => new ItemRow(r.GetInt32(0), Text(r, 1), Text(r, 2), Text(r, 3), Text(r, 4), Value<int>(r, 5), Text(r, 6),
            Value<int>(r, 7), Text(r, 8), Value<int>(r, 9), Value<decimal>(r, 10)), P("@id", menuItemId));
    }

    /// <summary>
    /// Why the item (0: a new one) can't take the name and category, or null and the category's name.
    /// </summary>
    private static async Task<(string? Error, string Category)> CheckAsync(PosSql db, int menuItemId, string name, int categoryId)
    {
        // The query has no FROM clause and returns one row: the category's name, null when the id
        // is unknown, and whether another item (Id <> @id) already has the name.
        var (category, nameUsed) = (await db.QueryAsync(@"SELECT (SELECT Name FROM ScreenMenuCategories WHERE Id = @category),
    (SELECT COUNT(*) FROM MenuItems WHERE Name = @name AND Id <> @id);", static r => (r.IsDBNull(0) ? (string?)null : r.GetString(0), r.GetInt32(1) > 0),
            P("@category", categoryId), P("@name", name), P("@id", menuItemId)))[0];
        // Errors are checked in this order: empty name, unknown category, duplicate name. The
        // category name is returned for use as GroupCode.
        return (name.Length == 0 ? "Mehsul adi bos ola bilmez."
            : category is null ? "Kateqoriya tapilmadi."
            : nameUsed ? "Bu adda mehsul artiq var."
            : null, category ?? "");
    }

    /// <summary>
    /// A null barcode or tag stays; portions with an id are renamed and repriced, with id 0 added, left out kept.
    /// </summary>
    private static async Task SaveAsync(PosSql db, int menuItemId, string name, int categoryId, string? barcode, string? tag,
        IEnumerable<ProductEditPortion> portions)
    {
        name = name?.Trim() ?? "";
        var (error, group) = await CheckAsync(db, menuItemId, name, categoryId);
        if (error is not null)
        {
            // An empty name throws ArgumentException, and an unknown category or duplicate name
            // throws InvalidOperationException.
            throw name.Length == 0 ? new ArgumentException(error) : new InvalidOperationException(error);
        }

        // COALESCE leaves Barcode and Tag unchanged when the argument is null, while an empty
        // string after trimming overwrites them. No affected row means the item id doesn't exist.
        if (await db.ExecuteAsync(@"UPDATE MenuItems SET Name = @name, GroupCode = @group, Barcode = COALESCE(@barcode, Barcode), Tag = COALESCE(@tag, Tag)
WHERE Id = @id;", P("@name", name), P("@group", group), P("@barcode", barcode?.Trim()), P("@tag", tag?.Trim()), P("@id", menuItemId)) == 0)
        {
            throw new InvalidOperationException("Mehsul tapilmadi.");
        }

        // The first screen menu button moves to the category, or one is added last in it.
        if (await db.ExecuteAsync(@"UPDATE ScreenMenuItems SET Name = @name, ScreenMenuCategoryId = @category
WHERE Id = (SELECT MIN(Id) FROM ScreenMenuItems WHERE MenuItemId = @id);", P("@name", name), P("@category", categoryId), P("@id", menuItemId)) == 0)
        {
            // The new button goes after the highest SortOrder in the target category, or gets 1
            // when the category has no buttons.
            await db.ExecuteAsync(@"INSERT INTO ScreenMenuItems (Name, ScreenMenuCategoryId, MenuItemId, SortOrder, Quantity, AutoSelect)
SELECT @name, @category, @id, COALESCE(MAX(SortOrder), 0) + 1, 1, 0 FROM ScreenMenuItems WHERE ScreenMenuCategoryId = @category;",
                P("@name", name), P("@category", categoryId), P("@id", menuItemId));
        }

        foreach (var portion in portions)
        {
            var portionId = portion.PortionId;
            // Id 0 inserts a new portion with multiplier 1. Any other id is renamed only if it
            // belongs to this item; otherwise the save throws and the caller's CommitAsync is
            // never reached.
            if (portionId == 0)
            {
                portionId = await db.InsertAsync("INSERT INTO MenuItemPortions (Name, MenuItemId, Multiplier) VALUES (@name, @id, 1);",
                    P("@name", portion.Name.Trim()), P("@id", menuItemId));
            }
            else if (await db.ExecuteAsync("UPDATE MenuItemPortions SET Name = @name WHERE Id = @portion AND MenuItemId = @id;",
                         P("@name", portion.Name.Trim()), P("@portion", portionId), P("@id", menuItemId)) == 0)
            {
                throw new InvalidOperationException("Porsiya tapilmadi.");
            }

            await SetPriceAsync(db, new ProductPriceUpdate(portionId, portion.PriceId, portion.Price));
        }
    }

    /// <summary>
    /// By price id (no id: the portion's default rows); adds a default row when none was updated.
    /// </summary>
    private static async Task SetPriceAsync(PosSql db, ProductPriceUpdate update)
    {
        // With a price id, only that row of the portion is updated; without one, every default-tag
        // row of the portion is. For example, a price id 12 that belongs to another portion
        // updates nothing, so a new default row is inserted instead.
        if (await db.ExecuteAsync(@"UPDATE MenuItemPrices SET Price = @price
WHERE MenuItemPortionId = @portion AND (Id = @priceId OR (@priceId IS NULL AND (PriceTag IS NULL OR PriceTag = N'')));",
                P("@price", update.Price), P("@portion", update.PortionId), P("@priceId", update.PriceId)) == 0)
        {
            await db.ExecuteAsync("INSERT INTO MenuItemPrices (MenuItemPortionId, PriceTag, Price) VALUES (@portion, NULL, @price);",
                P("@portion", update.PortionId), P("@price", update.Price));
        }
    }
}
