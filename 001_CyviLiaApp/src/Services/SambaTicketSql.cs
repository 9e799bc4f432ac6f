/*
 * Builds T-SQL WHERE fragments around a caller-given table alias, and the open-ticket fragment
 * reuses the order fragment inside an EXISTS subquery.
 */
namespace CyviLia.App.Services;

internal static class SambaTicketSql
{
    /// <summary>
    /// An order counts if its quantity is positive and a flag is set, unless its OrderStates
    /// contains İade; a NULL OrderStates counts as empty.
    /// </summary>
    public static string ActiveOrderPredicate(string orderAlias) => $"""
        {orderAlias}.Quantity > 0
        AND ({orderAlias}.CalculatePrice = 1 OR {orderAlias}.DecreaseInventory = 1)
        AND NOT ({orderAlias}.CalculatePrice = 0 AND {orderAlias}.DecreaseInventory = 0)
        AND COALESCE({orderAlias}.OrderStates, N'') NOT LIKE N'%İade%'
        """;

    /// <summary>
    /// An unclosed ticket shows if at least 0.01 remains either way, or if it still has an active
    /// order.
    /// </summary>
    public static string VisibleOpenTicketPredicate(string ticketAlias) => $"""
        {ticketAlias}.IsClosed = 0
        AND (
            ABS({ticketAlias}.RemainingAmount) >= 0.01
            OR EXISTS (
                SELECT 1
                FROM Orders activeOrder
                WHERE activeOrder.TicketId = {ticketAlias}.Id
                  AND {ActiveOrderPredicate("activeOrder")}
            )
        )
        """;
}
