/*
 * Records for a closed ticket: a list row with its total and last payment time, and a details
 * record pairing that row with its orders and payments.
 */
using System;
using System.Collections.Generic;

namespace CyviLia.App.Models;

public sealed record ClosedTicketRow(
    int TicketId,
    string TicketNumber,
    string TableName,
    DateTime Date,
    DateTime? LastPaymentDate,
    string CreatedUserName,
    decimal TotalAmount);

public sealed record ClosedTicketPaymentRow(string PaymentType, decimal Amount, DateTime Date);

public sealed record ClosedTicketDetails(
    ClosedTicketRow Ticket,
    IReadOnlyList<TableOrderRow> Orders,
    IReadOnlyList<ClosedTicketPaymentRow> Payments);
