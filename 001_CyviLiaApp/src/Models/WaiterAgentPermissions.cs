/*
 * Mutable set of four permission flags for a waiter agent: moving tables, table totals and all
 * tables start allowed, while refunds start denied.
 */
namespace CyviLia.App.Models;

public sealed class WaiterAgentPermissions
{
    public bool AllowMoveTables { get; set; } = true;

    public bool AllowTableTotals { get; set; } = true;

    public bool AllowAllTables { get; set; } = true;

    public bool AllowRefundOrders { get; set; }

    /// <summary>
    /// Copies every flag into a new instance, so changing the copy leaves this one unchanged.
    /// </summary>
    public WaiterAgentPermissions Clone()
    {
        return new WaiterAgentPermissions
        {
            AllowMoveTables = AllowMoveTables,
            AllowTableTotals = AllowTableTotals,
            AllowAllTables = AllowAllTables,
            AllowRefundOrders = AllowRefundOrders
        };
    }
}
