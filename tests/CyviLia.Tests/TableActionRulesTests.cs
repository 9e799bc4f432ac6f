/*
 * Drives pay, cancel, refund and gift actions through an AgentHost and its database, and checks
 * the returned results, the stored payments and table status. Each test builds a fresh host, in
 * which OrderAsync places an order at 8 a unit, on Table1 unless another table is given, and
 * returns its ticket and order ids.
 */
using CyviLia.App.Models;

namespace CyviLia.Tests;

public class TableActionRulesTests
{
    [Fact]
    public async Task PaymentsBeyondTheTicketAreRefusedAndThePaidUpTicketClosesAndFreesItsTable()
    {
        await using var host = new AgentHost();
        var ticketId = (await host.OrderAsync(2m)).TicketId;
        // Pay targets the one ticket; the amount null stands for paying what remains.
        Task<TablePaymentResult> Pay(int type, decimal? amount) => host.Tables.PayTicketAsync(ticketId, type, amount, default);

        // Zero and an unknown payment type are argument errors, while 17 is over the 16 due and is
        // refused as an operation error.
        await Assert.ThrowsAsync<ArgumentException>(() => Pay(host.Cash, 0m));
        await Assert.ThrowsAsync<ArgumentException>(() => Pay(99, 1m));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Pay(host.Cash, 17m));
        Assert.Equal(10m, (await Pay(host.Cash, 6m)).RemainingAmount);
        // A null amount pays the remaining 10, which leaves 0, and the last field reports the
        // ticket closed.
        Assert.Equal(new TablePaymentResult(ticketId, 10m, 0m, true), await Pay(host.Cash, null));
        // Both payments are stored: 6 + 10 = 16.
        Assert.Equal(16m, host.Db.Scalar<decimal>("SELECT SUM(Amount) FROM Payments"));
        Assert.Equal("Bos", host.TableStatus(host.Table1));
        // A closed ticket cannot be paid again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Pay(host.Cash, null));
    }

    [Fact]
    public async Task SubmittedOrdersDoNotCancelAndTheLastCancelDeletesTheTicket()
    {
        await using var host = new AgentHost();
        var submitted = await host.OrderAsync(1m);
        await host.Orders.SubmitOrdersAsync(submitted.TicketId, host.WaiterId, [submitted.OrderId], default);
        var other = await host.OrderAsync(1m, host.Table2);

        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Orders.CancelOrderAsync(submitted.OrderId, host.WaiterId, default));
        // Cancelling the only order on Table2's ticket deletes that ticket, which leaves Table1's
        // entity link as the single row.
        Assert.True((await host.Orders.CancelOrderAsync(other.OrderId, host.WaiterId, default)).TicketDeleted);
        Assert.Equal(1, host.Db.Scalar<int>("SELECT COUNT(*) FROM TicketEntities"));
        Assert.Equal("Bos", host.TableStatus(host.Table2));
    }

    [Fact]
    public async Task PartOfAnOrderSplitsOffAndRefundingTheRestClosesTheTicket()
    {
        await using var host = new AgentHost();
        var order = await host.OrderAsync(3m);

        // Refunding 4 of 3 is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Tables.RefundOrderAsync(order.OrderId, 4m, default));
        // Refunding 1 of 3 splits the order into a row of 2 that stays and a refunded row of 1.
        var part = await host.Tables.RefundOrderAsync(order.OrderId, 1m, default);
        var rows = (await host.OpenTables.LoadOpenTableDetailsAsync(order.TicketId, default))!;

        Assert.Equal([(2m, false), (1m, true)], rows.Orders.Select(row => (row.Quantity, row.IsRefunded)));
        Assert.Equal(rows.Orders.Select(row => row.OrderId), part.AdjustedOrderIds);
        // The 2 that are left at 8 each give 16.
        Assert.Equal(16m, rows.Table.RemainingAmount);
        // The refunded part cannot be gifted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Tables.GiftOrderAsync(part.AdjustedOrderIds[1], 1m, default));
        // Refunding the last 2 leaves nothing to pay, so the ticket closes and the table is free.
        Assert.True((await host.Tables.RefundOrderAsync(order.OrderId, 2m, default)).TicketClosed);
        Assert.Equal("Bos", host.TableStatus(host.Table1));
    }

    [Fact]
    public async Task AfterAPaymentARefundOrACancelKeepsTheTicketAndPayingHandsTheMoneyBack()
    {
        await using var host = new AgentHost();
        var (refunded, cancelled) = (await host.OrderAsync(1m), await host.OrderAsync(1m, host.Table2));
        int[] tickets = [refunded.TicketId, cancelled.TicketId];
        foreach (var ticket in tickets)
        {
            // Each ticket owes 8 and first gets 3 in cash.
            await host.Tables.PayTicketAsync(ticket, host.Cash, 3m, default);
        }

        await host.Tables.RefundOrderAsync(refunded.OrderId, 1m, default);
        Assert.False((await host.Orders.CancelOrderAsync(cancelled.OrderId, host.WaiterId, default)).TicketDeleted);
        foreach (var ticket in tickets)
        {
            // After the refund or cancel nothing is due, so a null payment of -3 hands the 3 back
            // and closes the ticket.
            Assert.Equal(new TablePaymentResult(ticket, -3m, 0m, true), await host.Tables.PayTicketAsync(ticket, host.Cash, null, default));
        }

        // Two payments of 3 and two of -3 sum to 0, and no ticket has anything remaining.
        Assert.Equal((4, 0m, 0m), (host.Db.Scalar<int>("SELECT COUNT(*) FROM Payments"), host.Db.Scalar<decimal>("SELECT SUM(Amount) FROM Payments"),
            host.Db.Scalar<decimal>("SELECT SUM(RemainingAmount) FROM Tickets")));
    }

    [Fact]
    public async Task AGiftKeepsDecreasingTheInventoryButNotThePrice()
    {
        await using var host = new AgentHost();
        var order = await host.OrderAsync(2m);

        Assert.False((await host.Tables.GiftOrderAsync(order.OrderId, 2m, default)).TicketClosed);
        var details = (await host.OpenTables.LoadOpenTableDetailsAsync(order.TicketId, default))!;

        Assert.Equal((0m, true), (details.Table.TotalAmount, details.Orders[0].IsGifted));
        // A gift clears CalculatePrice but keeps DecreaseInventory set.
        Assert.Equal(1, host.Db.Scalar<int>("SELECT COUNT(*) FROM Orders WHERE CalculatePrice = 0 AND DecreaseInventory = 1"));
    }
}
