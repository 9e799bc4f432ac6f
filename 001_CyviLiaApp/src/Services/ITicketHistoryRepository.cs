/*
 * Declares reads of closed tickets: a list over a date range and the details of one ticket, which
 * may be null.
 */
using CyviLia.App.Models;

namespace CyviLia.App.Services;

public interface ITicketHistoryRepository
{
    Task<IReadOnlyList<ClosedTicketRow>> LoadClosedTicketsAsync(
        DateTime startDate,
        DateTime endDateExclusive,
        CancellationToken cancellationToken);

    Task<ClosedTicketDetails?> LoadClosedTicketDetailsAsync(
        int ticketId,
        CancellationToken cancellationToken);
}
