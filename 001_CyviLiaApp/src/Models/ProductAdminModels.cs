/*
 * Immutable records that carry product data for admin screens: list and search rows, portion
 * drafts, and per-portion price rows with their updates.
 */
namespace CyviLia.App.Models;

public sealed record ProductListItem(
    int Id,
    string Name,
    string GroupCode,
    string CategoryName,
    string PortionName,
    decimal? Price,
    string Barcode)
{
    /// <summary>
    /// A missing price shows as "-". Otherwise the price has two decimals, so 4.5 becomes "4.50",
    /// with the current culture's decimal separator.
    /// </summary>
    public string PriceText => Price is null ? "-" : Price.Value.ToString("0.00");
}

public sealed record ProductSearchResult(
    int MenuItemId,
    string Name,
    string GroupCode,
    string CategoryName,
    string Barcode,
    decimal? Price)
{
    public string PriceText => Price is null ? "-" : Price.Value.ToString("0.00");
}

public sealed record ProductPortionDraft(
    string Name,
    decimal Price);

public sealed record ProductPriceRow(
    int MenuItemId,
    string ProductName,
    string GroupCode,
    int? ScreenMenuCategoryId,
    int PortionId,
    string PortionName,
    int? PriceId,
    decimal Price);

/// <summary>
/// A null PriceId means the portion has no existing price id.
/// </summary>
public sealed record ProductPriceUpdate(
    int PortionId,
    int? PriceId,
    decimal Price);
