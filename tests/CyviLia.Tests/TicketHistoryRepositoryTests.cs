/*
 * Checks that ticket history lists only the closed tickets of a date range, with their table,
 * creator and total, and that one closed ticket loads with its orders and payments. PosSeed
 * supplies one closed ticket and one open ticket. Loading the details of the open ticket or of an
 * unknown id gives null.
 */
using CyviLia.App.Services;

namespace CyviLia.Tests;

public sealed class TicketHistoryRepositoryTests
{
    [Fact]
    public async Task ListsClosedTicketsOfTheRangeAndOneWithItsOrdersAndPayments()
    {
        using var seed = new PosSeed();
        var repository = new TicketHistoryRepository(seed.Db.Settings);

        var tickets = await repository.LoadClosedTicketsAsync(PosSeed.At.AddDays(-1), PosSeed.At, default);
        var details = await repository.LoadClosedTicketDetailsAsync(seed.Closed, default);

        Assert.Equal([(seed.Closed, "Masa 3", "Ali", 7m)], tickets.Select(t => (t.TicketId, t.TableName, t.CreatedUserName, t.TotalAmount)));
        // A range that ends two hours before At leaves out the closed ticket.
        Assert.Empty(await repository.LoadClosedTicketsAsync(PosSeed.At.AddDays(-1), PosSeed.At.AddHours(-2), default));
        Assert.Equal(tickets[0], details!.Ticket);
        Assert.Equal(["Doner"], details.Orders.Select(order => order.ProductName));
        Assert.Equal([("Nagd", 7m)], details.Payments.Select(payment => (payment.PaymentType, payment.Amount)));
        Assert.Null(await repository.LoadClosedTicketDetailsAsync(seed.Open, default));
        Assert.Null(await repository.LoadClosedTicketDetailsAsync(999, default));
    }
}
