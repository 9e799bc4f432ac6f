/*
 * Changes a waiter's orders in the POS database. Each public change runs in one transaction,
 * opened by OpenAsync with its third argument true and ended by CommitAsync. Adding goes through
 * CheckDraftAsync for the user, item, portion and price, then AddAsync, which inserts the order,
 * recomputes totals, commits and logs. A first order on a table first creates the ticket and links
 * the table to it. Cancelling deletes one unlocked order and may close or remove its ticket, while
 * submitting locks the chosen orders, commits, then logs and prints them in the kitchen after the
 * transaction.
 */
using CyviLia.App.Models;
using static CyviLia.App.Services.PosSql;

namespace CyviLia.App.Services;

/// <summary>
/// The waiter's orders: added unlocked at the portion's default price, cancelled while unlocked,
/// submitted by locking them and printing them in the kitchen.
/// </summary>
public sealed class WaiterOrderService(ISambaSettingsService settingsService, IPosPrintService posPrintService, IAgentLogService logService) : IWaiterOrderService
{
    /// <summary>
    /// A new ticket of the first department's ticket type, numbered by its numerator (else by its id),
    /// on the table, which then shows new orders.
    /// </summary>
    public async Task<WaiterOrderCreateResult> AddOrderToTableAsync(int entityId, WaiterOrderCreateDraft draft, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken, true);
        var item = await CheckDraftAsync(db, draft);
        // A missing entity, or one that is not of a table type, yields no row. FirstOrDefault then
        // gives a default tuple whose Name is null.
        var table = (await db.QueryAsync($"""
SELECT COALESCE(e.Name, N''), e.EntityTypeId
FROM Entities e
JOIN EntityTypes et ON et.Id = e.EntityTypeId
WHERE e.Id = @id AND {OpenTablesRepository.TableTypePredicate("et")};
""", static r => (Name: r.GetString(0), TypeId: r.GetInt32(1)), P("@id", entityId))).FirstOrDefault();
        if (table.Name is null)
        {
            throw new ArgumentException("Masa tapilmadi.");
        }

        // The department that sorts first by SortOrder, then Id, supplies the ticket type and its
        // numerator. TypeId and Numerator can be null from the left join.
        var department = (await db.QueryAsync("""
SELECT TOP (1) d.Id, d.TicketTypeId, tt.TicketNumerator_Id
FROM Departments d
LEFT JOIN TicketTypes tt ON tt.Id = d.TicketTypeId
ORDER BY d.SortOrder, d.Id;
""", static r => (Id: r.GetInt32(0), TypeId: Value<int>(r, 1), Numerator: Value<int>(r, 2)))).FirstOrDefault();
        var now = DateTime.Now;
        // Increments the numerator and returns the new value in one statement. With no matching
        // numerator row no value comes back, and number stays 0.
        var number = (await db.QueryAsync("UPDATE Numerators SET Number = COALESCE(Number, 0) + 1 OUTPUT INSERTED.Number WHERE Id = @id;",
            static r => r.GetInt32(0), P("@id", department.Numerator))).FirstOrDefault();
        // The ticket starts open and unlocked with zero totals, and AddAsync's UpdateTotalsAsync
        // sets the real totals. A number of 0 is stored as null, which the next statement
        // replaces.
        var ticketId = await db.InsertAsync("""
INSERT INTO Tickets (TicketVersion, TicketNumber, Date, LastOrderDate, LastPaymentDate, LastUpdateTime, LastModifiedUserName, IsClosed, IsLocked,
    RemainingAmount, TotalAmount, DepartmentId, TicketTypeId, Note, TicketStates, TaxIncluded, TerminalId, ExchangeRate)
VALUES (@now, @number, @now, @now, @now, @now, @user, 0, 0, 0, 0, @department, @type, N'', @states, 0, 0, 1);
""", P("@now", now), P("@number", number > 0 ? number.ToString() : null), P("@user", item.User), P("@department", department.Id), P("@type", department.TypeId ?? 0),
            P("@states", SambaTicketStatus.BuildStateJson(SambaTicketStatus.Unpaid, now)));
        // A numerator at 41 gives TicketNumber "42". Without a numerator the null number becomes
        // the ticket's own id, for example "1503", and the table is then linked to the ticket
        // through TicketEntities.
        await db.ExecuteAsync("""
UPDATE Tickets SET TicketNumber = COALESCE(TicketNumber, CAST(Id AS nvarchar(50))) WHERE Id = @ticket;
INSERT INTO TicketEntities (Ticket_Id, EntityTypeId, EntityId, EntityName, AccountId, AccountTypeId) VALUES (@ticket, @type, @id, @name, 0, 0);
""", P("@ticket", ticketId), P("@type", table.TypeId), P("@id", entityId), P("@name", table.Name));
        // The state change gets this call's connection and transaction, and nothing is committed
        // until AddAsync, after the order and totals.
        await OpenTablesRepository.SetEntityStatesAsync(db.Connection, db.Transaction!, entityId, SambaEntityStatus.BuildStateJson(SambaEntityStatus.NewOrders, now), now, cancellationToken);

        // created is true, so the result and the log show that this call opened the ticket.
        return await AddAsync(db, ticketId, true, draft, item, now, cancellationToken);
    }

    public async Task<WaiterOrderCreateResult> AddOrderAsync(int ticketId, WaiterOrderCreateDraft draft, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken, true);
        var item = await CheckDraftAsync(db, draft);
        // The lock is read from the ticket's state text, not from the IsLocked column.
        var ticket = await db.QueryAsync("SELECT IsClosed, TicketStates FROM Tickets WHERE Id = @id;", static r => (Closed: r.GetBoolean(0), Locked: SambaTicketStatus.IsLocked(Text(r, 1))), P("@id", ticketId));
        if (ticket.Count == 0)
        {
            throw new ArgumentException("Hesab tapilmadi.");
        }

        if (ticket[0].Closed || ticket[0].Locked)
        {
            // When a ticket is both closed and locked, the message names the closed state.
            throw new InvalidOperationException(ticket[0].Closed ? "Hesab baglanib." : "Hesab kilitlidir.");
        }

        return await AddAsync(db, ticketId, false, draft, item, DateTime.Now, cancellationToken);
    }

    public async Task<WaiterOrderCancelResult> CancelOrderAsync(int orderId, int userId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken, true);
        // The user must exist before anything changes, and the name goes into the log.
        var user = await TableActionService.UserNameAsync(db, userId) ?? throw new InvalidOperationException("Istifadeci tapilmadi.");
        // Only orders on open tickets match, and a null Locked counts as unlocked. No row gives a
        // default tuple with TicketId 0.
        var order = (await db.QueryAsync("SELECT o.TicketId, o.Locked FROM Orders o JOIN Tickets t ON t.Id = o.TicketId WHERE o.Id = @id AND t.IsClosed = 0;",
            static r => (TicketId: r.GetInt32(0), Locked: Value<bool>(r, 1) == true), P("@id", orderId))).FirstOrDefault();
        if (order.TicketId == 0 || order.Locked)
        {
            // TicketId 0 with Locked false means the order was not found. An order already sent,
            // and so locked, is refused here.
            throw new InvalidOperationException(order.Locked ? "Gonderilmis sifaris legv edile bilmez." : "Sifaris tapilmadi.");
        }

        var now = DateTime.Now;
        await db.ExecuteAsync("DELETE FROM Orders WHERE Id = @id;", P("@id", orderId));
        // Counts what the ticket still holds after the delete. deleted is true only when nothing
        // is left, for example on a ticket whose only unpaid order was just cancelled.
        var deleted = (await db.QueryAsync("SELECT (SELECT COUNT(*) FROM Orders WHERE TicketId = @id) + (SELECT COUNT(*) FROM Payments WHERE TicketId = @id);",
            static r => r.GetInt32(0), P("@id", order.TicketId)))[0] == 0;
        var totals = await TableActionService.UpdateTotalsAsync(db, order.TicketId, now);
        if (totals.Remaining == 0 && totals.Orders == 0)
        {
            // A ticket left with nothing to pay closes as after a refund, freeing its table; one left
            // without orders or payments goes with its entity rows.
            await TableActionService.CloseAsync(db, order.TicketId, now, cancellationToken);
            if (deleted)
            {
                // The TicketEntities rows are deleted before the ticket itself.
                await db.ExecuteAsync("DELETE FROM TicketEntities WHERE Ticket_Id = @id; DELETE FROM Tickets WHERE Id = @id;", P("@id", order.TicketId));
            }
        }

        // The log call comes after the commit, so if logging fails the cancel stays in place.
        await db.CommitAsync();
        await logService.InfoAsync("orders", "cancelled", $"Sifaris {orderId} legv edildi ({user}).", new { order.TicketId, orderId, deleted }, cancellationToken);
        return new WaiterOrderCancelResult(order.TicketId, orderId, deleted, totals.Total, totals.Remaining);
    }

    public async Task<int?> LoadOpenTicketIdForOrderAsync(int orderId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken);
        var ids = await db.QueryAsync("SELECT t.Id FROM Orders o JOIN Tickets t ON t.Id = o.TicketId WHERE o.Id = @id AND t.IsClosed = 0;", static r => r.GetInt32(0), P("@id", orderId));
        // Returns null both for an unknown order and for an order on a closed ticket.
        return ids.Count == 0 ? null : ids[0];
    }

    /// <summary>
    /// The listed orders of the ticket that are still unlocked are locked, then printed in the kitchen.
    /// </summary>
    public async Task SubmitOrdersAsync(int ticketId, int userId, IReadOnlyCollection<int> orderIds, CancellationToken cancellationToken)
    {
        // user and locked are declared outside the block so that logging and printing can use them
        // after the connection is gone.
        string user;
        List<int> locked = [];
        // The block commits and closes the connection before logging and printing, so a print
        // failure does not undo the locks.
        await using (var db = await OpenAsync(settingsService, cancellationToken, true))
        {
            user = await TableActionService.UserNameAsync(db, userId) ?? throw new InvalidOperationException("Istifadeci tapilmadi.");
            if ((await db.QueryAsync("SELECT Id FROM Tickets WHERE Id = @id AND IsClosed = 0;", static r => r.GetInt32(0), P("@id", ticketId))).Count == 0)
            {
                throw new InvalidOperationException("Aciq hesab tapilmadi.");
            }

            // Duplicate ids are dropped so each id gets one parameter. An empty list skips the
            // update and leaves locked empty, yet the log and print calls still run.
            var ids = orderIds.Distinct().ToList();
            if (ids.Count > 0)
            {
                // Builds one parameter per id: ids [5, 7] give "Id IN (@o0, @o1)" with @o0 = 5 and
                // @o1 = 7. OUTPUT returns only the rows that changed, so ids already locked or on
                // another ticket never reach locked or the kitchen print.
                locked = await db.QueryAsync($"""
UPDATE Orders SET Locked = 1, LastUpdateDateTime = @now
OUTPUT INSERTED.Id
WHERE TicketId = @ticket AND COALESCE(Locked, 0) = 0 AND Id IN ({string.Join(", ", ids.Select((_, i) => $"@o{i}"))});
""", static r => r.GetInt32(0), [P("@now", DateTime.Now), P("@ticket", ticketId), .. ids.Select((id, i) => P($"@o{i}", id))]);
            }

            await db.CommitAsync();
        }

        await logService.InfoAsync("orders", "submitted", $"Hesab {ticketId}: {locked.Count} sifaris gonderildi ({user}).", new { ticketId, locked }, cancellationToken);
        await posPrintService.PrintKitchenOrdersAsync(ticketId, user, locked, cancellationToken);
    }

    /// <summary>
    /// The waiter's name and the menu item's name, portion and default price.
    /// </summary>
    private static async Task<(string User, string Name, string Portion, decimal Price)> CheckDraftAsync(PosSql db, WaiterOrderCreateDraft draft)
    {
        // Zero or negative quantities are refused before any query runs.
        if (draft.Quantity <= 0)
        {
            throw new ArgumentException("Miqdar sifirdan boyuk olmalidir.");
        }

        var user = await TableActionService.UserNameAsync(db, draft.UserId) ?? throw new ArgumentException("Istifadeci tapilmadi.");
        // The portion join also requires the portion to belong to this item, so another item's
        // portion id reads as a null portion name. An item with no default price reads as 0.
        var item = (await db.QueryAsync($"""
SELECT COALESCE(mi.Name, N''), p.Name, COALESCE(pr.Price, 0)
FROM MenuItems mi
LEFT JOIN MenuItemPortions p ON p.MenuItemId = mi.Id AND p.Id = @portion
{SambaMenuRepository.DefaultPriceJoin}
WHERE mi.Id = @item;
""", static r => (Name: r.GetString(0), Portion: r.IsDBNull(1) ? null : r.GetString(1), Price: r.GetDecimal(2)), P("@portion", draft.PortionId), P("@item", draft.MenuItemId)))
            .FirstOrDefault();
        // Name is null only when no item row came back, because COALESCE turns a null item name
        // into an empty string.
        return item.Name is null ? throw new ArgumentException("Mehsul tapilmadi.")
            : item.Portion is null ? throw new ArgumentException("Porsiya tapilmadi.")
            : (user, item.Name, item.Portion, item.Price);
    }

    private async Task<WaiterOrderCreateResult> AddAsync(PosSql db, int ticketId, bool created, WaiterOrderCreateDraft draft,
        (string User, string Name, string Portion, decimal Price) item, DateTime now, CancellationToken cancellationToken)
    {
        // Inserts through a SELECT on the ticket, so the warehouse and sale transaction type come
        // from its department and ticket type, or 0 when missing. OrderNumber is the ticket's
        // highest plus one: orders 1 to 3 give 4, and a first order gets 1. PortionCount is the
        // item's number of portions, and the order starts unlocked.
        var orderId = await db.InsertAsync("""
INSERT INTO Orders (TicketId, WarehouseId, DepartmentId, MenuItemId, MenuItemName, PortionName, Price, Quantity, PortionCount, Locked, CalculatePrice,
    DecreaseInventory, IncreaseInventory, OrderNumber, CreatingUserName, CreatedDateTime, LastUpdateDateTime, AccountTransactionTypeId, PriceTag, OrderUid)
SELECT t.Id, COALESCE(d.WarehouseId, 0), t.DepartmentId, @item, @name, @portion, @price, @quantity,
    (SELECT COUNT(*) FROM MenuItemPortions WHERE MenuItemId = @item), 0, 1, 1, 0,
    COALESCE((SELECT MAX(OrderNumber) FROM Orders WHERE TicketId = t.Id), 0) + 1, @user, @now, @now, COALESCE(tt.SaleTransactionType_Id, 0), N'', @uid
FROM Tickets t
LEFT JOIN Departments d ON d.Id = t.DepartmentId
LEFT JOIN TicketTypes tt ON tt.Id = t.TicketTypeId
WHERE t.Id = @ticket;
""", P("@item", draft.MenuItemId), P("@name", item.Name), P("@portion", item.Portion), P("@price", item.Price), P("@quantity", draft.Quantity),
            P("@user", item.User), P("@now", now), P("@uid", Guid.NewGuid().ToString("N")), P("@ticket", ticketId));
        // Totals are recomputed inside the transaction. The single commit then makes the ticket,
        // order and totals visible together.
        var totals = await TableActionService.UpdateTotalsAsync(db, ticketId, now);
        await db.CommitAsync();
        // The quantity is written with up to two decimals, so 1.5 shows as "1.5" and 2 as "2".
        await logService.InfoAsync("orders", "added", $"Hesab {ticketId}: {draft.Quantity:0.##} {item.Name} ({item.User}).", new { ticketId, orderId, created }, cancellationToken);
        return new WaiterOrderCreateResult(ticketId, orderId, created, totals.Total, totals.Remaining);
    }
}
