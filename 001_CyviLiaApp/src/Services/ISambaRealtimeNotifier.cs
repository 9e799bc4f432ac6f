/*
 * Declares a realtime channel: start and stop listening, broadcast changes to tickets, the work
 * period, products, entities and caches, or send a free-text action message.
 */
namespace CyviLia.App.Services;

public interface ISambaRealtimeNotifier
{
    Task StartListeningAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Stop takes no cancellation token, unlike every other call here.
    /// </summary>
    Task StopListeningAsync();

    Task NotifyTicketChangedAsync(int ticketId, CancellationToken cancellationToken);

    Task NotifyWorkPeriodChangedAsync(bool isOpen, CancellationToken cancellationToken);

    Task NotifyProductsChangedAsync(CancellationToken cancellationToken);

    Task NotifyEntitiesChangedAsync(CancellationToken cancellationToken);

    Task NotifyCacheChangedAsync(CancellationToken cancellationToken);

    Task NotifyServerCacheChangedAsync(CancellationToken cancellationToken);

    Task SendActionMessageAsync(string message, CancellationToken cancellationToken);
}
