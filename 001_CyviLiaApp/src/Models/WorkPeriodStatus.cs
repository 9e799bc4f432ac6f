using System;

namespace CyviLia.App.Models;

/// <summary>
/// The newest work period of the POS: whether it is open, its number and dates, and how many tickets
/// are still open.
/// </summary>
public sealed record WorkPeriodStatus(
    bool IsOpen,
    int? WorkPeriodNumber,
    DateTime? StartDate,
    DateTime? EndDate,
    int OpenTicketCount);
