/*
 * Immutable records carry report results for a mobile client: the product sales and cash reports
 * each pair a date range with their rows and totals, while the simple report pairs a date range
 * and title with metrics and rows.
 */
using System;
using System.Collections.Generic;

namespace CyviLia.App.Models;

/// <summary>
/// Percent is nullable, so a row can hold an amount without a share.
/// </summary>
public sealed record MobileReportAmountRow(
    string Name,
    decimal Amount,
    decimal? Percent);

public sealed record MobileProductSalesReport(
    DateTime StartDate,
    DateTime EndDate,
    IReadOnlyList<MobileProductSalesRow> Rows,
    decimal TotalQuantity,
    decimal TotalAmount);

public sealed record MobileProductSalesRow(
    string ProductName,
    string PortionName,
    decimal Quantity,
    decimal TotalAmount);

public sealed record MobileCashReport(
    DateTime StartDate,
    DateTime EndDate,
    IReadOnlyList<MobileCashReportRow> Rows,
    decimal TotalAmount);

public sealed record MobileCashReportRow(
    string PaymentType,
    int Count,
    decimal TotalAmount);

public sealed record MobileSimpleReport(
    DateTime StartDate,
    DateTime EndDate,
    string Title,
    IReadOnlyList<MobileSimpleReportMetric> Metrics,
    IReadOnlyList<MobileSimpleReportRow> Rows);
