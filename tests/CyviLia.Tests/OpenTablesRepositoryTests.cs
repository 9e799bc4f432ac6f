/*
 * Seeds a small point-of-sale data set in a fresh database and checks OpenTablesRepository against
 * it: listing tables with their open ticket, per-waiter access, moving a ticket and changing its
 * note, and the refund and gift activity feed. Every test builds and disposes its own PosSeed, so
 * no rows carry over between tests. Ids come from the identity values returned by each insert, so
 * assertions compare against seed properties rather than fixed numbers.
 */
using CyviLia.App.Services;

namespace CyviLia.Tests;

/// <summary>
/// Roles and users (an admin, waiters Ali and Veli), three tables and a customer, Ali's open ticket
/// on table 1 (a live, a refunded and a gifted order), Veli's on table 2 and a paid closed one on
/// table 3.
/// </summary>
public sealed class PosSeed : IDisposable
{
    /// <summary>
    /// Reference instant for every row: tickets are dated two hours earlier and last paid one hour
    /// earlier, and state changes on orders are stamped exactly at At. The activity test queries
    /// one minute either side of it.
    /// </summary>
    public static readonly DateTime At = new(2025, 3, 1, 12, 0, 0);
    /// <summary>
    /// Kept so that Ticket can link each ticket to its table through a TicketEntities row with the
    /// table entity type.
    /// </summary>
    private readonly int tableType;

    /// <summary>
    /// Insert order matters here: Tables must exist before Ticket links to them, and Open must
    /// exist before the refunded and gifted orders point at it.
    /// </summary>
    public PosSeed()
    {
        var admin = Db.Insert("UserRoles", new { Name = "Admin", IsAdmin = true, DepartmentId = 1 });
        WaiterRole = Db.Insert("UserRoles", new { Name = "Garson", IsAdmin = false, DepartmentId = 1 });
        Db.Insert("Users", new { Name = "Administrator", PinCode = "1234", UserRole_Id = admin });
        Ali = Db.Insert("Users", new { Name = "Ali", PinCode = "1111", UserRole_Id = WaiterRole });
        Veli = Db.Insert("Users", new { Name = "Veli", PinCode = "2222", UserRole_Id = WaiterRole });
        tableType = Db.Insert("EntityTypes", new { Name = "Masalar", EntityName = "Table" });
        var customers = Db.Insert("EntityTypes", new { Name = "Musteriler", EntityName = "Customer" });
        Tables = new[] { "Masa 1", "Masa 2", "Masa 3" }.Select(name => Db.Insert("Entities", new { Name = name, EntityTypeId = tableType })).ToArray();
        Customer = Db.Insert("Entities", new { Name = "Ahmet", EntityTypeId = customers });
        // Only Tables[0] gets a state row. The move test therefore expects an empty parsed state
        // name for Tables[1], which has none.
        Db.Insert("EntityStateValues", new { EntityId = Tables[0], LastUpdateTime = At, EntityStates = SambaEntityStatus.BuildStateJson(SambaEntityStatus.NewOrders, At) });
        // Open sits on Tables[0], and its remaining amount of 7 equals the live order's 2 x 3.50.
        Open = Ticket(0, false, "Ali", 7m);
        Refunded = Order(Open, "Ali", "Kola", SambaOrderStateJson.SetState(null, SambaOrderStates.StateName, SambaOrderStates.Refund, At));
        // The gifted order is created by Veli on Ali's ticket, yet the access test still refuses
        // Veli on Open.
        Gifted = Order(Open, "Veli", "Cay", SambaOrderStateJson.SetState(null, SambaOrderStates.StateName, SambaOrderStates.Gift, At));
        OtherOpen = Ticket(1, false, "Veli", 7m);
        // Closed sits on Tables[2] with nothing remaining and a Paid state. The payment below
        // covers its full 7.
        Closed = Ticket(2, true, "Ali", 0m);
        Db.Insert("Payments", new { TicketId = Closed, Name = "Nagd", Date = At.AddHours(-1), Amount = 7m });
    }

    public PosDatabase Db { get; } = new();
    public int WaiterRole { get; }
    public int Ali { get; }
    public int Veli { get; }
    public int[] Tables { get; }
    public int Customer { get; }
    public int Open { get; }
    public int OtherOpen { get; }
    public int Closed { get; }
    public int Refunded { get; }
    public int Gifted { get; }

    /// <summary>
    /// A ticket on the table (0 to 2) with one live order of 2 x 3.50 by the waiter.
    /// </summary>
    private int Ticket(int table, bool closed, string waiter, decimal remaining)
    {
        // Open tickets get the Locked ticket state and closed ones get Paid. Every ticket totals
        // 7, whatever remaining amount is passed.
        var id = Db.Insert("Tickets", new
        {
            TicketNumber = $"T{table + 1}", Date = At.AddHours(-2), LastPaymentDate = At.AddHours(-1), LastUpdateTime = At, IsClosed = closed, RemainingAmount = remaining,
            TotalAmount = 7m, TicketStates = SambaTicketStatus.BuildStateJson(closed ? SambaTicketStatus.Paid : SambaTicketStatus.Locked, At),
        });
        // The link row repeats the table's entity name, "Masa n" for table index n - 1.
        Db.Insert("TicketEntities", new { Ticket_Id = id, EntityTypeId = tableType, EntityId = Tables[table], EntityName = $"Masa {table + 1}" });
        // Passing null states makes this the live order, with quantity 2 at 3.50 each, which gives
        // the ticket total of 7.
        Order(id, waiter, "Doner", null, 2m);
        return id;
    }

    /// <summary>
    /// CalculatePrice is true only for orders without states. Orders with states get
    /// LastUpdateDateTime = At, which places them inside the activity window starting one minute
    /// before At and outside the one starting one minute after.
    /// </summary>
    private int Order(int ticket, string user, string name, string? states, decimal quantity = 1m) => Db.Insert("Orders", new
    {
        TicketId = ticket, MenuItemName = name, PortionName = "Normal", Price = 3.5m, Quantity = quantity, Locked = true, CalculatePrice = states is null,
        DecreaseInventory = true, OrderNumber = 1, CreatingUserName = user, CreatedDateTime = At.AddHours(-2), LastUpdateDateTime = states is null ? At.AddHours(-2) : At,
        OrderStates = states, OrderUid = Guid.NewGuid().ToString("N"),
    });

    public void Dispose() => Db.Dispose();
}

public sealed class OpenTablesRepositoryTests
{
    [Fact]
    public async Task ListsTablesWithTheirOpenTicketAndTheDetailsOfAnOpenOne()
    {
        using var seed = new PosSeed();
        var repository = new OpenTablesRepository(seed.Db.Settings);

        // Tables come back in insertion order. Tables[2] has only the closed ticket, so its
        // TicketId is null, IsOccupied is false and its creator name is empty.
        var tables = await repository.LoadAllTablesAsync(default);
        Assert.Equal(["Masa 1", "Masa 2", "Masa 3"], tables.Select(table => table.Name));
        Assert.Equal([seed.Open, seed.OtherOpen, null], tables.Select(table => table.TicketId));
        Assert.Equal([true, true, false], tables.Select(table => table.IsOccupied));
        Assert.Equal(["Ali", "Veli", ""], tables.Select(table => table.CreatedUserName));
        Assert.True(tables[0].IsLocked);
        Assert.Equal(SambaEntityStatus.NewOrders, SambaEntityStatus.Parse(tables[0].EntityStates).Name);
        // Only the two tables holding open tickets count; the closed ticket's table is left out.
        Assert.Equal(2, (await repository.LoadOpenTablesAsync(default)).Count);
        Assert.Equal([seed.OtherOpen], (await repository.LoadOpenTicketsForEntityAsync(seed.Tables[1], default)).Select(row => row.TicketId));

        var details = await repository.LoadOpenTableDetailsAsync(seed.Open, default);
        Assert.Equal("Masa 1", details!.Table.TableName);
        // Orders follow insertion order: live, refunded, gifted. The refunded and gifted orders
        // each total 0 although they are priced at 3.50 x 1.
        Assert.Equal([(false, false, 7m), (true, false, 0m), (false, true, 0m)], details.Orders.Select(order => (order.IsRefunded, order.IsGifted, order.Total)));
        // A closed ticket yields no details at all.
        Assert.Null(await repository.LoadOpenTableDetailsAsync(seed.Closed, default));
    }

    [Fact]
    public async Task AWaiterReachesOnlyTheTicketsHeOpened()
    {
        using var seed = new PosSeed();
        var repository = new OpenTablesRepository(seed.Db.Settings);

        // Ali also created the closed ticket on Tables[2], but only Tables[0] is returned.
        Assert.Equal([seed.Tables[0]], await repository.LoadWaiterAccessibleEntityIdsAsync(seed.Ali, default));
        Assert.True(await repository.WaiterCanAccessTicketAsync(seed.Open, seed.Ali, default));
        Assert.False(await repository.WaiterCanAccessTicketAsync(seed.OtherOpen, seed.Ali, default));
        Assert.False(await repository.WaiterCanAccessTicketAsync(seed.Open, seed.Veli, default));
    }

    [Fact]
    public async Task MovesATicketToAFreeTableAndChangesItsNote()
    {
        using var seed = new PosSeed();
        var repository = new OpenTablesRepository(seed.Db.Settings);

        // Tables[2] holds only a closed ticket, so the move onto it succeeds.
        await repository.MoveTicketToTableAsync(seed.Open, seed.Tables[2], default);
        // The note is stored trimmed, as the assertion below shows.
        await repository.UpdateTicketNoteAsync(seed.Open, "  az duzlu  ", default);

        Assert.Equal(seed.Tables[2], seed.Db.Scalar<int>("SELECT EntityId FROM TicketEntities WHERE Ticket_Id = @id", new { id = seed.Open }));
        Assert.Equal("az duzlu", seed.Db.Scalar<string>("SELECT Note FROM Tickets WHERE Id = @id", new { id = seed.Open }));
        var tables = await repository.LoadAllTablesAsync(default);
        Assert.Equal([null, seed.OtherOpen, seed.Open], tables.Select(table => table.TicketId));
        // After the move, the old table's state reads Available and the new one reads NewOrders.
        // Tables[1] was never touched and has no state row, so its name stays empty.
        Assert.Equal([SambaEntityStatus.Available, "", SambaEntityStatus.NewOrders], tables.Select(table => SambaEntityStatus.Parse(table.EntityStates).Name));
    }

    [Fact]
    public async Task RefusesAMoveToAnythingButATableAndANoteForAnUnknownTicket()
    {
        using var seed = new PosSeed();
        var repository = new OpenTablesRepository(seed.Db.Settings);

        // The failing moves try a customer entity, a missing entity id and a closed ticket. The
        // failing note update targets a missing ticket. Each throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.MoveTicketToTableAsync(seed.Open, seed.Customer, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.MoveTicketToTableAsync(seed.Open, 999, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.MoveTicketToTableAsync(seed.Closed, seed.Tables[2], default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.UpdateTicketNoteAsync(999, "x", default));
        // None of the failed moves changed the link, which still points at Tables[0].
        Assert.Equal(seed.Tables[0], seed.Db.Scalar<int>("SELECT EntityId FROM TicketEntities WHERE Ticket_Id = @id", new { id = seed.Open }));
    }

    [Fact]
    public async Task ReportsEachRefundAndGiftOnceFromTheGivenTime()
    {
        using var seed = new PosSeed();
        var repository = new OpenTablesRepository(seed.Db.Settings);

        var events = await repository.LoadRecentActivityEventsAsync(PosSeed.At.AddMinutes(-1), default);

        // Event ids take the form "refund:{orderId}" or "gift:{orderId}", and the table name comes
        // from the ticket's link. The live Doner orders produce no events.
        Assert.Equal([($"refund:{seed.Refunded}", "Kola", "Masa 1"), ($"gift:{seed.Gifted}", "Cay", "Masa 1")],
            events.Select(e => (e.EventId, e.ProductName, e.TableName)));
        Assert.Empty(await repository.LoadRecentActivityEventsAsync(PosSeed.At.AddMinutes(1), default));
    }
}
