/*
 * Checks SambaMenuRepository against a PosDatabase filled by Seed: adding products and categories,
 * and reading them back through the snapshot, price rows, search and edit loading. Other tests
 * change prices, identity and portions, or confirm that invalid writes are refused. Seed is
 * internal and static and returns the ids the tests address. Refusals differ by method:
 * AddProductAsync returns an unsuccessful result with a message, while the update and category
 * methods throw.
 */
using CyviLia.App.Models;
using CyviLia.App.Services;

namespace CyviLia.Tests;

public class MenuRepositoryTests
{
    // Cay 2 (its tagged price 1 first) and Kofe 4 in Ickiler; Dolma 9 and a priceless "Yarim" portion in Yemekler.
    internal static (int Drinks, int Food, int Cay, int Dolma) Seed(PosDatabase db)
    {
        var menu = db.Insert("ScreenMenus", new { Name = "Esas" });
        var drinks = db.Insert("ScreenMenuCategories", new { Name = "Ickiler", ScreenMenuId = menu, SortOrder = 1 });
        var food = db.Insert("ScreenMenuCategories", new { Name = "Yemekler", ScreenMenuId = menu, SortOrder = 2 });
        // This tagged price goes to portion id 1 before any portion exists. The snapshot test then
        // shows Cay at the untagged 2, not this 1.
        db.Insert("MenuItemPrices", new { MenuItemPortionId = 1, PriceTag = "Endirim", Price = 1m });
        var ids = new List<int>();
        foreach (var (name, category, price) in new[] { ("Cay", drinks, 2m), ("Kofe", drinks, 4m), ("Dolma", food, 9m) })
        {
            // GroupCode repeats the category name, which is how the query "ickiler" finds Cay and
            // Kofe.
            var item = db.Insert("MenuItems", new { Name = name, GroupCode = category == drinks ? "Ickiler" : "Yemekler" });
            var portion = db.Insert("MenuItemPortions", new { Name = "Normal", MenuItemId = item });
            db.Insert("MenuItemPrices", new { MenuItemPortionId = portion, PriceTag = "", Price = price });
            db.Insert("ScreenMenuItems", new { Name = name, ScreenMenuCategoryId = category, MenuItemId = item });
            ids.Add(item);
        }

        // A second Dolma portion with no price row; edit loading reports it at 0.
        db.Insert("MenuItemPortions", new { Name = "Yarim", MenuItemId = ids[2] });
        return (drinks, food, ids[0], ids[2]);
    }

    [Fact]
    public async Task AddedProductShowsInSnapshotPriceRowsAndSearch()
    {
        using var db = new PosDatabase();
        var (drinks, _, _, _) = Seed(db);
        var repository = new SambaMenuRepository(db.Settings);

        // The padded name checks trimming. The first portion, Kicik at 3, is what the snapshot
        // lists, and both portions become price rows.
        var result = await repository.AddProductAsync(new NewProductDraft(" Limonad ", drinks, [new("Kicik", 3m), new("Boyuk", 5m)], "4760001", ""), default);

        var snapshot = await repository.LoadSnapshotAsync(default);
        Assert.Equal(new ProductListItem(result.MenuItemId!.Value, "Limonad", "Ickiler", "Ickiler", "Kicik", 3m, "4760001"), snapshot.Products.Single(p => p.Name == "Limonad"));
        Assert.Equal(2m, snapshot.Products.Single(p => p.Name == "Cay").Price);
        var rows = await repository.LoadProductPriceRowsAsync(default);
        Assert.Equal([("Kicik", 3m, drinks), ("Boyuk", 5m, drinks)], rows.Where(r => r.MenuItemId == result.MenuItemId).Select(r => (r.PortionName, r.Price, r.ScreenMenuCategoryId!.Value)).ToArray());
        // Search matches the name ignoring case, part of the barcode, and the group code, and a
        // blank query returns every product. The expected names are alphabetical.
        foreach (var (query, names) in new[] { ("LIMO", "Limonad"), ("476", "Limonad"), ("ickiler", "Cay Kofe Limonad"), (" ", "Cay Dolma Kofe Limonad") })
        {
            Assert.Equal(names, string.Join(" ", (await repository.SearchProductsAsync(query, default)).Select(p => p.Name)));
        }
    }

    [Fact]
    public async Task PriceProductAndIdentityEditsReadBack()
    {
        using var db = new PosDatabase();
        var (_, food, cay, dolma) = Seed(db);
        var repository = new SambaMenuRepository(db.Settings);
        var edit = await repository.LoadProductForEditAsync(dolma, default);
        Assert.Equal([("Normal", 9m), ("Yarim", 0m)], edit!.Portions.Select(p => (p.Name, p.Price)).ToArray());
        var cayPrice = (await repository.LoadProductPriceRowsAsync(default)).First(r => r.MenuItemId == cay);

        // One change reuses an existing PriceId. The other passes null, which creates a price row
        // for the priceless Yarim portion.
        await repository.UpdatePricesAsync([new(cayPrice.PortionId, cayPrice.PriceId, 2.5m), new(edit.Portions[1].PortionId, null, 5m)], default);
        await repository.UpdateProductIdentityAsync(new ProductIdentityEditDraft(cay, "Qara cay", food), default);
        // The first portion is renamed and repriced, and a new one with id 0 and no price id is
        // added; the untouched Yarim survives, as the rows below show.
        await repository.UpdateProductAsync(new ProductEditDraft(dolma, "Dolma", food, "123", "isti",
            [edit.Portions[0] with { Name = "Tam", Price = 10m }, new(0, null, "Boyuk", 14m)]), default);

        // Kofe is filtered out. Boyuk follows Yarim as the newest portion of Dolma.
        Assert.Equal([("Dolma", "Tam", 10m), ("Dolma", "Yarim", 5m), ("Dolma", "Boyuk", 14m), ("Qara cay", "Normal", 2.5m)],
            (await repository.LoadProductPriceRowsAsync(default)).Where(r => r.ProductName != "Kofe").Select(r => (r.ProductName, r.PortionName, r.Price)).ToArray());
        // Moving Cay to the food category changes both category fields of its snapshot item.
        Assert.Contains(new ProductListItem(cay, "Qara cay", "Yemekler", "Yemekler", "Normal", 2.5m, ""), (await repository.LoadSnapshotAsync(default)).Products);
        var dolmaEdit = await repository.LoadProductForEditAsync(dolma, default);
        Assert.Equal(("123", "isti", food), (dolmaEdit!.Barcode, dolmaEdit.Tag, dolmaEdit.ScreenMenuCategoryId!.Value));
        // An unknown id gives null rather than an exception.
        Assert.Null(await repository.LoadProductForEditAsync(999, default));
    }

    [Fact]
    public async Task AddedCategoryShowsUnderItsScreenMenu()
    {
        using var db = new PosDatabase();
        Seed(db);
        var repository = new SambaMenuRepository(db.Settings);
        var menu = Assert.Single(await repository.LoadScreenMenusAsync(default));

        // The name is trimmed, and the new category comes last in the snapshot's list.
        var id = await repository.AddMenuCategoryAsync(new MenuCategoryCreateDraft(menu.Id, " Desertler "), default);

        Assert.Equal(new MenuCategoryOption(id, "Desertler", menu.Id, "Esas"), (await repository.LoadSnapshotAsync(default)).Categories[^1]);
    }

    [Fact]
    public async Task MenuWritesAreRefusedWithTheReason()
    {
        using var db = new PosDatabase();
        var (drinks, _, cay, _) = Seed(db);
        var repository = new SambaMenuRepository(db.Settings);
        ProductPortionDraft[] portions = [new("Normal", 1m)];

        var results = new List<AddProductResult>();
        // Four invalid drafts: a blank name, no portions, an unknown category, and a name already
        // in use.
        foreach (var draft in new NewProductDraft[] { new(" ", drinks, portions, "", ""), new("Su", drinks, [], "", ""), new("Su", 999, portions, "", ""), new("Cay", drinks, portions, "", "") })
        {
            results.Add(await repository.AddProductAsync(draft, default));
        }

        Assert.Equal(["Mehsul adi bos ola bilmez.", "En azi bir porsiya olmalidir.", "Kateqoriya tapilmadi.", "Bu adda mehsul artiq var."], results.Select(r => r.Message).ToArray());
        Assert.All(results, r => Assert.False(r.Success));
        // The update methods throw instead: ArgumentException for a blank name, and
        // InvalidOperationException for a name clash or a missing product or category.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.UpdateProductIdentityAsync(new(cay, " ", drinks), default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.UpdateProductIdentityAsync(new(cay, "Kofe", drinks), default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.UpdateProductIdentityAsync(new(cay, "Cay", 999), default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.UpdateProductAsync(new(999, "Su", drinks, "", "", []), default));
        await Assert.ThrowsAsync<ArgumentException>(() => repository.AddMenuCategoryAsync(new(1, " "), default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.AddMenuCategoryAsync(new(999, "Salatlar"), default));
        // The counts are still Seed's three items and two categories, so no refused call wrote
        // anything.
        Assert.Equal((3, 2), (db.Scalar<int>("SELECT COUNT(*) FROM MenuItems"), db.Scalar<int>("SELECT COUNT(*) FROM ScreenMenuCategories")));
    }
}
