/*
 * Immutable record of one timed product event on a table's ticket.
 */
using System;

namespace CyviLia.App.Models
{
    public sealed record TableActivityEventRow(
        string EventId, int TicketId, string TicketNumber,
        string TableName, string ProductName, decimal Quantity,
        decimal Price, string EventType, DateTime EventTime);
}
