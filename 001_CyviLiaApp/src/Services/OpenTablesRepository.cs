/*
 * Reads and changes restaurant tables and the tickets open on them, using SQL directly against the
 * POS database. LoadTicketsAsync is the shared query: the listing, detail and waiter-access
 * methods all call it with an optional extra condition and an @id value. Table state is a JSON
 * text in EntityStateValues. MoveTicketToTableAsync and FreeTablesAsync change it in the same
 * transaction as the ticket change, through SetEntityStatesAsync, which updates the row or inserts
 * one when none exists. The SQL fragment builders and these helpers are internal, and the report
 * and print services embed the fragments in their own queries.
 */
using System.Data;
using CyviLia.App.Models;
using Microsoft.Data.SqlClient;

namespace CyviLia.App.Services;

/// <summary>
/// Holds only the settings service; each method opens and disposes its own connection, except the
/// internal helpers, which use the caller's connection and transaction.
/// </summary>
public sealed class OpenTablesRepository : IOpenTablesRepository
{
    private readonly ISambaSettingsService _settingsService;

    public OpenTablesRepository(ISambaSettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>
    /// Tables are the entities of the POS's table entity type (entity name "Table", "Masa" in local
    /// setups); the entity types that tickets carry would also admit customers.
    /// </summary>
    internal static string TableTypePredicate(string entityTypeAlias) =>
        $"{entityTypeAlias}.EntityName IN (N'Table', N'Masa')";

    /// <summary>
    /// The user who opened the ticket: the creator of its first order.
    /// </summary>
    internal static string CreatedUserNameSql(string ticketAlias) =>
        $"COALESCE((SELECT TOP (1) firstOrder.CreatingUserName FROM Orders firstOrder WHERE firstOrder.TicketId = {ticketAlias}.Id ORDER BY firstOrder.Id), N'')";

    /// <summary>
    /// Gives the name of the ticket's first table link by TicketEntities id, or an empty string
    /// when the ticket carries only entities of other types.
    /// </summary>
    internal static string TableNameSql(string ticketAlias) => $"""
        COALESCE((SELECT TOP (1) tableEntity.EntityName
            FROM TicketEntities tableEntity
            JOIN EntityTypes tableType ON tableType.Id = tableEntity.EntityTypeId
            WHERE tableEntity.Ticket_Id = {ticketAlias}.Id AND {TableTypePredicate("tableType")}
            ORDER BY tableEntity.Id), N'')
        """;

    /// <summary>
    /// Lists every table with its newest open ticket. The open tickets are loaded first, on their
    /// own connection, and matched to each table row in memory by entity id. A table with no open
    /// ticket gets nulls and zeros in the ticket columns.
    /// </summary>
    public async Task<IReadOnlyList<RestaurantTableRow>> LoadAllTablesAsync(CancellationToken cancellationToken)
    {
        var tickets = await LoadTicketsAsync(string.Empty, 0, cancellationToken);
        await using var connection = await SambaDatabase.OpenAsync(_settingsService, cancellationToken);
        await using var command = new SqlCommand($"""
SELECT e.Id, COALESCE(e.Name, N''), COALESCE(v.EntityStates, N'')
FROM Entities e
JOIN EntityTypes et ON et.Id = e.EntityTypeId
LEFT JOIN EntityStateValues v ON v.EntityId = e.Id
WHERE {TableTypePredicate("et")}
ORDER BY e.Id;
""", connection);
        return await SambaDatabase.ReadAsync(command, reader =>
        {
            var open = tickets.Where(ticket => ticket.EntityId == reader.GetInt32(0)).Select(ticket => ticket.Row).ToList();
            // Tickets come newest first; the table shows the newest.
            var newest = open.FirstOrDefault();
            // Both boolean arguments state whether an open ticket exists. The final argument
            // counts every open ticket on the table, not just the newest.
            return new RestaurantTableRow(
                reader.GetInt32(0), reader.GetString(1), newest is not null, newest?.TicketId,
                newest?.TicketNumber ?? string.Empty, newest?.Date, newest?.CreatedUserName ?? string.Empty,
                newest?.LastOrderNumber ?? 0, newest is not null, newest?.TotalAmount, newest?.RemainingAmount,
                reader.GetString(2), newest?.IsLocked ?? false, newest?.TicketStates ?? string.Empty, open.Count);
        }, cancellationToken);
    }

    public async Task<IReadOnlyList<OpenTableRow>> LoadOpenTablesAsync(CancellationToken cancellationToken)
    {
        // An empty condition with id 0: the @id parameter is still sent but the query does not use
        // it.
        return (await LoadTicketsAsync(string.Empty, 0, cancellationToken)).Select(ticket => ticket.Row).ToList();
    }

    public async Task<IReadOnlyList<OpenTableRow>> LoadOpenTicketsForEntityAsync(int entityId, CancellationToken cancellationToken)
    {
        return (await LoadTicketsAsync("AND e.Id = @id", entityId, cancellationToken)).Select(ticket => ticket.Row).ToList();
    }

    public async Task<OpenTableDetails?> LoadOpenTableDetailsAsync(int ticketId, CancellationToken cancellationToken)
    {
        // A ticket linked to several tables gives one row per table, and the first row is taken.
        // No row means the ticket is closed, hidden or not on a table, and null is returned.
        var tickets = await LoadTicketsAsync("AND t.Id = @id", ticketId, cancellationToken);
        if (tickets.Count == 0)
        {
            return null;
        }

        await using var connection = await SambaDatabase.OpenAsync(_settingsService, cancellationToken);
        return new OpenTableDetails(tickets[0].Row, await LoadOrdersAsync(connection, ticketId, cancellationToken));
    }

    /// <summary>
    /// Returns the tables that hold at least one visible open ticket whose first order this user
    /// created.
    /// </summary>
    public async Task<IReadOnlySet<int>> LoadWaiterAccessibleEntityIdsAsync(int userId, CancellationToken cancellationToken)
    {
        return (await LoadWaiterTicketsAsync(userId, cancellationToken)).Select(ticket => ticket.EntityId).ToHashSet();
    }

    public async Task<bool> WaiterCanAccessTicketAsync(int ticketId, int userId, CancellationToken cancellationToken)
    {
        // The check uses the same ticket list, so a closed ticket, or one whose first order
        // another user created, gives false.
        return (await LoadWaiterTicketsAsync(userId, cancellationToken)).Any(ticket => ticket.Row.TicketId == ticketId);
    }

    /// <summary>
    /// Orders refunded or gifted are found by their last update time, one event per state.
    /// </summary>
    public async Task<IReadOnlyList<TableActivityEventRow>> LoadRecentActivityEventsAsync(DateTime since, CancellationToken cancellationToken)
    {
        await using var connection = await SambaDatabase.OpenAsync(_settingsService, cancellationToken);
        await using var command = new SqlCommand($"""
SELECT o.Id, t.Id, COALESCE(t.TicketNumber, N''), {TableNameSql("t")}, COALESCE(o.MenuItemName, N''),
    o.Quantity, o.Price, o.OrderStates, o.LastUpdateDateTime
FROM Orders o
JOIN Tickets t ON t.Id = o.TicketId
WHERE o.LastUpdateDateTime >= @since
  AND (o.OrderStates LIKE @refund OR o.OrderStates LIKE @gift)
ORDER BY o.LastUpdateDateTime, o.Id;
""", connection);
        command.Parameters.Add("@since", SqlDbType.DateTime).Value = since;
        command.Parameters.Add("@refund", SqlDbType.NVarChar, 100).Value = $"%{SambaOrderStates.Refund}%";
        command.Parameters.Add("@gift", SqlDbType.NVarChar, 100).Value = $"%{SambaOrderStates.Gift}%";
        // Each row turns into zero, one or two events. An order both refunded and gifted gives one
        // event of each type, with ids "refund:<order id>" and "gift:<order id>".
        var events = await SambaDatabase.ReadAsync(command, reader =>
            // The LIKE only narrows the rows; the state JSON decides.
            new[] { (EventType: "refund", State: SambaOrderStates.Refund), (EventType: "gift", State: SambaOrderStates.Gift) }
                .Where(type => SambaOrderStateJson.HasState(reader.GetString(7), SambaOrderStates.StateName, type.State))
                .Select(type => new TableActivityEventRow(
                    $"{type.EventType}:{reader.GetInt32(0)}", reader.GetInt32(1), reader.GetString(2), reader.GetString(3),
                    reader.GetString(4), reader.GetDecimal(5), reader.GetDecimal(6), type.EventType, reader.GetDateTime(8)))
                .ToList(), cancellationToken);
        // Flattens the per-row lists into one list, still ordered by update time and then order
        // id.
        return events.SelectMany(rows => rows).ToList();
    }

    public async Task MoveTicketToTableAsync(int ticketId, int targetEntityId, CancellationToken cancellationToken)
    {
        await using var connection = await SambaDatabase.OpenAsync(_settingsService, cancellationToken);
        // Every step below runs in this transaction, which is committed only at the end. A failure
        // before the commit rolls back the link change and both table states together.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken);
        await using var command = new SqlCommand($"""
SELECT te.Id, te.EntityId, COALESCE(v.EntityStates, N'')
FROM Tickets t
JOIN TicketEntities te ON te.Ticket_Id = t.Id
JOIN EntityTypes et ON et.Id = te.EntityTypeId
LEFT JOIN EntityStateValues v ON v.EntityId = te.EntityId
WHERE t.Id = @id AND t.IsClosed = 0 AND {TableTypePredicate("et")}
ORDER BY te.Id;
""", connection, transaction);
        command.Parameters.Add("@id", SqlDbType.Int).Value = ticketId;
        // The query also requires the ticket to be open; only the first table link found, by link
        // id, is moved.
        var sources = await SambaDatabase.ReadAsync(command, reader => (Id: reader.GetInt32(0), EntityId: reader.GetInt32(1), States: reader.GetString(2)), cancellationToken);
        if (sources.Count == 0)
        {
            throw new InvalidOperationException("Aciq masa tapilmadi.");
        }

        var source = sources[0];
        // The same command is reused, so @id stays attached and @targetId is added alongside it.
        // The later update text relies on both parameters.
        command.CommandText = $"""
SELECT COALESCE(e.Name, N''), e.EntityTypeId
FROM Entities e
JOIN EntityTypes et ON et.Id = e.EntityTypeId
WHERE e.Id = @targetId AND {TableTypePredicate("et")};
""";
        command.Parameters.Add("@targetId", SqlDbType.Int).Value = targetEntityId;
        var targets = await SambaDatabase.ReadAsync(command, reader => (Name: reader.GetString(0), TypeId: reader.GetInt32(1)), cancellationToken);
        if (targets.Count == 0)
        {
            throw new InvalidOperationException("Masa tapilmadi.");
        }

        // Moving a ticket to the table it already sits on does nothing. This check runs only after
        // the target has been confirmed to be a table.
        if (source.EntityId == targetEntityId)
        {
            return;
        }

        var now = DateTime.Now;
        // Rewrites the link row in place with the target's id, type and name, and stamps the
        // ticket's update time.
        command.CommandText = """
UPDATE TicketEntities SET EntityId = @targetId, EntityTypeId = @typeId, EntityName = @name WHERE Id = @ticketEntityId;
UPDATE Tickets SET LastUpdateTime = @now WHERE Id = @id;
""";
        command.Parameters.Add("@typeId", SqlDbType.Int).Value = targets[0].TypeId;
        command.Parameters.Add("@name", SqlDbType.NVarChar, 4000).Value = targets[0].Name;
        command.Parameters.Add("@ticketEntityId", SqlDbType.Int).Value = source.Id;
        command.Parameters.Add("@now", SqlDbType.DateTime).Value = now;
        await command.ExecuteNonQueryAsync(cancellationToken);

        // The target takes the table state of the ticket; the source is available again once it
        // holds no other open ticket.
        if (source.States.Length > 0)
        {
            // An empty source state leaves the target's state as it was.
            await SetEntityStatesAsync(connection, transaction, targetEntityId, source.States, now, cancellationToken);
        }

        // Only the source id is passed. Its open-ticket count runs inside this transaction, so it
        // no longer sees the link that was just moved away.
        await FreeTablesAsync(connection, transaction, [source.EntityId], now, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task UpdateTicketNoteAsync(int ticketId, string note, CancellationToken cancellationToken)
    {
        await using var connection = await SambaDatabase.OpenAsync(_settingsService, cancellationToken);
        // Runs without a transaction; a null note is stored as empty text, and any other note is
        // trimmed.
        await using var command = new SqlCommand("UPDATE Tickets SET Note = @note, LastUpdateTime = @now WHERE Id = @id;", connection);
        command.Parameters.Add("@note", SqlDbType.NVarChar, -1).Value = (note ?? string.Empty).Trim();
        command.Parameters.Add("@now", SqlDbType.DateTime).Value = DateTime.Now;
        command.Parameters.Add("@id", SqlDbType.Int).Value = ticketId;
        // Zero affected rows means no ticket has that id.
        if (await command.ExecuteNonQueryAsync(cancellationToken) == 0)
        {
            throw new InvalidOperationException("Hesab tapilmadi.");
        }
    }

    /// <summary>
    /// Orders of a ticket; refunded and gifted ones add nothing to the total.
    /// </summary>
    internal static async Task<IReadOnlyList<TableOrderRow>> LoadOrdersAsync(SqlConnection connection, int ticketId, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand("""
SELECT Id, COALESCE(OrderUid, N''), COALESCE(MenuItemName, N''), COALESCE(PortionName, N''), Quantity, Price,
    CalculatePrice, Locked, COALESCE(CreatingUserName, N''), CreatedDateTime, COALESCE(OrderStates, N''), COALESCE(OrderTags, N'')
FROM Orders
WHERE TicketId = @ticketId
ORDER BY Id;
""", connection);
        command.Parameters.Add("@ticketId", SqlDbType.Int).Value = ticketId;
        return await SambaDatabase.ReadAsync(command, reader =>
        {
            var states = reader.GetString(10);
            var isRefunded = SambaOrderStateJson.HasState(states, SambaOrderStates.StateName, SambaOrderStates.Refund);
            var isGifted = SambaOrderStateJson.HasState(states, SambaOrderStates.StateName, SambaOrderStates.Gift);
            var quantity = reader.GetDecimal(4);
            var price = reader.GetDecimal(5);
            // The line total is quantity × price only for priced orders that are neither refunded
            // nor gifted. For example, 3 × 4.50 gives 13.50, while the same order gifted gives 0.
            return new TableOrderRow(
                reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), quantity, price,
                reader.GetBoolean(6) && !isRefunded && !isGifted ? quantity * price : 0m,
                reader.GetBoolean(7), isRefunded, isGifted, reader.GetString(8), reader.GetDateTime(9), states, reader.GetString(11));
        }, cancellationToken);
    }

    /// <summary>
    /// Visible open tickets on tables, newest first, with their table's entity id.
    /// </summary>
    private async Task<List<(int EntityId, OpenTableRow Row)>> LoadTicketsAsync(string condition, int id, CancellationToken cancellationToken)
    {
        await using var connection = await SambaDatabase.OpenAsync(_settingsService, cancellationToken);
        // The condition text is inserted after the visibility filter, so it must start with AND.
        // It may use @id, which is added on every call.
        await using var command = new SqlCommand($"""
SELECT t.Id, COALESCE(t.TicketNumber, N''), COALESCE(e.Name, N''), t.Date, t.LastUpdateTime, {CreatedUserNameSql("t")},
    COALESCE((SELECT MAX(o.OrderNumber) FROM Orders o WHERE o.TicketId = t.Id), 0),
    t.TotalAmount, t.RemainingAmount, COALESCE(v.EntityStates, N''), COALESCE(t.TicketStates, N''), COALESCE(t.Note, N''), e.Id
FROM Tickets t
JOIN TicketEntities te ON te.Ticket_Id = t.Id
JOIN Entities e ON e.Id = te.EntityId
JOIN EntityTypes et ON et.Id = e.EntityTypeId
LEFT JOIN EntityStateValues v ON v.EntityId = e.Id
WHERE {TableTypePredicate("et")}
  AND {SambaTicketSql.VisibleOpenTicketPredicate("t")}
  {condition}
ORDER BY t.Id DESC;
""", connection);
        command.Parameters.Add("@id", SqlDbType.Int).Value = id;
        // The tuple's first value is the table entity id from column 12. The true argument marks
        // the row as open, and the lock flag comes from the ticket's state text.
        return await SambaDatabase.ReadAsync(command, reader => (reader.GetInt32(12), new OpenTableRow(
            reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetDateTime(3), reader.GetDateTime(4),
            reader.GetString(5), reader.GetInt32(6), true, reader.GetDecimal(7), reader.GetDecimal(8), reader.GetString(9),
            SambaTicketStatus.IsLocked(reader.GetString(10)), reader.GetString(10), reader.GetString(11))), cancellationToken);
    }

    /// <summary>
    /// A waiter may work on the open tickets that he opened.
    /// </summary>
    private Task<List<(int EntityId, OpenTableRow Row)>> LoadWaiterTicketsAsync(int userId, CancellationToken cancellationToken) =>
        LoadTicketsAsync($"AND {CreatedUserNameSql("t")} = (SELECT Name FROM Users WHERE Id = @id)", userId, cancellationToken);

    /// <summary>
    /// The tables that no visible open ticket holds go back to the available state.
    /// </summary>
    internal static async Task FreeTablesAsync(SqlConnection connection, SqlTransaction transaction, IEnumerable<int> entityIds, DateTime now, CancellationToken cancellationToken)
    {
        // The available-state JSON is built once and reused for every table that gets freed.
        var available = SambaEntityStatus.BuildStateJson(await SambaEntityStatusSql.ReadAvailableStatusNameAsync(connection, transaction, cancellationToken), now);
        foreach (var entityId in entityIds)
        {
            await using var command = new SqlCommand($"""
SELECT COUNT(*)
FROM TicketEntities te
JOIN Tickets t ON t.Id = te.Ticket_Id
WHERE te.EntityId = @id AND {SambaTicketSql.VisibleOpenTicketPredicate("t")};
""", connection, transaction);
            command.Parameters.Add("@id", SqlDbType.Int).Value = entityId;
            // A table that still holds any visible open ticket keeps its current state.
            if (Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken)) == 0)
            {
                await SetEntityStatesAsync(connection, transaction, entityId, available, now, cancellationToken);
            }
        }
    }

    internal static async Task SetEntityStatesAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        int entityId,
        string states,
        DateTime now,
        CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(
            "UPDATE EntityStateValues SET EntityStates = @states, LastUpdateTime = @now WHERE EntityId = @id;", connection, transaction);
        command.Parameters.Add("@states", SqlDbType.NVarChar, -1).Value = states;
        command.Parameters.Add("@now", SqlDbType.DateTime).Value = now;
        command.Parameters.Add("@id", SqlDbType.Int).Value = entityId;
        // When the entity has no EntityStateValues row yet, the same three parameters feed an
        // insert instead.
        if (await command.ExecuteNonQueryAsync(cancellationToken) == 0)
        {
            command.CommandText = "INSERT INTO EntityStateValues (EntityId, LastUpdateTime, EntityStates) VALUES (@id, @now, @states);";
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
