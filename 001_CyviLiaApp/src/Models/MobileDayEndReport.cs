using System;
using System.Collections.Generic;

namespace CyviLia.App.Models;

/// <summary>
/// SalesRows are sales by product group; RevenueRows are payments by payment type with their share.
/// </summary>
public sealed record MobileDayEndReport(
    DateTime StartDate,
    DateTime EndDate,
    int TicketCount,
    int ClosedTicketCount,
    int OpenTicketCount,
    IReadOnlyList<MobileReportAmountRow> SalesRows,
    IReadOnlyList<MobileReportAmountRow> RevenueRows,
    decimal SalesTotal,
    decimal PaymentTotal,
    decimal RemainingTotal);
