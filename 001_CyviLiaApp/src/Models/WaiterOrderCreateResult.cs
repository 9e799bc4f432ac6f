/*
 * Holds the ticket and order ids a waiter order produced, plus the ticket's new totals.
 */
namespace CyviLia.App.Models;

public sealed record WaiterOrderCreateResult(
    int TicketId,
    int OrderId,
    bool TicketCreated,
    decimal TicketTotalAmount,
    decimal TicketRemainingAmount);
