/*
 * Declares printing by ticket id: a general print built from a content factory, ticket and waiter
 * bills, unlocking a waiter ticket, and kitchen printing for chosen order ids.
 */
namespace CyviLia.App.Services;

public interface IPosPrintService
{
    Task PrintAsync(Func<int, string> contentFactory, CancellationToken cancellationToken);

    Task PrintTicketAsync(int ticketId, CancellationToken cancellationToken);

    Task PrintWaiterBillAsync(int ticketId, string userName, IReadOnlyCollection<int> ticketClosingOrderIds, CancellationToken cancellationToken);

    Task UnlockWaiterTicketAsync(int ticketId, string userName, CancellationToken cancellationToken);

    Task PrintKitchenOrdersAsync(int ticketId, string userName, IReadOnlyCollection<int> orderIds, CancellationToken cancellationToken);
}
