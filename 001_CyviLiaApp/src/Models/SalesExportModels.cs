/*
 * Records hold payment types and the outcome of paying a table's ticket.
 */
namespace CyviLia.App.Models;

public sealed record PaymentTypeRow(int PaymentTypeId, string Name);

public sealed record TablePaymentResult(
    int TicketId,
    decimal PaidAmount,
    decimal RemainingAmount,
    bool TicketClosed);
