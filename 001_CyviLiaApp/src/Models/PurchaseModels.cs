/*
 * Immutable records for purchase data: product options with optional default prices, invoice line
 * drafts and stored lines, report rows and invoice summaries, with text properties that format
 * values for display.
 */
using System;

namespace CyviLia.App.Models;

public sealed record PurchaseProductOption(int MenuItemId, string Name, string GroupCode, decimal? DefaultPrice)
{
    /// <summary>
    /// Uses the bare name when GroupCode is null, empty or whitespace.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(GroupCode)
            ? Name
            : $"{Name} - {GroupCode}";

    /// <summary>
    /// Empty when no default price; 5 becomes "5.00".
    /// </summary>
    public string DefaultPriceText => DefaultPrice?.ToString("0.00") ?? "";
}

public sealed record PurchaseInvoiceLineDraft(
    int? MenuItemId,
    string ProductName,
    decimal Quantity,
    decimal SalePrice,
    decimal UnitPrice,
    bool IncludeInRemainingReport)
{
    /// <summary>
    /// Rounds to even at midpoints, so 2.5 × 1.25 = 3.125 gives 3.12.
    /// </summary>
    public decimal LineTotal => decimal.Round(Quantity * UnitPrice, 2);
}

public sealed record PurchaseInvoiceLineDetails(
    int Id,
    int? MenuItemId,
    string ProductName,
    decimal Quantity,
    decimal SalePrice,
    decimal UnitPrice,
    bool IncludeInRemainingReport);

public sealed record PurchaseReportRow(
    string GroupName,
    string ProductName,
    decimal Quantity,
    decimal TotalAmount)
{
    /// <summary>
    /// Drops trailing zeros, so 2.500 shows "2.5".
    /// </summary>
    public string QuantityText => Quantity.ToString("0.###");
    public string TotalAmountText => TotalAmount.ToString("0.00");
}

public sealed record PurchaseInvoiceSummary(
    int Id,
    string FirmName,
    DateTime InvoiceDate,
    decimal TotalAmount,
    int LineCount)
{
    public string InvoiceDateText => InvoiceDate.ToString("dd.MM.yyyy HH:mm");
    public string InvoiceDateShortText => InvoiceDate.ToString("dd.MM.yyyy");
    public string TotalAmountText => TotalAmount.ToString("0.00");
}
