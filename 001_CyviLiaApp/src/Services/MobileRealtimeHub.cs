using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace CyviLia.App.Services;

public sealed class MobileRealtimeHub : IMobileRealtimeHub
{
    /// <summary>
    /// Web defaults serialize envelope members in camelCase, so clients receive "sequence", "type",
    /// "ticketId" and so on.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ConcurrentDictionary<Guid, WebSocket> _clients = new();
    private readonly ConditionalWeakTable<WebSocket, SemaphoreSlim> _sendLocks = new();
    private long _sequence;

    public event EventHandler? ClientCountChanged;

    public int ConnectedRealtimeClientCount => _clients.Count;

    public async Task AcceptClientAsync(HttpContext context, CancellationToken cancellationToken)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            await context.Response.WriteAsync("WebSocket required.", cancellationToken);
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var clientId = Guid.NewGuid();
        // The client is registered before the greeting is sent, so events published during the
        // handshake can already reach it.
        _clients[clientId] = socket;
        ClientCountChanged?.Invoke(this, EventArgs.Empty);

        var buffer = new byte[1024];
        try
        {
            // Each greeting takes its own sequence number from the shared counter, so any one client
            // sees gaps between the numbers it receives. A greeting that fails ends the client below.
            await SendAsync(socket, CreateEnvelope(new MobileRealtimeEvent("connected")), cancellationToken);

            // Incoming data is read and discarded. The loop only exists to notice a close frame, a
            // dropped connection or cancellation.
            while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
            }
        }
        catch
        {
            // Network and mobile-client lifecycle errors are normal.
        }
        finally
        {
            // The count event fires only when this call did the removal. If a failed broadcast
            // already removed the client, it fired the event and it does not fire again here.
            if (_clients.TryRemove(clientId, out _))
            {
                ClientCountChanged?.Invoke(this, EventArgs.Empty);
            }

            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                // This uses CancellationToken.None so the close handshake is still attempted after
                // the request token has been cancelled.
                try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", CancellationToken.None); }
                catch { }
            }
        }
    }

    public async Task PublishAsync(MobileRealtimeEvent realtimeEvent, CancellationToken cancellationToken)
    {
        if (_clients.IsEmpty)
        {
            return;
        }

        var envelope = CreateEnvelope(realtimeEvent);
        // One envelope and one sequence number are shared by every client in this broadcast. Each
        // send catches its own failure, so WhenAll never faults because of one client.
        await Task.WhenAll(_clients.Select(item => SendBestEffortAsync(item.Key, item.Value, envelope, cancellationToken)));
    }

    private object CreateEnvelope(MobileRealtimeEvent realtimeEvent)
        => new
        {
            Sequence = Interlocked.Increment(ref _sequence),
            TimestampUtc = DateTimeOffset.Now,
            Type = realtimeEvent.Type,
            TicketId = realtimeEvent.TicketId,
            EntityId = realtimeEvent.EntityId,
            Reason = realtimeEvent.Reason
        };

    private async Task SendBestEffortAsync(Guid clientId, WebSocket socket, object envelope, CancellationToken cancellationToken)
    {
        try
        {
            // A socket that is closing or aborted is dropped from the broadcast set without trying
            // to send to it.
            if (socket.State != WebSocketState.Open)
            {
                RemoveClient(clientId);
                return;
            }

            await SendAsync(socket, envelope, cancellationToken);
        }
        catch
        {
            RemoveClient(clientId);
        }
    }

    private void RemoveClient(Guid clientId)
    {
        if (_clients.TryRemove(clientId, out _))
        {
            ClientCountChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task SendAsync(WebSocket socket, object envelope, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.Serialize(envelope, JsonOptions);
        var bytes = Encoding.UTF8.GetBytes(payload);
        // A WebSocket allows one send at a time, so the greeting and overlapping broadcasts to the
        // same client wait for each other.
        var sendLock = _sendLocks.GetValue(socket, _ => new SemaphoreSlim(1, 1));
        await sendLock.WaitAsync(cancellationToken);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
        }
        finally
        {
            sendLock.Release();
        }
    }
}
