/*
 * Result of a table refund: ticket, whether it closed, adjusted order ids.
 */
using System.Collections.Generic;

namespace CyviLia.App.Models
{
    public sealed record TableRefundResult(
        int TicketId, bool TicketClosed,
        IReadOnlyList<int> AdjustedOrderIds, string UserName);
}
