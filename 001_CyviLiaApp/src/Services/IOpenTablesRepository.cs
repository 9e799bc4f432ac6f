/*
 * Declares the data access behind open tables: listing tables and open tickets, loading one
 * ticket's details, checking which entities and tickets a waiter may reach, reading recent
 * activity, and two writes that move a ticket to another table or replace its note.
 */
using CyviLia.App.Models;

namespace CyviLia.App.Services;

public interface IOpenTablesRepository
{
    Task<IReadOnlyList<RestaurantTableRow>> LoadAllTablesAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<OpenTableRow>> LoadOpenTablesAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<OpenTableRow>> LoadOpenTicketsForEntityAsync(int entityId, CancellationToken cancellationToken);

    /// <summary>
    /// The result is nullable, so callers must handle a ticket with no details.
    /// </summary>
    Task<OpenTableDetails?> LoadOpenTableDetailsAsync(int ticketId, CancellationToken cancellationToken);

    Task<IReadOnlySet<int>> LoadWaiterAccessibleEntityIdsAsync(int userId, CancellationToken cancellationToken);

    Task<bool> WaiterCanAccessTicketAsync(int ticketId, int userId, CancellationToken cancellationToken);

    Task<IReadOnlyList<TableActivityEventRow>> LoadRecentActivityEventsAsync(DateTime since, CancellationToken cancellationToken);

    Task MoveTicketToTableAsync(int ticketId, int targetEntityId, CancellationToken cancellationToken);

    Task UpdateTicketNoteAsync(int ticketId, string note, CancellationToken cancellationToken);
}
