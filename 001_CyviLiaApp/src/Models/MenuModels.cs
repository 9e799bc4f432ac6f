using System.Collections.Generic;

namespace CyviLia.App.Models;

/// <summary>
/// A screen menu category as the waiter app lists it and the product dialogs pick it.
/// </summary>
public sealed record MenuCategoryOption(int Id, string Name, int ScreenMenuId, string ScreenMenuName);

public sealed record DatabaseSnapshot(
    IReadOnlyList<MenuCategoryOption> Categories,
    IReadOnlyList<ProductListItem> Products);

public sealed record MenuCategoryCreateDraft(int ScreenMenuId, string Name);

/// <summary>
/// Success carries the new menu item id; a refusal carries the reason instead.
/// </summary>
public sealed record AddProductResult(bool Success, int? MenuItemId, string Message);
