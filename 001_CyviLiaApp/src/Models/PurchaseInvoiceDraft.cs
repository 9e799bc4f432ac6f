/*
 * Describes purchase invoices in two shapes: a draft whose Id may be null and whose total is
 * summed from its lines' LineTotal on each read, and a details record whose Id is required.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviLia.App.Models;

public sealed record PurchaseInvoiceDraft(
    int? Id,
    PurchaseInvoiceKind Kind,
    string FirmName,
    DateTime InvoiceDate,
    IReadOnlyList<PurchaseInvoiceLineDraft> Lines)
{
    public decimal TotalAmount => Lines.Sum(static line => line.LineTotal);
}

public sealed record PurchaseInvoiceDetails(
    int Id,
    PurchaseInvoiceKind Kind,
    string FirmName,
    DateTime InvoiceDate,
    IReadOnlyList<PurchaseInvoiceLineDetails> Lines);
