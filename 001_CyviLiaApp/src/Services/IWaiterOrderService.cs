/*
 * Declares waiter order calls: add an order to a table entity or to a ticket, cancel one order on
 * behalf of a user, find the open ticket that holds an order, and submit chosen orders.
 */
using CyviLia.App.Models;

namespace CyviLia.App.Services;

public interface IWaiterOrderService
{
    Task<WaiterOrderCreateResult> AddOrderToTableAsync(
        int entityId,
        WaiterOrderCreateDraft draft,
        CancellationToken cancellationToken);

    Task<WaiterOrderCreateResult> AddOrderAsync(
        int ticketId,
        WaiterOrderCreateDraft draft,
        CancellationToken cancellationToken);

    Task<WaiterOrderCancelResult> CancelOrderAsync(
        int orderId,
        int userId,
        CancellationToken cancellationToken);

    /// <summary>
    /// The returned id is nullable, so callers must handle null.
    /// </summary>
    Task<int?> LoadOpenTicketIdForOrderAsync(
        int orderId,
        CancellationToken cancellationToken);

    Task SubmitOrdersAsync(
        int ticketId,
        int userId,
        IReadOnlyCollection<int> orderIds,
        CancellationToken cancellationToken);
}
