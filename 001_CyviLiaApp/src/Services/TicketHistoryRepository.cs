/*
 * Reads closed tickets from the POS database in two ways: a list for a date range, and one
 * ticket's details with its orders and payments. Both loads open their own connection and build
 * the ticket query with CreateTicketCommand. ReadTicketsAsync maps that query's columns by
 * position, so the two must change together. The details load reuses its connection for the order
 * and payment queries.
 */
using System.Data;
using CyviLia.App.Models;
using Microsoft.Data.SqlClient;

namespace CyviLia.App.Services;

public sealed class TicketHistoryRepository : ITicketHistoryRepository
{
    private readonly ISambaSettingsService _settingsService;

    public TicketHistoryRepository(ISambaSettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>
    /// The range is taken on the ticket's Date, newest first.
    /// </summary>
    public async Task<IReadOnlyList<ClosedTicketRow>> LoadClosedTicketsAsync(
        DateTime startDate,
        DateTime endDateExclusive,
        CancellationToken cancellationToken)
    {
        await using var connection = await SambaDatabase.OpenAsync(_settingsService, cancellationToken);
        // The range is half-open, so a ticket dated exactly at endDateExclusive is left out. A
        // whole day is asked for as its midnight to the next midnight.
        await using var command = CreateTicketCommand(connection, "t.Date >= @startDate AND t.Date < @endDate");
        command.Parameters.Add("@startDate", SqlDbType.DateTime).Value = startDate;
        command.Parameters.Add("@endDate", SqlDbType.DateTime).Value = endDateExclusive;
        return await ReadTicketsAsync(command, cancellationToken);
    }

    public async Task<ClosedTicketDetails?> LoadClosedTicketDetailsAsync(
        int ticketId,
        CancellationToken cancellationToken)
    {
        await using var connection = await SambaDatabase.OpenAsync(_settingsService, cancellationToken);
        await using var command = CreateTicketCommand(connection, "t.Id = @ticketId");
        command.Parameters.Add("@ticketId", SqlDbType.Int).Value = ticketId;
        // The IsClosed filter applies here too, so an open ticket's id gives null just like a
        // missing one.
        var ticket = (await ReadTicketsAsync(command, cancellationToken)).FirstOrDefault();
        if (ticket is null)
        {
            return null;
        }

        var orders = await OpenTablesRepository.LoadOrdersAsync(connection, ticketId, cancellationToken);
        await using var paymentCommand = new SqlCommand(
            "SELECT COALESCE(Name, N''), Amount, Date FROM Payments WHERE TicketId = @ticketId ORDER BY Id;", connection);
        paymentCommand.Parameters.Add("@ticketId", SqlDbType.Int).Value = ticketId;
        var payments = await SambaDatabase.ReadAsync(paymentCommand, reader => new ClosedTicketPaymentRow(
            reader.GetString(0), reader.GetDecimal(1), reader.GetDateTime(2)), cancellationToken);
        return new ClosedTicketDetails(ticket, orders, payments);
    }

    /// <summary>
    /// The condition is pasted into the SQL text as it stands, so it must be a fixed string, and
    /// values go in as parameters. Tickets with the same Date come back with the higher Id first.
    /// </summary>
    private static SqlCommand CreateTicketCommand(SqlConnection connection, string condition) => new($"""
SELECT t.Id, COALESCE(t.TicketNumber, N''), {OpenTablesRepository.TableNameSql("t")}, t.Date, t.LastPaymentDate,
    {OpenTablesRepository.CreatedUserNameSql("t")}, t.TotalAmount
FROM Tickets t
WHERE t.IsClosed = 1 AND {condition}
ORDER BY t.Date DESC, t.Id DESC;
""", connection);

    /// <summary>
    /// Columns are read by position in CreateTicketCommand's SELECT order, and only
    /// LastPaymentDate, column 4, is checked for null.
    /// </summary>
    private static Task<List<ClosedTicketRow>> ReadTicketsAsync(SqlCommand command, CancellationToken cancellationToken) =>
        SambaDatabase.ReadAsync(command, reader => new ClosedTicketRow(
            reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetDateTime(3),
            reader.IsDBNull(4) ? null : reader.GetDateTime(4), reader.GetString(5), reader.GetDecimal(6)), cancellationToken);
}
