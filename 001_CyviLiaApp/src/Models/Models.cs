using System;
using System.Collections.Generic;

namespace CyviLia.App.Models;

/// <summary>
/// Quantity and Amount are nullable, so a row can hold either number, both or neither beside its
/// text.
/// </summary>
public sealed record MobileSimpleReportRow(
    string Title,
    string Subtitle,
    string Detail,
    decimal? Quantity,
    decimal? Amount);

/// <summary>
/// Unlike a report row's numbers, Value cannot be null, and Format is kept as text beside it.
/// </summary>
public sealed record MobileSimpleReportMetric(
    string Label,
    decimal Value,
    string Format);

/// <summary>
/// As a record, two rows with equal fields compare equal, and EntityStates and TicketStates are
/// each one string.
/// </summary>
public sealed record OpenTableRow(
    int TicketId,
    string TicketNumber,
    string TableName,
    DateTime Date,
    DateTime LastUpdateTime,
    string CreatedUserName,
    int LastOrderNumber,
    bool IsOpened,
    decimal TotalAmount,
    decimal RemainingAmount,
    string EntityStates,
    bool IsLocked,
    string TicketStates,
    string Note);

public sealed record OpenTableDetails(
    OpenTableRow Table,
    IReadOnlyList<TableOrderRow> Orders);

/// <summary>
/// Portions are a read-only list held with the category id, barcode and tag.
/// </summary>
public sealed record NewProductDraft(
    string Name,
    int ScreenMenuCategoryId,
    IReadOnlyList<ProductPortionDraft> Portions,
    string Barcode,
    string Tag);
