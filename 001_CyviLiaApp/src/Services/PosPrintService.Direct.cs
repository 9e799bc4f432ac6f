/*
 * Prints a ticket from data read straight out of the POS database. LoadPrintJobsAsync chooses the
 * jobs, and LoadPlanAsync gathers the ticket, its entities, its live orders and the job's printer
 * maps. BuildTasks routes the plan's orders onto those maps, and Render turns each task into text
 * from the map's template. PrintOnPrinterAsync sends the text either to a Windows printer or,
 * through a separate bridge process given a temporary request file, to the POS's print libraries.
 * ReadAsync runs each query, and the Text, Int, Dec, Bool and Date readers turn NULL columns into
 * empty text, 0, false or the default date.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace CyviLia.App.Services;

public sealed partial class PosPrintService : IPosPrintService
{
    /// <summary>
    /// These are PrinterType values as stored in Printers: 2 marks an HTML printer and 5 a Windows
    /// printer.
    /// </summary>
    private const int HtmlPrinterType = 2;
    private const int WindowsPrinterType = 5;
    /// <summary>
    /// Matches one brace-enclosed tag on a single line with no nested braces; group 1 is the tag
    /// name, so "{TICKET NO}" gives "TICKET NO".
    /// </summary>
    private static readonly Regex TemplateTagRegex = new(@"\{([^{}\r\n]+)\}", RegexOptions.Compiled);
    /// <summary>
    /// A whole trimmed line such as "[ORDERS]" starts a section. A line beginning "[=" is not a
    /// header and stays as template text.
    /// </summary>
    private static readonly Regex TemplateSectionRegex = new(@"^\[(?!=)([^\]]+)\]$", RegexOptions.Compiled);

    /// <summary>
    /// Print jobs that print whole tickets (WhatToPrint 0, the bill) or not (the kitchen): those the
    /// ExecutePrintJob actions of the ticket closing and automation command rules name, in rule
    /// order, else the first by sort order.
    /// </summary>
    private static async Task<List<DirectKitchenPrintJob>> LoadPrintJobsAsync(SqlConnection connection, bool wholeTicket, CancellationToken cancellationToken)
    {
        // Jobs are first narrowed to the requested kind: WhatToPrint 0 when wholeTicket is true,
        // any other value when it is false.
        var jobs = (await ReadAsync(connection, null, "SELECT Id, Name, WhatToPrint, ExcludeTax FROM PrintJobs ORDER BY SortOrder, Id;", _ => { },
            reader => new DirectKitchenPrintJob(Int(reader, 0), Text(reader, 1), Int(reader, 2), Bool(reader, 3)), cancellationToken))
            .Where(job => (job.WhatToPrint == 0) == wholeTicket)
            .ToList();
        // Reads every ExecutePrintJob action attached to a ticket-closing or automation-command
        // rule, in rule order and then container order.
        var actions = await ReadAsync(connection, null, """
SELECT a.ActionType, r.Name, a.Name, r.EventName, r.Id, a.Id, c.Id, r.SortOrder, c.SortOrder, a.Parameter, c.ParameterValues
FROM AppRules r
JOIN ActionContainers c ON c.AppRuleId = r.Id
JOIN AppActions a ON a.Id = c.AppActionId
WHERE a.ActionType = @actionType
  AND r.EventName IN (@ticketClosing, @automationCommand)
ORDER BY r.SortOrder, r.Id, c.SortOrder, c.Id;
""", parameters =>
        {
            parameters.Add("@actionType", System.Data.SqlDbType.NVarChar, 255).Value = "ExecutePrintJob";
            parameters.Add("@ticketClosing", System.Data.SqlDbType.NVarChar, 255).Value = "TicketClosing";
            parameters.Add("@automationCommand", System.Data.SqlDbType.NVarChar, 255).Value = "AutomationCommandExecuted";
        }, reader => new SambaRuleAction(Text(reader, 0), Text(reader, 1), Text(reader, 2), Text(reader, 3), Int(reader, 4), Int(reader, 5),
            Int(reader, 6), Int(reader, 7), Int(reader, 8), ReadActionParameters(Text(reader, 9), Text(reader, 10))), cancellationToken);
        // Each action's PrintJobName is matched case-insensitively against the narrowed jobs.
        // Names with no match, or naming a job of the other kind, drop out, and a job named twice
        // is kept once at its first position.
        var named = actions
            .Select(action => jobs.FirstOrDefault(job => string.Equals(job.Name, action.Parameters.GetValueOrDefault("PrintJobName"), StringComparison.OrdinalIgnoreCase)))
            .OfType<DirectKitchenPrintJob>()
            .Distinct()
            .ToList();
        // When no rule names a job, the first job of the right kind by sort order is used. If
        // there is no such job either, the list is empty.
        return named.Count > 0 ? named : jobs.Take(1).ToList();
    }

    /// <summary>
    /// The action's own parameters (a JSON object) overlaid with the container's "Name=Value#..."
    /// values.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadActionParameters(string actionParameter, string containerValues)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A blank or malformed action parameter, or JSON whose root is not an object, leaves the
        // dictionary empty instead of failing.
        try
        {
            using var document = JsonDocument.Parse(actionParameter);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                values[property.Name] = property.Value.ToString();
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
        }

        // Container values override the action's own, so "PrintJobName=Bill#Copies=2" sets those
        // two keys. A pair without '=' or starting with '=' is ignored, and a value may itself
        // contain '='.
        foreach (var pair in containerValues.Split('#', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            if (separator > 0)
            {
                values[pair[..separator]] = pair[(separator + 1)..];
            }
        }

        return values;
    }

    /// <summary>
    /// Maps without a printer or template are left out by the joins.
    /// </summary>
    private static Task<List<DirectKitchenPrinterMap>> LoadMapsAsync(SqlConnection connection, int printJobId, CancellationToken cancellationToken)
        => ReadAsync(connection, null, """
SELECT pm.Id, pm.PrintJobId, pm.MenuItemGroupCode, pm.MenuItemId, pm.PrinterId, pm.PrinterTemplateId, tm.Name, pm.DepartmentId, pm.TicketTypeId,
    p.Name, p.ShareName, p.PrinterType, p.CodePage, p.CharsPerLine, p.PageHeight, p.CustomPrinterName, p.CustomPrinterData, p.ReplacementPattern,
    pt.Id, pt.Name, pt.Template, pt.MergeLines
FROM PrinterMaps pm
JOIN Printers p ON p.Id = pm.PrinterId
JOIN PrinterTemplates pt ON pt.Id = pm.PrinterTemplateId
LEFT JOIN Terminals tm ON tm.Id = pm.TerminalId
WHERE pm.PrintJobId = @printJobId
ORDER BY pm.Id;
""", parameters => parameters.Add("@printJobId", System.Data.SqlDbType.Int).Value = printJobId,
            reader => new DirectKitchenPrinterMap(Int(reader, 0), Int(reader, 1), Text(reader, 2), Int(reader, 3), Int(reader, 4), Int(reader, 5),
                Text(reader, 6), string.Empty, Int(reader, 7), Int(reader, 8),
                new DirectKitchenPrinter(Text(reader, 9), Text(reader, 10), Int(reader, 11), Int(reader, 12), Int(reader, 13), Int(reader, 14),
                    Text(reader, 15), Text(reader, 16), Text(reader, 17)),
                new DirectKitchenPrinterTemplate(Int(reader, 18), Text(reader, 19), Text(reader, 20), Bool(reader, 21) ? 1 : 0, string.Empty)),
            cancellationToken);

    /// <summary>
    /// The ticket with its entities and live orders (only the listed ones where the list has any).
    /// The user is the one asking, else the ticket's first order's; the terminal is this agent's,
    /// else the ticket's.
    /// </summary>
    private static async Task<DirectKitchenPrintPlan> LoadPlanAsync(
        SqlConnection connection,
        DirectKitchenPrintJob printJob,
        int ticketId,
        string? userName,
        IReadOnlyCollection<int> orderIds,
        string terminalName,
        CancellationToken cancellationToken)
    {
        // One parameter setter is shared by the three ticket queries below.
        Action<SqlParameterCollection> ticketParameter = parameters => parameters.Add("@ticketId", System.Data.SqlDbType.Int).Value = ticketId;
        // Filtering by orderIds happens in memory after the query; an empty collection keeps every
        // live order.
        var orders = (await ReadAsync(connection, null, $"""
SELECT o.Id, o.TicketId, o.MenuItemId, o.MenuItemName, o.PortionName, o.Price, o.Quantity, o.PortionCount, o.OrderNumber, o.CreatingUserName,
    o.CreatedDateTime, o.LastUpdateDateTime, o.PriceTag, o.GroupTagName, o.CalculatePrice, o.DecreaseInventory, o.OrderUid, m.GroupCode, m.Barcode, m.Tag
FROM Orders o
LEFT JOIN MenuItems m ON m.Id = o.MenuItemId
WHERE o.TicketId = @ticketId
  AND {SambaTicketSql.ActiveOrderPredicate("o")}
ORDER BY o.Id;
""", ticketParameter, reader => new DirectKitchenOrder(Int(reader, 0), Int(reader, 1), Int(reader, 2), Text(reader, 3), Text(reader, 4), Dec(reader, 5),
            Dec(reader, 6), Int(reader, 7), Int(reader, 8), Text(reader, 9), Date(reader, 10), Date(reader, 11), [], [], Text(reader, 12), Text(reader, 13),
            string.Empty, Bool(reader, 14), Bool(reader, 15), Text(reader, 16), Text(reader, 17), Text(reader, 18), Text(reader, 19), []), cancellationToken))
            .Where(order => orderIds.Count == 0 || orderIds.Contains(order.Id))
            .ToList();
        // The first order's creator is read as well, but it is used only when userName is null. A
        // missing ticket row stops printing with an exception.
        var ticket = (await ReadAsync(connection, null, $"""
SELECT t.Id, t.TicketNumber, t.Date, t.LastOrderDate, t.LastUpdateTime, t.Note, t.DepartmentId, d.Name, t.TerminalId, tm.Name,
    t.TicketTypeId, tt.Name, t.TotalAmount, t.RemainingAmount, {OpenTablesRepository.CreatedUserNameSql("t")}
FROM Tickets t
LEFT JOIN Departments d ON d.Id = t.DepartmentId
LEFT JOIN Terminals tm ON tm.Id = t.TerminalId
LEFT JOIN TicketTypes tt ON tt.Id = t.TicketTypeId
WHERE t.Id = @ticketId;
""", ticketParameter, reader => new DirectKitchenTicket(Int(reader, 0), Text(reader, 1), Date(reader, 2), Date(reader, 3), Date(reader, 4), Text(reader, 5),
            userName ?? Text(reader, 14), Int(reader, 6), Text(reader, 7), Int(reader, 8), Text(reader, 9), Int(reader, 10), Text(reader, 11), Dec(reader, 12), Dec(reader, 13), [], []),
            cancellationToken)).FirstOrDefault() ?? throw new InvalidOperationException("Adisyon tapilmadi.");
        // Table links sort first, so the first entity is the table whose name the TABLE NAME tag
        // prints.
        var entities = await ReadAsync(connection, null, $"""
SELECT te.EntityTypeId, te.EntityId, te.AccountId, te.AccountTypeId, te.EntityName, et.Name
FROM TicketEntities te
LEFT JOIN EntityTypes et ON et.Id = te.EntityTypeId
WHERE te.Ticket_Id = @ticketId
ORDER BY CASE WHEN {OpenTablesRepository.TableTypePredicate("et")} THEN 0 ELSE 1 END, te.Id;
""", ticketParameter, reader => new DirectKitchenEntity(Int(reader, 0), Int(reader, 1), Int(reader, 2), Int(reader, 3), Text(reader, 4),
            new Dictionary<string, string>(), null, Text(reader, 5)), cancellationToken);
        var maps = await LoadMapsAsync(connection, printJob.Id, cancellationToken);
        // A blank terminal name falls back to the ticket's own terminal name, or to empty text
        // when the ticket has none.
        return new DirectKitchenPrintPlan(printJob, ticket, string.IsNullOrWhiteSpace(terminalName) ? ticket.TerminalName ?? string.Empty : terminalName, entities, orders, maps);
    }

    /// <summary>
    /// A map whose terminal join found nothing has an empty name, through Text, and so fits every
    /// terminal.
    /// </summary>
    private static bool TerminalMatches(DirectKitchenPrinterMap map, string terminalName)
        => map.TerminalName.Length == 0 || string.Equals(map.TerminalName, terminalName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One task per map that fits the ticket, with the orders it routes: a map routes an order
    /// when its group code ("*" or empty for any) and menu item (0 for any) match. A whole-ticket
    /// print (WhatToPrint 0) of a ticket with no live order still prints its header and totals on
    /// the first map that fits it.
    /// </summary>
    private static IEnumerable<DirectKitchenPrintTask> BuildTasks(DirectKitchenPrintPlan plan)
    {
        // A map fits the ticket when its terminal, department and ticket type each match or are
        // unset, meaning 0 or empty.
        var accumulators = plan.Maps
            .Where(map => TerminalMatches(map, plan.ExecutorTerminalName)
                && (map.DepartmentId == 0 || map.DepartmentId == plan.Ticket.DepartmentId)
                && (map.TicketTypeId == 0 || map.TicketTypeId == plan.Ticket.TicketTypeId))
            .Select(map => new DirectKitchenPrintTaskAccumulator(map))
            .ToList();
        // An order can land on several maps; for example, a catch-all map and a map for the
        // order's group both print it.
        foreach (var order in plan.Orders)
        {
            foreach (var accumulator in accumulators.Where(accumulator =>
                (accumulator.Map.MenuItemGroupCode is "" or "*" || string.Equals(accumulator.Map.MenuItemGroupCode, order.GroupCode, StringComparison.OrdinalIgnoreCase))
                && (accumulator.Map.MenuItemId == 0 || accumulator.Map.MenuItemId == order.MenuItemId)))
            {
                accumulator.Orders.Add(order);
            }
        }

        // Outside that case, maps that received no order print nothing. For example, if all orders
        // match one of two maps, the other map is skipped.
        var printed = plan.Orders.Count == 0 && plan.PrintJob.WhatToPrint == 0
            ? accumulators.Take(1)
            : accumulators.Where(accumulator => accumulator.Orders.Count > 0);
        return printed
            .Select(accumulator => new DirectKitchenPrintTask(accumulator.Map, accumulator.Map.Template, accumulator.Orders));
    }

    /// <summary>
    /// Fills the template's [LAYOUT] (or the text before any section) with the ticket's tags and
    /// puts the [ORDERS] section, filled once per order, where {ORDERS} stands. Formatting
    /// prefixes such as &lt;T&gt; or &lt;J00&gt; pass through for the POS's printing; tags not known
    /// here are removed and reported.
    /// </summary>
    private static DirectKitchenRenderedTask Render(DirectKitchenPrintPlan plan, DirectKitchenPrintTask task)
    {
        // Lines before the first header belong to LAYOUT. A repeated header, compared
        // case-insensitively, appends to the same section.
        var sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var section = "LAYOUT";
        foreach (var line in task.Template.Template.Replace("\r\n", "\n").Split('\n'))
        {
            var header = TemplateSectionRegex.Match(line.Trim());
            if (header.Success)
            {
                // Header lines mark sections only and never reach the output.
                section = header.Groups[1].Value.Trim();
                continue;
            }

            (sections.TryGetValue(section, out var lines) ? lines : sections[section] = []).Add(line);
        }

        var unsupported = new List<string>();
        var ticket = plan.Ticket;
        // Holds the ticket-wide tags; null means the tag is not known here, so Fill can move on to
        // the next source. For example, "ENTITY NAME:Customer" gives the first entity whose type
        // name is Customer.
        string? TicketValue(string tag) => tag switch
        {
            "TICKET NO" => ticket.TicketNumber,
            "TICKET DATE" => ticket.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            "TICKET TIME" => ticket.Date.ToString("HH:mm", CultureInfo.InvariantCulture),
            "TABLE NAME" => plan.Entities.FirstOrDefault()?.EntityName ?? string.Empty,
            "USER NAME" => ticket.UserName,
            "TICKET TOTAL" => ticket.TotalAmount.ToString("0.00"),
            "REMAINING AMOUNT" => ticket.RemainingAmount.ToString("0.00"),
            "NOTE" => ticket.Note,
            _ when tag.StartsWith("ENTITY NAME:", StringComparison.Ordinal) => plan.Entities
                .FirstOrDefault(entity => string.Equals(entity.EntityTypeName, tag["ENTITY NAME:".Length..], StringComparison.OrdinalIgnoreCase))?.EntityName ?? string.Empty,
            _ => null
        };
        // Each tag is looked up in the caller's values first, then the ticket tags, and is
        // otherwise removed as unsupported. This lets an order line still use ticket tags.
        string Fill(IEnumerable<string> lines, Func<string, string?> value) => TemplateTagRegex.Replace(
            string.Join("\n", lines),
            match => value(match.Groups[1].Value) ?? TicketValue(match.Groups[1].Value) ?? Unsupported(match.Value));
        // Records each unknown tag once, braces included, and prints it as nothing.
        string Unsupported(string tag)
        {
            if (!unsupported.Contains(tag))
            {
                unsupported.Add(tag);
            }

            return string.Empty;
        }

        var orderLines = sections.GetValueOrDefault("ORDERS") ?? [];
        // Each order fills the ORDERS lines on its own, and the results are joined with newlines.
        // QUANTITY drops trailing zeros, so 2.50 prints as 2.5, and TOTAL PRICE is 0.00 for
        // unpriced orders. No ORDERS section gives empty text.
        var orders = string.Join("\n", task.Orders.Select(order => Fill(orderLines, tag => tag switch
        {
            "QUANTITY" => order.Quantity.ToString("0.##"),
            "NAME" => order.MenuItemName,
            "PORTION" => order.PortionName,
            "PRICE" => order.Price.ToString("0.00"),
            "TOTAL PRICE" => (order.CalculatePrice ? order.Price * order.Quantity : 0m).ToString("0.00"),
            _ => null
        })));
        // {ORDERS} in LAYOUT is replaced with the joined order text, and the other LAYOUT tags
        // resolve as ticket tags. The HTML flag is set only for PrinterType 2.
        var content = Fill(sections.GetValueOrDefault("LAYOUT") ?? [], tag => tag == "ORDERS" ? orders : null);
        return new DirectKitchenRenderedTask(task.Map, task.Orders, content, task.Map.Printer.PrinterType == HtmlPrinterType, unsupported);
    }

    /// <summary>
    /// A Windows printer (PrinterType 5) prints through the agent's own renderer; every other type
    /// through the POS's print DLLs via the bridge.
    /// </summary>
    private async Task PrintOnPrinterAsync(DirectKitchenPrinter printer, string content, CancellationToken cancellationToken)
    {
        // The Windows path uses ShareName as the printer name together with the printer's line
        // width and page height; the bridge is not involved.
        if (printer.PrinterType == WindowsPrinterType)
        {
            await ThermalReceiptRenderer.PrintAsync(printer.ShareName, content, new ThermalReceiptPrintOptions(printer.CharsPerLine, printer.PageHeight), cancellationToken);
            return;
        }

        var result = await RunBridgeAsync(printer, content, cancellationToken);
        // The bridge's first error line is carried into the exception message.
        if (!result.Success)
        {
            throw new InvalidOperationException($"{printer.Name} printerinde cap alinmadi: {result.Message}");
        }
    }

    private async Task<DirectPrintResult> RunBridgeAsync(DirectKitchenPrinter printer, string content, CancellationToken cancellationToken)
    {
        // The POS directory comes from the local settings and is passed to the bridge. A missing
        // directory or a missing bridge executable stops here, before any request file is written.
        var sambaDirectory = _localSettingsStore.Load().SambaPosDirectory;
        if (string.IsNullOrWhiteSpace(sambaDirectory))
        {
            throw new InvalidOperationException("SambaPOS qovlugu secilmeyib.");
        }

        if (!File.Exists(_bridgePath))
        {
            throw new InvalidOperationException($"SambaPrintBridge tapilmadi: {_bridgePath}");
        }

        // The request goes to a uniquely named JSON file in the temp directory. Once it is
        // written, the finally block deletes it whether the bridge succeeds, fails or is
        // cancelled.
        var requestPath = Path.Combine(Path.GetTempPath(), $"cyvilia-print-{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(requestPath, JsonSerializer.Serialize(new
        {
            SambaDirectory = sambaDirectory,
            PrinterName = printer.Name,
            printer.ShareName,
            printer.PrinterType,
            printer.CodePage,
            printer.CharsPerLine,
            printer.PageHeight,
            printer.CustomPrinterName,
            printer.CustomPrinterData,
            printer.CharReplacement,
            Content = content
        }), cancellationToken);
        try
        {
            // A .NET Framework exe runs through Mono off Windows.
            var start = OperatingSystem.IsWindows() ? new ProcessStartInfo(_bridgePath) : new ProcessStartInfo("mono") { ArgumentList = { _bridgePath } };
            // The request file path is the last argument; when the bridge runs through mono, it
            // follows the bridge path.
            start.ArgumentList.Add(requestPath);
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.CreateNoWindow = true;
            using var process = Process.Start(start)!;
            // Standard output is drained at the same time as standard error, so neither pipe can
            // fill up and block the child. The output text itself is not used.
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var error = await process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            await output;
            // The bridge writes the whole exception; its first line carries the reason.
            return new DirectPrintResult(process.ExitCode == 0, error.Trim().Split('\n')[0].Trim());
        }
        finally
        {
            File.Delete(requestPath);
        }
    }

    private static async Task<List<T>> ReadAsync<T>(
        SqlConnection connection,
        SqlTransaction? transaction,
        string sql,
        Action<SqlParameterCollection> parameters,
        Func<SqlDataReader, T> map,
        CancellationToken cancellationToken)
    {
        // Commands run on the caller's connection and, when one is given, its transaction; the
        // callback adds parameters before execution.
        await using var command = new SqlCommand(sql, connection, transaction);
        parameters(command.Parameters);
        return await SambaDatabase.ReadAsync(command, map, cancellationToken);
    }

    /// <summary>
    /// Converts any column type to invariant-culture text; NULL gives empty text.
    /// </summary>
    private static string Text(SqlDataReader reader, int index)
        => reader.IsDBNull(index) ? string.Empty : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture) ?? string.Empty;

    private static int Int(SqlDataReader reader, int index) => reader.IsDBNull(index) ? 0 : Convert.ToInt32(reader.GetValue(index), CultureInfo.InvariantCulture);

    private static decimal Dec(SqlDataReader reader, int index) => reader.IsDBNull(index) ? 0m : Convert.ToDecimal(reader.GetValue(index), CultureInfo.InvariantCulture);

    private static bool Bool(SqlDataReader reader, int index) => !reader.IsDBNull(index) && Convert.ToBoolean(reader.GetValue(index), CultureInfo.InvariantCulture);

    /// <summary>
    /// NULL gives DateTime.MinValue.
    /// </summary>
    private static DateTime Date(SqlDataReader reader, int index) => reader.IsDBNull(index) ? default : reader.GetDateTime(index);
}
