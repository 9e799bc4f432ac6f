using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using CyviLia.App.Services;
using CyviLia.Stubs.MessageServer;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace CyviLia.Tests;

/// <summary>
/// The notifier always talks to the POS message server on 127.0.0.1:9000, where every other test's
/// notifier would reach too, so these runs go alone.
/// </summary>
[CollectionDefinition(nameof(RealtimeNotifierTests), DisableParallelization = true)]
[Collection(nameof(RealtimeNotifierTests))]
public class RealtimeNotifierTests
{
    [Fact]
    public async Task AnnouncesAndListensThroughTheMessageServer()
    {
        // Port 9000 is the first port the notifier tries.
        await using var server = await MessageServerStandIn.StartAsync(9000);
        var terminal = new HubConnection("http://127.0.0.1:9000/");
        var terminalUpdates = new ConcurrentQueue<string>();
        var proxy = terminal.CreateHubProxy("Default");
        // The terminal records every "update" broadcast so the test can see what the notifier
        // sent.
        proxy.On<string>("update", terminalUpdates.Enqueue);
        await terminal.Start();

        var hub = new MobileRealtimeHub();
        var handled = new ConcurrentQueue<MobileRealtimeEvent>();
        // The handler records each event the listener hands on, so the test can count them later.
        var notifier = new SambaRealtimeNotifier(hub, (realtimeEvent, _) => { handled.Enqueue(realtimeEvent); return Task.CompletedTask; });
        await using var feed = await StartFeedAsync(hub);
        using var phone = new ClientWebSocket();
        await phone.ConnectAsync(new Uri($"ws://127.0.0.1:{feed.Urls.First().Split(':').Last()}/feed"), CancellationToken.None);
        var phoneEvents = new ConcurrentQueue<JsonElement>();
        // Receiving runs unawaited in the background and fills phoneEvents until the socket leaves
        // the Open state.
        _ = ReceiveAsync(phone, phoneEvents);

        // Sending needs no listener, so the terminal already sees a message ending
        // ":<TICKET_REFRESH>4242" before listening starts.
        await notifier.NotifyTicketChangedAsync(4242, CancellationToken.None);
        await WaitUntil(() => terminalUpdates.Any(message => message.EndsWith(":<TICKET_REFRESH>4242")));

        await notifier.StartListeningAsync(CancellationToken.None);
        // Waiting for three connections, the terminal's among them, means the listener is
        // connected before the terminal's message goes out.
        await WaitUntil(() => server.ConnectedClientCount >= 3);
        // A message from another terminal, in the form "sender:<TICKET_REFRESH>id", should reach
        // both the handler and the phone as a change to ticket 77.
        await proxy.Invoke("send", "terminal-2:<TICKET_REFRESH>77");
        await notifier.NotifyProductsChangedAsync(CancellationToken.None);
        // The ValueKind check comes first so that GetInt32 is never called on a non-number
        // ticketId.
        await WaitUntil(() => handled.Any(item => item.TicketId == 77) && phoneEvents.Any(item => item.GetProperty("ticketId").ValueKind == JsonValueKind.Number && item.GetProperty("ticketId").GetInt32() == 77));
        // The pause gives late or duplicate events time to arrive, so the Single checks below can
        // catch them.
        await Task.Delay(500);

        Assert.Contains(terminalUpdates, message => message.EndsWith(":<RESET_PRODUCTS>0"));
        // The handler holds only the other terminal's ticket change, while the phone holds exactly
        // one productsChanged event.
        Assert.Equal("ticketChanged", Assert.Single(handled).Type);
        Assert.Single(phoneEvents, item => item.GetProperty("type").GetString() == "productsChanged");
        await notifier.StopListeningAsync();
        terminal.Stop();
    }

    [Fact]
    public async Task TheListenerReachesALaterPortWhenTheFirstIsDead()
    {
        // Nothing listens on 9000 here, so the listener must move past that failed port to reach
        // 8080.
        await using var server = await MessageServerStandIn.StartAsync(8080);
        var notifier = new SambaRealtimeNotifier(new MobileRealtimeHub());

        await notifier.StartListeningAsync(CancellationToken.None);
        await WaitUntil(() => server.ConnectedClientCount >= 1);
        await notifier.StopListeningAsync();
    }

    [Fact]
    public async Task APhoneGoneDuringTheGreetingLeavesTheFeed()
    {
        var hub = new MobileRealtimeHub();
        await using var feed = await StartFeedAsync(hub);
        using var phone = new ClientWebSocket();

        // /gone hands the hub a token that is already cancelled, and the test needs the client to
        // be dropped so the count falls to zero.
        await phone.ConnectAsync(new Uri($"ws://127.0.0.1:{feed.Urls.First().Split(':').Last()}/gone"), CancellationToken.None);

        await WaitUntil(() => hub.ConnectedRealtimeClientCount == 0);
    }

    [Fact]
    public async Task RequiredMessageFailsWithThePortsTriedWhenNoServerAnswers()
    {
        // With no server running every port fails, and the message names each tried port followed
        // by a colon.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new SambaRealtimeNotifier().SendActionMessageAsync("x", CancellationToken.None));

        Assert.Contains("9000:", error.Message);
        Assert.Contains("8080:", error.Message);
    }

    private static async Task<WebApplication> StartFeedAsync(MobileRealtimeHub hub)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the operating system pick a free port, which is read back from app.Urls
        // after the app starts.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/feed", context => hub.AcceptClientAsync(context, context.RequestAborted));
        // A request whose phone is already gone.
        app.Map("/gone", context => hub.AcceptClientAsync(context, new CancellationToken(true)));
        await app.StartAsync();
        return app;
    }

    private static async Task ReceiveAsync(WebSocket socket, ConcurrentQueue<JsonElement> events)
    {
        var buffer = new byte[4096];
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            // Each frame is taken to be one whole JSON document of at most 4096 bytes; Clone keeps
            // the element usable after the document goes out of scope.
            events.Enqueue(JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)).RootElement.Clone());
        }
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // At most 100 checks 100 ms apart, about ten seconds; the final assert turns a timeout
        // into a test failure.
        for (var attempt = 0; attempt < 100 && !condition(); attempt++)
        {
            await Task.Delay(100);
        }

        Assert.True(condition());
    }
}
