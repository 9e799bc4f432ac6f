/*
 * Declares menu and product storage: a whole database snapshot, adding, searching and editing
 * products, identity changes, a bulk price update, and screen menus with category creation.
 */
using CyviLia.App.Models;

namespace CyviLia.App.Services;

public interface ISambaMenuRepository
{
    Task<DatabaseSnapshot> LoadSnapshotAsync(CancellationToken cancellationToken);

    Task<AddProductResult> AddProductAsync(NewProductDraft draft, CancellationToken cancellationToken);

    Task<IReadOnlyList<ProductSearchResult>> SearchProductsAsync(string query, CancellationToken cancellationToken);

    /// <summary>
    /// Null for an unknown menu item id.
    /// </summary>
    Task<ProductEditDetails?> LoadProductForEditAsync(int menuItemId, CancellationToken cancellationToken);

    Task UpdateProductAsync(ProductEditDraft draft, CancellationToken cancellationToken);

    Task<IReadOnlyList<ProductPriceRow>> LoadProductPriceRowsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes a whole list of price updates in one call rather than one product at a time.
    /// </summary>
    Task UpdatePricesAsync(
        IReadOnlyList<ProductPriceUpdate> updates,
        CancellationToken cancellationToken);

    /// <summary>
    /// Identity edits use their own draft type, separate from the ProductEditDraft taken by
    /// UpdateProductAsync.
    /// </summary>
    Task UpdateProductIdentityAsync(
        ProductIdentityEditDraft draft,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<ScreenMenuOption>> LoadScreenMenusAsync(CancellationToken cancellationToken);

    Task<int> AddMenuCategoryAsync(MenuCategoryCreateDraft draft, CancellationToken cancellationToken);
}
