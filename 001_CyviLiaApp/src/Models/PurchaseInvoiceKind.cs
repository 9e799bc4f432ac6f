namespace CyviLia.App.Models;

/// <summary>
/// Purchase invoices are kept apart by what they buy: products that are sold on the menu, or raw
/// materials.
/// </summary>
public enum PurchaseInvoiceKind
{
    SoldProduct,
    RawMaterial
}
