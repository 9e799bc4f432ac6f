/*
 * Tests the waiter HTTP API end to end through a started AgentHost: login, tables and menu,
 * ordering, kitchen submit, bill printing with its lock, notes, moves, refunds and the work-period
 * rule. Send posts JSON when a body is given and otherwise sends a GET, returning the status and
 * the parsed body. Get reads one property from that body. Statuses such as 400, 401, 403 and 409
 * show which rule refused a request.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CyviLia.App.Models;

namespace CyviLia.Tests;

public class WaiterEndpointTests
{
    private static async Task<(HttpStatusCode Status, JsonElement Body)> Send(AgentHost host, string path, object? body = null)
    {
        var response = body is null ? await host.Http.GetAsync(path) : await host.Http.PostAsJsonAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body gives a default JsonElement, so replies that carry only a status still
        // return.
        return (response.StatusCode, text == "" ? default : JsonDocument.Parse(text).RootElement);
    }

    /// <summary>
    /// GetProperty throws when the body lacks the property, which fails the test.
    /// </summary>
    private static async Task<JsonElement> Get(AgentHost host, string path, string property, object? body = null) => (await Send(host, path, body)).Body.GetProperty(property);

    private static object Order(AgentHost host, decimal quantity) => new { userId = host.WaiterId, menuItemId = host.Kebab, portionId = host.Portion, quantity };

    [Fact]
    public async Task LoginTablesAndMenu()
    {
        await using var host = await new AgentHost().StartAsync();

        Assert.Equal("Aysel", (await Get(host, "auth/login", "name", new { pinCode = "1234" })).GetString());
        // A wrong PIN gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(host, "auth/login", new { pinCode = "1" })).Status);
        Assert.Equal(["Masa 1", "Masa 2"], (await Send(host, "tables")).Body.EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        Assert.Equal("Yemek", (await Send(host, "menu/categories")).Body[0].GetProperty("name").GetString());
        Assert.Equal(8m, (await Send(host, "menu/products")).Body[0].GetProperty("price").GetDecimal());
    }

    [Fact]
    public async Task AnOrderOpensATicketOnAnEmptyTableAndTheNextJoinsIt()
    {
        await using var host = await new AgentHost().StartAsync();

        // The first order on empty Table1 opens a ticket, with 2 at 8 = 16.
        var ticketId = (await Get(host, $"tables/{host.Table1}/orders", "ticketId", Order(host, 2m))).GetInt32();
        // The next order joins the same ticket through the open-ticket route: 16 + 8 = 24.
        Assert.Equal(24m, (await Get(host, $"tables/open/{ticketId}/orders", "ticketTotalAmount", Order(host, 1m))).GetDecimal());
        Assert.Equal("Yeni Siparişler", (await Get(host, $"tables/{host.Table1}/details", "status")).GetString());
        Assert.Equal(2, (await Get(host, $"tables/open/{ticketId}", "orders")).GetArrayLength());
        Assert.False((await Get(host, $"tables/{host.Table2}/details", "isOccupied")).GetBoolean());
        // A zero quantity gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(host, $"tables/open/{ticketId}/orders", Order(host, 0m))).Status);
    }

    [Fact]
    public async Task SubmitPrintsInTheKitchenAndOnlyUnsubmittedOrdersCancel()
    {
        await using var host = await new AgentHost().StartAsync();
        var first = await host.OrderAsync(2m);
        var second = (await Get(host, $"tables/open/{first.TicketId}/orders", "orderId", Order(host, 1m))).GetInt32();

        await Send(host, $"tables/open/{first.TicketId}/submit", new { userId = host.WaiterId, orderIds = new[] { first.OrderId } });

        // Only the submitted order goes to the Metbex printer, under a header with the table and
        // the waiter.
        Assert.Equal(["METBEX Masa 1 Aysel", "- 2 Kebab"], host.Pos.PrintedLines("Metbex"));
        // The submitted order's cancel gets 409, and cancelling the unsubmitted order leaves the
        // first order's 16.
        Assert.Equal(HttpStatusCode.Conflict, (await Send(host, $"orders/{first.OrderId}/cancel", new { userId = host.WaiterId })).Status);
        Assert.Equal(16m, (await Get(host, $"orders/{second}/cancel", "ticketTotalAmount", new { userId = host.WaiterId })).GetDecimal());
    }

    [Fact]
    public async Task TheBillLocksTheTicketUntilUnlocked()
    {
        await using var host = await new AgentHost().StartAsync();
        var ticketId = (await host.OrderAsync(2m)).TicketId;

        // With an empty order id list the Kassa bill still lists the ticket's order, 2 x 8 =
        // 16.00, and the ticket becomes locked.
        await Send(host, $"tables/open/{ticketId}/print-bill", new { userId = host.WaiterId, orderIds = Array.Empty<int>() });

        Assert.Equal(["HESAB 101 Aysel", "2 Kebab 16.00"], host.Pos.PrintedLines("Kassa"));
        Assert.True((await Get(host, $"tables/open/{ticketId}", "isLocked")).GetBoolean());
        // A locked ticket refuses new orders with 409 until it is unlocked.
        Assert.Equal(HttpStatusCode.Conflict, (await Send(host, $"tables/open/{ticketId}/orders", Order(host, 1m))).Status);
        await Send(host, $"tables/open/{ticketId}/unlock", new { userId = host.WaiterId });
        Assert.False((await Get(host, $"tables/open/{ticketId}", "isLocked")).GetBoolean());
    }

    [Fact]
    public async Task NoteAndMove()
    {
        await using var host = await new AgentHost().StartAsync();
        var ticketId = (await host.OrderAsync(1m)).TicketId;

        // The note is stored trimmed as "Tez" and moves to Table2 with the ticket.
        await Send(host, $"tables/open/{ticketId}/note", new { userId = host.WaiterId, note = " Tez " });
        await Send(host, $"tables/open/{ticketId}/move", new { userId = host.WaiterId, targetEntityId = host.Table2 });

        Assert.Equal("Tez", (await Get(host, $"tables/{host.Table2}/details", "note")).GetString());
        Assert.Equal("Bos", host.TableStatus(host.Table1));
    }

    [Fact]
    public async Task RefundWithThePermission()
    {
        await using var host = await new AgentHost(new WaiterAgentPermissions { AllowRefundOrders = true }).StartAsync();
        var order = await host.OrderAsync(2m);

        await Send(host, $"orders/{order.OrderId}/refund", new { userId = host.WaiterId, quantity = 1m });

        // Refunding 1 of 2 leaves 8.
        Assert.Equal(8m, (await Get(host, $"tables/open/{order.TicketId}", "totalAmount")).GetDecimal());
    }

    [Fact]
    public async Task RefundWithoutPermissionAndOrdersInAClosedWorkPeriodAreRefused()
    {
        await using var host = await new AgentHost().StartAsync();
        var order = await host.OrderAsync(2m);
        // Every work period now has an end date, and the app then refuses new orders with the
        // message below.
        host.Db.Execute("UPDATE WorkPeriods SET EndDate = @end", new { end = DateTime.Now.AddHours(1) });

        // Without AllowRefundOrders the refund gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(host, $"orders/{order.OrderId}/refund", new { userId = host.WaiterId, quantity = 1m })).Status);
        Assert.Equal("Is gunu acilmayib. Evvelce gun basi edin.", (await Get(host, $"tables/{host.Table2}/orders", "message", Order(host, 1m))).GetString());
    }
}
