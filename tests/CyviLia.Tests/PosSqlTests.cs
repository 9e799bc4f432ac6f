/*
 * Runs the shared SQL helpers on one open connection, each inside its own transaction: the
 * administrator lookup, the available-state lookup and the visible-open-ticket predicate. The
 * checks show the helpers see rows changed earlier in the same transaction, keep committed changes
 * and lose rolled-back ones.
 */
using CyviLia.App.Services;
using Microsoft.Data.SqlClient;

namespace CyviLia.Tests;

/// <summary>
/// The first commit's shared SQL, run through the settings service against the SQL stand-in.
/// </summary>
public class PosSqlTests
{
    [Fact]
    public async Task OperatorAndAvailableStateFollowTheRowsInCommittedAndRolledBackTransactions()
    {
        using var db = new PosDatabase();
        await using var connection = new SqlConnection(db.Settings.Read().ConnectionString);
        await connection.OpenAsync();

        await using (var empty = connection.BeginTransaction())
        {
            // With no Users rows, the resolver still returns id 1 with the name Administrator.
            Assert.Equal(new SambaOperatorUser(1, "Administrator"), await SambaOperatorResolver.ResolveAdministratorAsync(connection, empty, default));
            // With no States rows, the available name falls back to "Available".
            Assert.Equal("Available", await SambaEntityStatusSql.ReadAvailableStatusNameAsync(connection, empty, default));
        }

        // Ali is inserted first, so the administrator's id is not 1. The resolver must find that
        // user by name.
        db.Insert("Users", new { Name = "Ali" });
        var admin = db.Insert("Users", new { Name = "Administrator" });
        db.Insert("States", new { Name = "Dolu", GroupName = "Status", StateType = 0, Color = "Red" });
        db.Insert("States", new { Name = "Bos", GroupName = "Status", StateType = 0, Color = "White" });
        db.Insert("States", new { Name = SambaEntityStatus.BillRequested, GroupName = "Status", StateType = 0, Color = "White" });
        await using (var committed = connection.BeginTransaction())
        {
            await new SqlCommand("UPDATE States SET Color = N'Blue' WHERE Name = N'Bos'", connection, committed).ExecuteNonQueryAsync();
            Assert.Equal(new SambaOperatorUser(admin, "Administrator"), await SambaOperatorResolver.ResolveAdministratorAsync(connection, committed, default));
            // With Bos changed to Blue inside this transaction, the result becomes Dolu. A white
            // BillRequested state is never returned.
            Assert.Equal("Dolu", await SambaEntityStatusSql.ReadAvailableStatusNameAsync(connection, committed, default));
            await committed.CommitAsync();
        }

        await using (var rolledBack = connection.BeginTransaction())
        {
            await new SqlCommand("UPDATE States SET Color = N'White' WHERE Name = N'Bos'", connection, rolledBack).ExecuteNonQueryAsync();
            // Bos is White again within this transaction, so it is picked. The rollback then
            // restores Blue.
            Assert.Equal("Bos", await SambaEntityStatusSql.ReadAvailableStatusNameAsync(connection, rolledBack, default));
            await rolledBack.RollbackAsync();
        }

        await using var after = connection.BeginTransaction();
        // After the rollback only the committed change remains, so Dolu is returned again.
        Assert.Equal("Dolu", await SambaEntityStatusSql.ReadAvailableStatusNameAsync(connection, after, default));
    }

    [Fact]
    public async Task VisibleOpenTicketPredicateAdmitsOpenTicketsWithDueOrLiveOrders()
    {
        using var db = new PosDatabase();
        int Ticket(bool closed, decimal remaining) => db.Insert("Tickets", new { IsClosed = closed, RemainingAmount = remaining });
        void Order(int ticket, decimal quantity, bool calculatePrice, string states = "") =>
            db.Insert("Orders", new { TicketId = ticket, Quantity = quantity, CalculatePrice = calculatePrice, DecreaseInventory = false, OrderStates = states });
        // Open with 12.5 due and no orders: visible.
        var due = Ticket(false, 12.5m);
        var paidWithOrder = Ticket(false, 0m);
        // Nothing is due, but a priced live order keeps this ticket visible.
        Order(paidWithOrder, 1m, true);
        var closed = Ticket(true, 5m);
        var refunded = Ticket(false, 0m);
        // The only order carries the state string shown, and the ticket is hidden.
        Order(refunded, 1m, true, "[{\"S\":\"İade\",\"SN\":\"Status\"}]");
        // An order with CalculatePrice false and a remaining 0.004 do not make this ticket
        // visible.
        var gifted = Ticket(false, 0.004m);
        Order(gifted, 1m, false);
        // A zero-quantity order does not count as live.
        Order(Ticket(false, 0m), 0m, true);

        await using var connection = new SqlConnection(db.Settings.Read().ConnectionString);
        await connection.OpenAsync();
        // The predicate is built for the alias "t". An @after of 0 lets every ticket through.
        await using var command = new SqlCommand($"SELECT t.Id FROM Tickets t WHERE {SambaTicketSql.VisibleOpenTicketPredicate("t")} AND t.Id > @after ORDER BY t.Id", connection);
        command.Parameters.AddWithValue("@after", 0);
        var visible = new List<int>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            visible.Add(reader.GetInt32(0));
        }

        Assert.Equal([due, paidWithOrder], visible);
        Assert.DoesNotContain(closed, visible);
    }
}
