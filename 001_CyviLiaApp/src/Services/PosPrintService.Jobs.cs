/*
 * Prints bills and kitchen orders on the printers chosen by the database's print jobs and their
 * printer maps, and locks or unlocks a waiter's ticket together with its tables. The print paths
 * read the settings, open their own SqlConnection and load the jobs. For each job they build a
 * plan and its tasks, render each task and send the content to that map's printer.
 * SetWaiterLockAsync makes all its ticket and table changes in one transaction, commits, and only
 * then sends a realtime notification. A waiter bill prints first and locks afterwards, so a print
 * that throws leaves the ticket unlocked.
 */
using CyviLia.App.Models;
using Microsoft.Data.SqlClient;

namespace CyviLia.App.Services;

public sealed partial class PosPrintService : IPosPrintService
{
    private readonly ISambaSettingsService _sambaSettingsService;
    private readonly ISambaRealtimeNotifier _realtimeNotifier;
    private readonly IAgentLogService _logService;
    private readonly ILocalServiceSettingsStore _localSettingsStore;
    private readonly string _bridgePath;

    public PosPrintService(
        ISambaSettingsService sambaSettingsService,
        ISambaRealtimeNotifier realtimeNotifier,
        IAgentLogService logService,
        ILocalServiceSettingsStore localSettingsStore,
        string? bridgePath = null)
    {
        _sambaSettingsService = sambaSettingsService;
        _realtimeNotifier = realtimeNotifier;
        _logService = logService;
        _localSettingsStore = localSettingsStore;
        // When the constructor gets null, the bridge path is SambaPrintBridge.exe in the
        // application's base directory.
        _bridgePath = bridgePath ?? Path.Combine(AppContext.BaseDirectory, "SambaPrintBridge.exe");
    }

    /// <summary>
    /// Searches the first whole-ticket job's maps for the first one that matches this terminal, and
    /// sends the text to that map's printer. With no such job the map list is empty, so the same
    /// exception as for a missing map is thrown.
    /// </summary>
    public async Task PrintAsync(Func<int, string> contentFactory, CancellationToken cancellationToken)
    {
        var settings = _sambaSettingsService.Read();
        await using var connection = new SqlConnection(settings.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        var job = (await LoadPrintJobsAsync(connection, wholeTicket: true, cancellationToken)).FirstOrDefault();
        var maps = job is null ? [] : await LoadMapsAsync(connection, job.Id, cancellationToken);
        var printer = maps.FirstOrDefault(map => TerminalMatches(map, settings.TerminalName))?.Printer
            ?? throw new InvalidOperationException("Hesab printeri tapilmadi.");
        // The factory receives the printer's line width; a width of 0 or less falls back to 42, so
        // CharsPerLine 0 builds 42-column content.
        await PrintOnPrinterAsync(printer, contentFactory(printer.CharsPerLine <= 0 ? 42 : printer.CharsPerLine), cancellationToken);
    }

    public Task PrintTicketAsync(int ticketId, CancellationToken cancellationToken)
        => PrintTicketOrdersAsync(ticketId, null, [], bill: true, cancellationToken);

    /// <summary>
    /// Locking runs only after printing returns; if printing throws, the ticket's lock state is not
    /// changed.
    /// </summary>
    public async Task PrintWaiterBillAsync(int ticketId, string userName, IReadOnlyCollection<int> ticketClosingOrderIds, CancellationToken cancellationToken)
    {
        await PrintTicketOrdersAsync(ticketId, userName, ticketClosingOrderIds, bill: true, cancellationToken);
        await SetWaiterLockAsync(ticketId, locked: true, cancellationToken);
    }

    public Task UnlockWaiterTicketAsync(int ticketId, string userName, CancellationToken cancellationToken)
        => SetWaiterLockAsync(ticketId, locked: false, cancellationToken);

    /// <summary>
    /// With no order ids there is nothing to send to the kitchen, so no connection is opened at
    /// all.
    /// </summary>
    public Task PrintKitchenOrdersAsync(int ticketId, string userName, IReadOnlyCollection<int> orderIds, CancellationToken cancellationToken)
        => orderIds.Count == 0 ? Task.CompletedTask : PrintTicketOrdersAsync(ticketId, userName, orderIds, bill: false, cancellationToken);

    /// <summary>
    /// The bill prints through the first print job that prints whole tickets, the kitchen through
    /// every one that does not; each on the printers its maps route the orders to.
    /// </summary>
    private async Task PrintTicketOrdersAsync(int ticketId, string? userName, IReadOnlyCollection<int> orderIds, bool bill, CancellationToken cancellationToken)
    {
        var settings = _sambaSettingsService.Read();
        await using var connection = new SqlConnection(settings.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        var jobs = await LoadPrintJobsAsync(connection, wholeTicket: bill, cancellationToken);
        // Counts printed tasks across all jobs; only the bill path checks the count afterwards.
        var printed = 0;
        foreach (var job in bill ? jobs.Take(1) : jobs)
        {
            var plan = await LoadPlanAsync(connection, job, ticketId, userName, orderIds, settings.TerminalName, cancellationToken);
            foreach (var task in BuildTasks(plan))
            {
                var rendered = Render(plan, task);
                // Unknown template tags are only logged as a warning; the rendered content still
                // goes to the printer.
                if (rendered.UnsupportedTags.Count > 0)
                {
                    await _logService.WarningAsync("print", "unsupported-template-tags", $"Sablonda taninmayan teqler: {task.Template.Name}", new { ticketId, rendered.UnsupportedTags }, cancellationToken);
                }

                await PrintOnPrinterAsync(task.Map.Printer, rendered.Content, cancellationToken);
                printed++;
            }
        }

        // A bill that reached no printer is an error, while a kitchen run that printed nothing
        // ends without one.
        if (bill && printed == 0)
        {
            throw new InvalidOperationException("Hesab printeri tapilmadi.");
        }
    }

    /// <summary>
    /// Locks the ticket and marks its table (OpenTablesRepository.TableTypePredicate) as
    /// bill requested, or takes both back: the table returns to new orders while it still holds a
    /// visible open ticket, otherwise to the available state.
    /// </summary>
    private async Task SetWaiterLockAsync(int ticketId, bool locked, CancellationToken cancellationToken)
    {
        // One timestamp is shared by the ticket state JSON, the table state JSON and every
        // LastUpdateTime written below.
        var now = DateTime.Now;
        await using (var connection = new SqlConnection(_sambaSettingsService.Read().ConnectionString))
        {
            await connection.OpenAsync(cancellationToken);
            // The ticket update, the table state updates and the freeing of tables commit
            // together; a throw before CommitAsync leaves none of them committed.
            await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken);
            await using (var command = new SqlCommand("UPDATE Tickets SET TicketStates = @states, IsLocked = @locked, LastUpdateTime = @now WHERE Id = @ticketId AND IsClosed = 0;", connection, transaction))
            {
                command.Parameters.Add("@states", System.Data.SqlDbType.NVarChar, -1).Value = SambaTicketStatus.BuildStateJson(locked ? SambaTicketStatus.Locked : SambaTicketStatus.Unpaid, now);
                command.Parameters.Add("@locked", System.Data.SqlDbType.Bit).Value = locked;
                command.Parameters.Add("@now", System.Data.SqlDbType.DateTime).Value = now;
                command.Parameters.Add("@ticketId", System.Data.SqlDbType.Int).Value = ticketId;
                // Zero rows means there is no ticket with this id or it is already closed;
                // throwing here stops before any table is touched.
                if (await command.ExecuteNonQueryAsync(cancellationToken) == 0)
                {
                    throw new InvalidOperationException("Acik adisyon tapilmadi.");
                }
            }

            // Reads the state rows of the ticket's table entities. Locking keeps all of them,
            // while unlocking keeps only those that are currently bill requested, so a table in
            // any other state is left alone.
            var states = (await ReadAsync(connection, transaction, $"""
SELECT v.Id, v.EntityId, v.EntityStates
FROM EntityStateValues v
JOIN TicketEntities te ON te.EntityId = v.EntityId
JOIN EntityTypes tableType ON tableType.Id = te.EntityTypeId
WHERE te.Ticket_Id = @ticketId AND {OpenTablesRepository.TableTypePredicate("tableType")};
""", parameters => parameters.Add("@ticketId", System.Data.SqlDbType.Int).Value = ticketId,
                reader => (Id: Int(reader, 0), EntityId: Int(reader, 1), Status: SambaEntityStatus.Parse(Text(reader, 2)).Name), cancellationToken))
                .Where(state => locked || SambaEntityStatus.IsBillRequested(state.Status)).ToList();
            foreach (var state in states)
            {
                await using var command = new SqlCommand("UPDATE EntityStateValues SET EntityStates = @states, LastUpdateTime = @now WHERE Id = @id;", connection, transaction);
                // Locking writes BillRequested and unlocking writes NewOrders, each stamped with
                // the shared timestamp.
                command.Parameters.Add("@states", System.Data.SqlDbType.NVarChar, -1).Value = SambaEntityStatus.BuildStateJson(locked ? SambaEntityStatus.BillRequested : SambaEntityStatus.NewOrders, now);
                command.Parameters.Add("@now", System.Data.SqlDbType.DateTime).Value = now;
                command.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = state.Id;
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            if (!locked)
            {
                // Only the entity ids kept by the filter above are passed on, so unlocking frees
                // only tables that were bill requested.
                await OpenTablesRepository.FreeTablesAsync(connection, transaction, states.Select(state => state.EntityId), now, cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }

        // Notification runs after the commit and outside the connection. A failure is logged
        // rather than thrown, so the caller still sees success for the committed change, but
        // cancellation still propagates.
        try
        {
            await _realtimeNotifier.NotifyTicketChangedAsync(ticketId, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await _logService.WarningAsync("print", "notify-failed", exception.Message, new { ticketId }, cancellationToken);
        }
    }

    private sealed record DirectPrintResult(bool Success, string Message);
}
