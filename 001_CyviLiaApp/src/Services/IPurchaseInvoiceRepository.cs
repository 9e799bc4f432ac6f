/*
 * Declares storage for purchase invoices, with most calls split by PurchaseInvoiceKind: product
 * and raw-material lookups, lists and totals of all, recent or date-bounded invoices, loading,
 * saving and deleting one invoice, remaining products, and a purchase report.
 */
using CyviLia.App.Models;

namespace CyviLia.App.Services;

public interface IPurchaseInvoiceRepository
{
    Task<IReadOnlyList<PurchaseProductOption>> LoadProductsAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> LoadRawMaterialNamesAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<PurchaseInvoiceSummary>> LoadRecentInvoicesAsync(
        PurchaseInvoiceKind kind,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<PurchaseInvoiceSummary>> LoadAllInvoicesAsync(
        PurchaseInvoiceKind kind,
        CancellationToken cancellationToken);

    /// <summary>
    /// This overload takes no date range, while the overload below bounds the total by a start and
    /// end date.
    /// </summary>
    Task<decimal> LoadInvoicesTotalAsync(PurchaseInvoiceKind kind, CancellationToken cancellationToken);

    /// <summary>
    /// endDate is exclusive, as in every range of this interface: a whole day ends at the next
    /// midnight.
    /// </summary>
    Task<IReadOnlyList<PurchaseInvoiceSummary>> LoadInvoicesAsync(
        PurchaseInvoiceKind kind,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken);

    Task<decimal> LoadInvoicesTotalAsync(
        PurchaseInvoiceKind kind,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken);

    /// <summary>
    /// Null for an unknown invoice id.
    /// </summary>
    Task<PurchaseInvoiceDetails?> LoadInvoiceAsync(int invoiceId, CancellationToken cancellationToken);

    Task<int> SaveInvoiceAsync(PurchaseInvoiceDraft draft, CancellationToken cancellationToken);

    Task DeleteInvoiceAsync(int invoiceId, CancellationToken cancellationToken);

    Task<IReadOnlyList<RemainingProductRow>> LoadRemainingProductsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes the same kind and start and end pair as LoadInvoicesAsync, so the exclusive end rule
    /// holds here as well.
    /// </summary>
    Task<IReadOnlyList<PurchaseReportRow>> LoadPurchaseReportAsync(
        PurchaseInvoiceKind kind,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken);
}
