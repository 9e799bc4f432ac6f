/*
 * Carries out table actions on open POS tickets: printing bills, taking payments, unlocking, and
 * refunding or gifting orders. Checks go through the open-tables and ticket-history repositories,
 * and printing and unlocking are handed to the print service. Database writes run on one
 * transactional PosSql connection that is committed before the action is logged. Payments and
 * order adjustments share UpdateTotalsAsync and CloseAsync, which closes a ticket as paid and
 * frees its tables in the same transaction.
 */
using CyviLia.App.Models;
using static CyviLia.App.Services.PosSql;

namespace CyviLia.App.Services;

/// <summary>
/// Bills, payments, unlocking, refunds and gifts of the tickets on tables. A ticket's total is the
/// sum of its live orders that calculate a price; its remaining amount is that less its payments.
/// </summary>
public sealed class TableActionService(
    ISambaSettingsService settingsService,
    IOpenTablesRepository openTablesRepository,
    ITicketHistoryRepository ticketHistoryRepository,
    IPosPrintService posPrintService,
    IAgentLogService logService) : ITableActionService
{
    /// <summary>
    /// Every Orders column except Id, so a row copied with these columns gets its own Id and
    /// otherwise the same values.
    /// </summary>
    private const string OrderColumns = """
        TicketId, WarehouseId, DepartmentId, MenuItemId, MenuItemName, PortionName, Price, Quantity, PortionCount, Locked, CalculatePrice,
        DecreaseInventory, IncreaseInventory, OrderNumber, CreatingUserName, CreatedDateTime, LastUpdateDateTime, AccountTransactionTypeId,
        ProductTimerValueId, GroupTagName, GroupTagFormat, Separator, PriceTag, Tag, Taxes, OrderTags, OrderStates, OrderUid
        """;

    public async Task<IReadOnlyList<PaymentTypeRow>> LoadPaymentTypesAsync(CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken);
        // Payment types are ordered by their sort order, then id; null names become empty strings.
        return await db.QueryAsync("SELECT Id, COALESCE(Name, N'') FROM PaymentTypes ORDER BY SortOrder, Id;", static r => new PaymentTypeRow(r.GetInt32(0), r.GetString(1)));
    }

    public async Task PrintBillAsync(int ticketId, CancellationToken cancellationToken)
    {
        // The ticket must still show as an open table before it is printed.
        await RequireOpenAsync(ticketId, cancellationToken);
        await posPrintService.PrintTicketAsync(ticketId, cancellationToken);
    }

    public async Task PrintWaiterBillAsync(int ticketId, int userId, IReadOnlyCollection<int> ticketClosingOrderIds, CancellationToken cancellationToken)
    {
        await RequireOpenAsync(ticketId, cancellationToken);
        string? userName;
        // This connection is used only to read the user name and is disposed before printing
        // starts.
        await using (var db = await OpenAsync(settingsService, cancellationToken))
        {
            userName = await UserNameAsync(db, userId);
        }

        // Without a known user the bill names the ticket's waiter.
        await posPrintService.PrintWaiterBillAsync(ticketId, userName!, ticketClosingOrderIds, cancellationToken);
    }

    public async Task PrintClosedBillAsync(int ticketId, CancellationToken cancellationToken)
    {
        // Only tickets that the history repository finds as closed can be reprinted.
        if (await ticketHistoryRepository.LoadClosedTicketDetailsAsync(ticketId, cancellationToken) is null)
        {
            throw new InvalidOperationException("Bagli hesab tapilmadi.");
        }

        await posPrintService.PrintTicketAsync(ticketId, cancellationToken);
    }

    /// <summary>
    /// Without an amount the remaining amount is paid (a negative one handed back); a ticket with
    /// nothing left to pay closes.
    /// </summary>
    public async Task<TablePaymentResult> PayTicketAsync(int ticketId, int paymentTypeId, decimal? amount, CancellationToken cancellationToken)
    {
        // A null amount compares as false here and passes, while zero and negative amounts are
        // refused.
        if (amount <= 0)
        {
            throw new ArgumentException("Odenis meblegi sifirdan boyuk olmalidir.");
        }

        await using var db = await OpenAsync(settingsService, cancellationToken, true);
        // RemainingAmount is read from the stored ticket row, and a closed or unknown ticket is
        // refused.
        var remaining = (await db.QueryAsync("SELECT RemainingAmount FROM Tickets WHERE Id = @id AND IsClosed = 0;", static r => (decimal?)r.GetDecimal(0), P("@id", ticketId)))
            .FirstOrDefault() ?? throw new InvalidOperationException("Acik adisyon tapilmadi.");
        var typeName = (await db.QueryAsync("SELECT COALESCE(Name, N'') FROM PaymentTypes WHERE Id = @id;", static r => r.GetString(0), P("@id", paymentTypeId)))
            .FirstOrDefault() ?? throw new ArgumentException("Odenis novu tapilmadi.");
        // For example, with 25.00 remaining, an amount of 10 records a 10.00 payment and leaves
        // 15.00 with the ticket open. No amount pays 25.00 and closes the ticket.
        var paid = amount ?? remaining;
        if (paid > remaining)
        {
            throw new InvalidOperationException("Odenis qalan meblegden coxdur.");
        }

        var now = DateTime.Now;
        // A zero payment writes no Payments row, but the ticket still closes below when nothing is
        // left to pay.
        if (paid != 0)
        {
            var user = await SambaOperatorResolver.ResolveAdministratorAsync(db.Connection, db.Transaction!, cancellationToken);
            // The payment copies the ticket's terminal and department and is made in the name of
            // the resolved administrator user. RemainingAmount drops by the amount paid.
            await db.ExecuteAsync("""
INSERT INTO Payments (TicketId, PaymentTypeId, Name, Description, Date, TerminalId, UserId, DepartmentId, Amount, TenderedAmount, ExchangeRate)
SELECT Id, @type, @name, N'', @now, TerminalId, @user, DepartmentId, @amount, @amount, 1 FROM Tickets WHERE Id = @id;
UPDATE Tickets SET RemainingAmount = @remaining, LastPaymentDate = @now, LastUpdateTime = @now WHERE Id = @id;
""", P("@type", paymentTypeId), P("@name", typeName), P("@now", now), P("@user", user.Id), P("@amount", paid), P("@remaining", remaining - paid), P("@id", ticketId));
        }

        if (paid == remaining)
        {
            await CloseAsync(db, ticketId, now, cancellationToken);
        }

        await db.CommitAsync();
        // The log entry is written only after the commit, so a payment whose commit throws is not
        // logged.
        await logService.InfoAsync("tables", "paid", $"Hesab {ticketId} odendi: {paid:0.00} ({typeName}).", new { ticketId, paymentTypeId, paid }, cancellationToken);
        return new TablePaymentResult(ticketId, paid, remaining - paid, paid == remaining);
    }

    public Task UnlockTicketAsync(int ticketId, CancellationToken cancellationToken) =>
        posPrintService.UnlockWaiterTicketAsync(ticketId, string.Empty, cancellationToken);

    /// <summary>
    /// Closing the ticket's view leaves it open and unpaid on its table: its lock is released and the
    /// terminals are refreshed, as unlocking does.
    /// </summary>
    public Task CloseTicketViewAsync(int ticketId, CancellationToken cancellationToken) => UnlockTicketAsync(ticketId, cancellationToken);

    public Task<TableRefundResult> RefundOrderAsync(int orderId, decimal quantity, CancellationToken cancellationToken) =>
        AdjustOrderAsync(orderId, quantity, SambaOrderStates.Refund, cancellationToken);

    public Task<TableRefundResult> GiftOrderAsync(int orderId, decimal quantity, CancellationToken cancellationToken) =>
        AdjustOrderAsync(orderId, quantity, SambaOrderStates.Gift, cancellationToken);

    /// <summary>
    /// Returns null when no user has the id, and an empty string for a user without a name.
    /// </summary>
    internal static async Task<string?> UserNameAsync(PosSql db, int userId) =>
        (await db.QueryAsync("SELECT COALESCE(Name, N'') FROM Users WHERE Id = @id;", static r => r.GetString(0), P("@id", userId))).FirstOrDefault();

    /// <summary>
    /// Sets the ticket's total and remaining amount from its orders and payments; also counts its live
    /// orders.
    /// </summary>
    internal static async Task<(decimal Total, decimal Remaining, int Orders)> UpdateTotalsAsync(PosSql db, int ticketId, DateTime now)
    {
        // Only orders with CalculatePrice = 1 that pass the active-order predicate count toward
        // the total, and every payment is subtracted. For example, orders 2 × 5.00 and 1 × 3.00
        // with 10.00 paid give a total of 13.00 and a remaining amount of 3.00. The order count
        // ignores CalculatePrice, so orders with CalculatePrice 0 that pass the predicate are
        // still counted.
        var totals = (await db.QueryAsync($"""
SELECT CAST(COALESCE((SELECT SUM(o.Price * o.Quantity) FROM Orders o WHERE o.TicketId = @id AND o.CalculatePrice = 1 AND {SambaTicketSql.ActiveOrderPredicate("o")}), 0) AS decimal(16,2)),
    CAST(COALESCE((SELECT SUM(p.Amount) FROM Payments p WHERE p.TicketId = @id), 0) AS decimal(16,2)),
    (SELECT COUNT(*) FROM Orders o WHERE o.TicketId = @id AND {SambaTicketSql.ActiveOrderPredicate("o")});
""", static r => (Total: r.GetDecimal(0), Remaining: r.GetDecimal(0) - r.GetDecimal(1), Orders: r.GetInt32(2)), P("@id", ticketId)))[0];
        await db.ExecuteAsync("UPDATE Tickets SET TotalAmount = @total, RemainingAmount = @remaining, LastUpdateTime = @now WHERE Id = @id;",
            P("@total", totals.Total), P("@remaining", totals.Remaining), P("@now", now), P("@id", ticketId));
        return totals;
    }

    /// <summary>
    /// The ticket closes as paid; its tables that hold no other visible open ticket are freed.
    /// </summary>
    internal static async Task CloseAsync(PosSql db, int ticketId, DateTime now, CancellationToken cancellationToken)
    {
        // The ticket's states are replaced by a paid state built for now.
        await db.ExecuteAsync("UPDATE Tickets SET IsClosed = 1, TicketStates = @states, LastPaymentDate = @now, LastUpdateTime = @now WHERE Id = @id;",
            P("@states", SambaTicketStatus.BuildStateJson(SambaTicketStatus.Paid, now)), P("@now", now), P("@id", ticketId));
        // Only entities of table types are collected, and they are freed through
        // OpenTablesRepository within this transaction.
        var tables = await db.QueryAsync($"""
SELECT te.EntityId FROM TicketEntities te JOIN EntityTypes et ON et.Id = te.EntityTypeId
WHERE te.Ticket_Id = @id AND {OpenTablesRepository.TableTypePredicate("et")};
""", static r => r.GetInt32(0), P("@id", ticketId));
        await OpenTablesRepository.FreeTablesAsync(db.Connection, db.Transaction!, tables, now, cancellationToken);
    }

    private async Task RequireOpenAsync(int ticketId, CancellationToken cancellationToken)
    {
        if (await openTablesRepository.LoadOpenTableDetailsAsync(ticketId, cancellationToken) is null)
        {
            throw new InvalidOperationException("Aciq masa tapilmadi.");
        }
    }

    /// <summary>
    /// Part of an order splits it: the order keeps the rest and a copy takes the quantity and the state.
    /// A gift stops calculating the price but still decreases the inventory.
    /// </summary>
    private async Task<TableRefundResult> AdjustOrderAsync(int orderId, decimal quantity, string state, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(settingsService, cancellationToken, true);
        // The order must belong to an open ticket. When no row matches, FirstOrDefault on a tuple
        // gives TicketId 0, which is read as not found.
        var order = (await db.QueryAsync("""
SELECT o.TicketId, o.Quantity, COALESCE(o.OrderStates, N'')
FROM Orders o
JOIN Tickets t ON t.Id = o.TicketId
WHERE o.Id = @id AND t.IsClosed = 0;
""", static r => (TicketId: r.GetInt32(0), Quantity: r.GetDecimal(1), States: r.GetString(2)), P("@id", orderId))).FirstOrDefault();
        if (order.TicketId == 0)
        {
            throw new InvalidOperationException("Sifaris tapilmadi.");
        }

        // An order already carrying the refund or gift state under the Status name can't be
        // changed again.
        if (SambaOrderStateJson.HasState(order.States, SambaOrderStates.StateName, SambaOrderStates.Refund)
            || SambaOrderStateJson.HasState(order.States, SambaOrderStates.StateName, SambaOrderStates.Gift))
        {
            throw new InvalidOperationException("Iade ve ya ikram edilmis sifaris deyisdirile bilmez.");
        }

        if (quantity <= 0 || quantity > order.Quantity)
        {
            throw new InvalidOperationException("Miqdar duzgun deyil.");
        }

        var now = DateTime.Now;
        var adjusted = new List<int> { orderId };
        // For example, refunding 1 of 3 copies the row; the original keeps quantity 2, and the
        // copy, the last id in adjusted, gets quantity 1 and the state. Refunding all 3 changes
        // the original row alone.
        if (quantity < order.Quantity)
        {
            adjusted.Add(await db.InsertAsync($"INSERT INTO Orders ({OrderColumns}) SELECT {OrderColumns} FROM Orders WHERE Id = @id;", P("@id", orderId)));
            await db.ExecuteAsync("UPDATE Orders SET Quantity = @rest, LastUpdateDateTime = @now WHERE Id = @id;", P("@rest", order.Quantity - quantity), P("@now", now), P("@id", orderId));
        }

        var gift = state == SambaOrderStates.Gift;
        // The state is set on the last id in adjusted. A split copy gets a fresh OrderUid, while a
        // whole order keeps its own because COALESCE ignores the null. A gift also sets
        // CalculatePrice to 0, which takes it out of the total.
        await db.ExecuteAsync("""
UPDATE Orders SET Quantity = @quantity, OrderStates = @states, LastUpdateDateTime = @now,
    CalculatePrice = CASE WHEN @gift = 1 THEN 0 ELSE CalculatePrice END, OrderUid = COALESCE(@uid, OrderUid)
WHERE Id = @id;
""", P("@quantity", quantity), P("@states", SambaOrderStateJson.SetState(order.States, SambaOrderStates.StateName, state, now)), P("@now", now), P("@gift", gift),
            P("@uid", adjusted.Count > 1 ? Guid.NewGuid().ToString("N") : null), P("@id", adjusted[^1]));
        var totals = await UpdateTotalsAsync(db, order.TicketId, now);
        // The ticket closes only when nothing remains to pay and no order passes the active-order
        // predicate.
        var closed = totals.Remaining == 0 && totals.Orders == 0;
        if (closed)
        {
            await CloseAsync(db, order.TicketId, now, cancellationToken);
        }

        // The administrator user is resolved inside the transaction before the commit, and its
        // name is returned with the result.
        var user = await SambaOperatorResolver.ResolveAdministratorAsync(db.Connection, db.Transaction!, cancellationToken);
        await db.CommitAsync();
        await logService.InfoAsync("tables", gift ? "gift" : "refund", $"Sifaris {orderId}: {quantity:0.##} {state}.", new { order.TicketId, orderId, quantity, adjusted }, cancellationToken);
        return new TableRefundResult(order.TicketId, closed, adjusted, user.Name);
    }
}
