/*
 * Calls the owner's mobile API over real HTTP and a WebSocket on the mobile port of an AgentHost,
 * with waiter endpoints reached through host.Http. Send builds one request per call, with an
 * optional JSON body and X-Client-Id header. It returns the status code along with the parsed
 * body, or a default JsonElement when the body is empty. Most tests start the host through
 * AgentHost.StartAsync. The first test drives start and stop itself to count state events and to
 * check a duplicate start and a busy port.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using CyviLia.App.Services;

namespace CyviLia.Tests;

/// <summary>
/// The owner's mobile endpoints and the service host, over HTTP on the mobile port.
/// </summary>
public class MobileEndpointTests
{
    private static async Task<(HttpStatusCode Status, JsonElement Body)> Send(AgentHost host, HttpMethod method, string path, object? body = null, string? clientId = null)
    {
        // A new client for each call, based at /api/mobile/ so that paths stay relative.
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{host.MobilePort}/api/mobile/") };
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        // The header is sent only when a client id is given; a client id with no session gets 401
        // from users.
        if (clientId is not null)
        {
            request.Headers.Add("X-Client-Id", clientId);
        }

        var response = await http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body yields default(JsonElement), whose ValueKind is Undefined. Callers reading
        // only Status never touch it.
        return (response.StatusCode, text == "" ? default : JsonDocument.Parse(text).RootElement);
    }

    private static Task<(HttpStatusCode Status, JsonElement Body)> Get(AgentHost host, string path, string? clientId = null) => Send(host, HttpMethod.Get, path, null, clientId);

    private static Task<(HttpStatusCode Status, JsonElement Body)> Post(AgentHost host, string path, object? body = null) => Send(host, HttpMethod.Post, path, body);

    [Fact]
    public async Task HostStartsOnBothPortsRefusesASecondStartAndStops()
    {
        await using var host = new AgentHost();
        // Counts StateChanged raises: one start and one stop give 2, so the refused second start
        // and the repeated stop raise none.
        var changes = 0;
        host.Api.StateChanged += (_, _) => changes++;

        await host.StartAsync();
        var waiterStatus = await host.Http.GetFromJsonAsync<JsonElement>("status");
        // A second start while running throws with "artiq isleyir" in its message and leaves the
        // host running.
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Api.StartAsync(default));
        Assert.True(host.Api.IsRunning);
        Assert.True(waiterStatus.GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await Get(host, "work-period")).Status);
        Assert.Contains("artiq isleyir", again.Message);

        await host.Api.StopAsync();
        // A second stop on a stopped host does not throw.
        await host.Api.StopAsync();
        Assert.False(host.Api.IsRunning);
        Assert.Equal(2, changes);
        // After stop the waiter port no longer accepts connections, so the request itself fails.
        await Assert.ThrowsAsync<HttpRequestException>(() => host.Http.GetAsync("status"));

        // Holding the mobile port makes start fail with that port in its message, and the host
        // stays stopped.
        using var taken = new TcpListener(IPAddress.Any, host.MobilePort);
        taken.Start();
        var busy = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Api.StartAsync(default));
        Assert.Contains($"Port {host.MobilePort}", busy.Message);
        Assert.False(host.Api.IsRunning);
    }

    [Fact]
    public async Task DiscoveryAnswersOnlyAFreshCode()
    {
        await using var host = await new AgentHost().StartAsync();
        // Discovery codes are tied to 300-second windows of Unix time. The current and previous
        // windows are accepted, while two windows back or no code at all gives 404.
        var window = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 300;

        Assert.Equal(HttpStatusCode.OK, (await host.Http.GetAsync($"discovery/status?code={LocalApiServerService.CreateDiscoveryCode(window)}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await host.Http.GetAsync($"discovery/status?code={LocalApiServerService.CreateDiscoveryCode(window - 1)}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Http.GetAsync($"discovery/status?code={LocalApiServerService.CreateDiscoveryCode(window - 2)}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Http.GetAsync("discovery/status")).StatusCode);
    }

    [Fact]
    public async Task DeviceSessionsAndPushRegistrations()
    {
        await using var host = await new AgentHost().StartAsync();

        Assert.Equal(HttpStatusCode.Unauthorized, (await Get(host, "users", "phone-1")).Status);
        // A session posted under phone-1 unlocks users for that id, and an unknown appKind such as
        // tv gets 400.
        Assert.Equal(HttpStatusCode.OK, (await Send(host, HttpMethod.Post, "session", new { appKind = "restaurant" }, "phone-1")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(host, HttpMethod.Post, "session", new { appKind = "tv" }, "phone-2")).Status);
        Assert.Equal(HttpStatusCode.OK, (await Get(host, "users", "phone-1")).Status);
        Assert.True(Assert.Single(host.Devices.LoadDevices()).IsOnline);

        // The registration takes its client id from the header, and unregistering needs only the
        // token.
        await Send(host, HttpMethod.Post, "push/register", new { token = "t1", platform = "android" }, "phone-1");
        Assert.Equal("phone-1", Assert.Single(await host.PushStore.LoadAsync(default)).ClientId);
        await Post(host, "push/unregister", new { token = "t1" });
        Assert.Empty(await host.PushStore.LoadAsync(default));
    }

    [Fact]
    public async Task MenuCategoryProductAndPriceChanges()
    {
        await using var host = await new AgentHost().StartAsync();
        var screenMenu = (await Get(host, "menu/screen-menus")).Body[0].GetProperty("id").GetInt32();

        // Each response supplies the id used in the next request: screen menu, then category, then
        // product, then price row.
        var category = (await Post(host, "menu/categories", new { screenMenuId = screenMenu, name = "Ickiler" })).Body.GetProperty("id").GetInt32();
        var product = new { name = "Cay", screenMenuCategoryId = category, portions = new[] { new { name = "Normal", price = 2m } } };
        var created = (await Post(host, "menu/products", product)).Body.GetProperty("menuItemId").GetInt32();
        // Posting the same product again gets 409 Conflict.
        var duplicate = await Post(host, "menu/products", product);
        var row = (await Get(host, "menu/prices")).Body.EnumerateArray().Single(item => item.GetProperty("menuItemId").GetInt32() == created);
        // The prices endpoint takes an array of portion id, price id and new price.
        await Post(host, "menu/prices", new[] { new { portionId = row.GetProperty("portionId").GetInt32(), priceId = row.GetProperty("priceId").GetInt32(), price = 2.5m } });

        Assert.Contains((await Get(host, "menu/snapshot")).Body.GetProperty("products").EnumerateArray(), item => item.GetProperty("name").GetString() == "Cay");
        Assert.Equal(HttpStatusCode.Conflict, duplicate.Status);
        Assert.Equal(2.5m, (await Get(host, $"menu/products/{created}")).Body.GetProperty("portions")[0].GetProperty("price").GetDecimal());
        Assert.Equal(HttpStatusCode.NotFound, (await Get(host, "menu/products/9999")).Status);
    }

    [Fact]
    public async Task APaymentClosesTheTicketAndReachesTheRealtimeFeed()
    {
        await using var host = await new AgentHost().StartAsync();
        var order = await host.OrderAsync(2m);
        using var feed = new ClientWebSocket();
        await feed.ConnectAsync(new Uri($"ws://127.0.0.1:{host.MobilePort}/api/mobile/realtime"), default);
        // The first frame is read before paying, so the next one read is the event caused by the
        // payment.
        await ReceiveAsync(feed);

        var tooMuch = await Post(host, $"tables/open/{order.TicketId}/pay", new { paymentTypeId = host.Cash, amount = 100m });
        // An amount above what is owed gets 409. With no amount given, the payment closes the
        // ticket.
        var paid = await Post(host, $"tables/open/{order.TicketId}/pay", new { paymentTypeId = host.Cash });

        Assert.Equal(HttpStatusCode.Conflict, tooMuch.Status);
        Assert.True(paid.Body.GetProperty("ticketClosed").GetBoolean());
        Assert.Equal("ticketChanged", (await ReceiveAsync(feed)).GetProperty("type").GetString());
        // The ticket is no longer open, so paying it again gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Post(host, $"tables/open/{order.TicketId}/pay", new { paymentTypeId = host.Cash })).Status);
        Assert.Single((await Get(host, $"tickets/closed?startDate={DateTime.Today:yyyy-MM-dd}")).Body.EnumerateArray());
    }

    [Fact]
    public async Task PurchaseInvoicesUsersAndWorkPeriod()
    {
        await using var host = await new AgentHost().StartAsync();
        await new DatabaseMigrationService(host.Db.Settings).MigrateAsync(default);
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var line = new { menuItemId = host.Kebab, productName = "Kebab", quantity = 2m, salePrice = 8m, unitPrice = 5m, includeInRemainingReport = true };

        var invoice = (await Post(host, "purchases/invoices", new { kind = "SoldProduct", firmName = "Firma", invoiceDate = DateTime.Now, lines = new[] { line } })).Body.GetProperty("id").GetInt32();
        // The sold-product line is 2 × 5 = 10. The kind matches regardless of case, and an unknown
        // kind gets 400.
        Assert.Equal(10m, (await Get(host, $"purchases/invoices?kind=soldproduct&startDate={today}")).Body.GetProperty("totalAmount").GetDecimal());
        Assert.Equal(HttpStatusCode.BadRequest, (await Get(host, $"purchases/invoices?kind=other&startDate={today}")).Status);
        await Send(host, HttpMethod.Delete, $"purchases/invoices/{invoice}");
        Assert.Equal(HttpStatusCode.NotFound, (await Get(host, $"purchases/invoices/{invoice}")).Status);

        var role = (await Get(host, "roles")).Body[0].GetProperty("id").GetInt32();
        Assert.Equal(HttpStatusCode.OK, (await Post(host, "users", new { name = "Rauf", pinCode = "5678", roleId = role })).Status);
        // A second user with the same PIN gets 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Post(host, "users", new { name = "Nigar", pinCode = "5678", roleId = role })).Status);
        Assert.Contains((await Get(host, "users")).Body.EnumerateArray(), user => user.GetProperty("name").GetString() == "Rauf");

        // Ending reports the period closed and starting reports it open; a second start while open
        // gets 409.
        Assert.False((await Post(host, "work-period/end")).Body.GetProperty("isOpen").GetBoolean());
        Assert.True((await Post(host, "work-period/start")).Body.GetProperty("isOpen").GetBoolean());
        Assert.Equal(HttpStatusCode.Conflict, (await Post(host, "work-period/start")).Status);
    }

    [Fact]
    public async Task ReportsAndTheirPrints()
    {
        await using var host = await new AgentHost().StartAsync();
        var order = await host.OrderAsync(2m);
        // Paid through the tables service directly; the report then shows 16 for both sales and
        // payments.
        await host.Tables.PayTicketAsync(order.TicketId, host.Cash, null, default);
        var today = DateTime.Today.ToString("yyyy-MM-dd");

        var dayEnd = (await Get(host, $"reports/day-end?startDate={today}&endDate={today}")).Body;
        // Printing writes to the Kassa printer, whose lines host.Pos.PrintedLines reads back.
        await Post(host, $"reports/cash/print?startDate={today}&endDate={today}");

        Assert.Equal(16m, dayEnd.GetProperty("salesTotal").GetDecimal());
        Assert.Equal(16m, dayEnd.GetProperty("paymentTotal").GetDecimal());
        // An end date before the start date gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Get(host, $"reports/cash?startDate={today}&endDate=2000-01-01")).Status);
        var printed = host.Pos.PrintedLines("Kassa");
        Assert.Contains(printed, printedLine => printedLine.Contains("KASSA HESABATI"));
        // The cash line starts with Nagd and ends with 16 in the current culture's "0.00" format.
        Assert.Contains(printed, printedLine => printedLine.StartsWith("Nagd") && printedLine.EndsWith(16m.ToString("0.00")));
    }

    private static async Task<JsonElement> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[4096];
        // The timeout makes a missing event fail the test after ten seconds instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var result = await socket.ReceiveAsync(buffer, timeout.Token);
        // Only the bytes of a single receive of up to 4096 are parsed. Clone gives an element that
        // does not depend on the parsed document.
        return JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)).RootElement.Clone();
    }
}
