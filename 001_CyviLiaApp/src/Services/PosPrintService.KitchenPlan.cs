/*
 * Declares immutable records that carry kitchen printing data within PosPrintService: a plan
 * groups a print job, its ticket, the executor terminal name, entities, orders and printer maps,
 * while a task pairs one printer map and template with a list of orders.
 */
using System.Net.Http;
using Microsoft.Data.SqlClient;

namespace CyviLia.App.Services;

public sealed partial class PosPrintService : IPosPrintService
{
    private sealed partial record DirectKitchenOrder;

    /// <summary>
    /// Positional records compare by value, so two tags with identical fields are equal.
    /// </summary>
    private sealed record DirectOrderTag(
        string Name,
        string Value,
        string Note,
        decimal Price,
        decimal Quantity,
        string OrderKey,
        bool AddTagPriceToOrderPrice,
        decimal Rate,
        decimal Amount,
        string Description);

    private sealed record DirectNameValue(string Name, string Value);

    private sealed record DirectKitchenPrintPlan(
        DirectKitchenPrintJob PrintJob,
        DirectKitchenTicket Ticket,
        string ExecutorTerminalName,
        IReadOnlyList<DirectKitchenEntity> Entities,
        IReadOnlyList<DirectKitchenOrder> Orders,
        IReadOnlyList<DirectKitchenPrinterMap> Maps);

    /// <summary>
    /// Unlike the plan, which holds every printer map, a task holds a single map with its template.
    /// </summary>
    private sealed record DirectKitchenPrintTask(
        DirectKitchenPrinterMap Map,
        DirectKitchenPrinterTemplate Template,
        IReadOnlyList<DirectKitchenOrder> Orders);
}
