/*
 * Records describing a new order line and the ticket state after an order is cancelled.
 */
namespace CyviLia.App.Models;

public sealed record WaiterOrderCreateDraft(int UserId, int MenuItemId, int PortionId, decimal Quantity);

public sealed record WaiterOrderCancelResult(
    int TicketId,
    int OrderId,
    bool TicketDeleted,
    decimal TicketTotalAmount,
    decimal TicketRemainingAmount);
