/*
 * Accepts mobile realtime connections from HTTP requests, publishes events to them, and reports
 * how many are connected, raising an event when that changes.
 */
using Microsoft.AspNetCore.Http;

namespace CyviLia.App.Services;

public interface IMobileRealtimeHub
{
    event EventHandler? ClientCountChanged;

    int ConnectedRealtimeClientCount { get; }

    Task AcceptClientAsync(HttpContext context, CancellationToken cancellationToken);

    Task PublishAsync(MobileRealtimeEvent realtimeEvent, CancellationToken cancellationToken);
}
