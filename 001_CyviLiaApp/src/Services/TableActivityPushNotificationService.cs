/*
 * Polls recent table activity every five seconds on a background loop and pushes refund and gift
 * events to the registered devices. It also sends work-period start and end messages when told.
 * StartAsync launches RunAsync once and StopAsync cancels it and waits for it to end. Each sweep,
 * from the timer or from CheckNowAsync, takes a single-permit semaphore without waiting, loads
 * devices, reads events since a time cursor and records pushed event ids so the next sweep skips
 * them. Titles are prefixed with a branch name, data values are invariant-culture strings, and
 * errors from sweeps and work-period sends are swallowed.
 */
using System.Globalization;
using CyviLia.App.Models;

namespace CyviLia.App.Services;

public sealed class TableActivityPushNotificationService : ITableActivityPushNotificationService
{
    /// <summary>
    /// Used both as the PeriodicTimer period and as the back-off delay after a sweep throws.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private readonly IOpenTablesRepository _openTablesRepository;
    private readonly IMobileReportService _reportService;
    private readonly IPushDeviceStore _deviceStore;
    private readonly IPushNotificationSender _notificationSender;
    private readonly ILocalServiceSettingsStore _localServiceSettingsStore;
    /// <summary>
    /// One permit, taken with a zero timeout, so a manual check that arrives during a timer sweep
    /// returns at once instead of queuing. It guards _activitySince and _seenEvents.
    /// </summary>
    private readonly SemaphoreSlim _checkSync = new(1, 1);
    /// <summary>
    /// Ids that differ only in case count as different events.
    /// </summary>
    private readonly HashSet<string> _seenEvents = new(StringComparer.Ordinal);
    private CancellationTokenSource? _cancellation;
    private Task? _worker;
    /// <summary>
    /// Local-time lower bound passed to LoadRecentActivityEventsAsync. Only CheckForActivityAsync
    /// moves it forward.
    /// </summary>
    private DateTime _activitySince = DateTime.Now;

    public TableActivityPushNotificationService(
        IOpenTablesRepository openTablesRepository,
        IMobileReportService reportService,
        IPushDeviceStore deviceStore,
        IPushNotificationSender notificationSender,
        ILocalServiceSettingsStore localServiceSettingsStore)
    {
        _openTablesRepository = openTablesRepository;
        _reportService = reportService;
        _deviceStore = deviceStore;
        _notificationSender = notificationSender;
        _localServiceSettingsStore = localServiceSettingsStore;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A second start while a worker exists is ignored and leaves the cursor and seen set
        // alone.
        if (_worker is not null)
        {
            return Task.CompletedTask;
        }

        // Resetting the cursor and seen set means only activity from this start onward is pushed.
        _activitySince = DateTime.Now;
        _seenEvents.Clear();
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var workerToken = _cancellation.Token;
        // CancellationToken.None lets the worker start even if the caller's token is already
        // cancelled. The linked token then ends the loop right away. It is taken here, so a stop or
        // a new start before the worker begins cannot swap it.
        _worker = Task.Run(() => RunAsync(workerToken), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        // Fields are copied and cleared before any await, so a second StopAsync returns at the
        // null check and a later StartAsync creates a fresh worker.
        var cancellation = _cancellation;
        var worker = _worker;
        _cancellation = null;
        _worker = null;

        if (cancellation is null)
        {
            return;
        }

        try
        {
            cancellation.Cancel();
            if (worker is not null)
            {
                // RunAsync returns normally on cancellation. Anything else it throws lands in the
                // catch below.
                await worker.ConfigureAwait(false);
            }
        }
        catch
        {
            // Background worker shutdown is best effort.
        }
        finally
        {
            // Disposed only after the worker has finished or failed, so the loop never reads a
            // disposed token source.
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Shares the semaphore with the loop, so during a running sweep this completes without
    /// checking.
    /// </summary>
    public Task CheckNowAsync(CancellationToken cancellationToken)
    {
        return CheckForActivityAsync(cancellationToken);
    }

    public async Task NotifyWorkPeriodChangedAsync(WorkPeriodStatus status, bool isOpen, CancellationToken cancellationToken)
    {
        try
        {
            var devices = await LoadDevicesForPushAsync(cancellationToken).ConfigureAwait(false);
            if (devices.Count == 0)
            {
                return;
            }

            // Copies the status with IsOpen replaced, so the "isOpen" data value follows the
            // caller's flag.
            var pushStatus = status with { IsOpen = isOpen };
            var branchName = ResolveBranchName();
            // The start message is built synchronously. The end message first tries to load the
            // day-end report.
            var message = isOpen
                ? CreateWorkPeriodStartedNotification(pushStatus, branchName)
                : await CreateWorkPeriodEndedNotificationAsync(pushStatus, branchName, cancellationToken).ConfigureAwait(false);
            await _notificationSender.SendAsync(message, devices, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Work-period actions must survive FCM/network failures.
        }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(PollInterval);
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The first sweep runs right after start, and later ones follow each timer tick.
                await CheckForActivityAsync(cancellationToken);
                await timer.WaitForNextTickAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
                // After any other failure the loop waits one full interval before the next sweep.
                // A cancellation during that wait ends the loop.
                try
                {
                    await Task.Delay(PollInterval, cancellationToken);
                }
                catch
                {
                    return;
                }
            }
        }
    }

    private async Task CheckForActivityAsync(CancellationToken cancellationToken)
    {
        // WaitAsync sits outside the try, so a cancelled token throws here to RunAsync, which ends
        // the loop.
        if (!await _checkSync.WaitAsync(0, cancellationToken))
        {
            return;
        }

        try
        {
            var devices = await LoadDevicesForPushAsync(cancellationToken).ConfigureAwait(false);
            if (devices.Count == 0)
            {
                // With no devices the cursor jumps to now, so activity from that time is never
                // pushed to phones that register later.
                _activitySince = DateTime.Now;
                return;
            }

            var events = await _openTablesRepository.LoadRecentActivityEventsAsync(_activitySince, cancellationToken);
            // Starting from the cursor means the cursor never moves backward, even when the query
            // returns nothing.
            var newestTime = _activitySince;
            foreach (var activityEvent in events)
            {
                // Every returned event moves the newest time, including types that are not pushed.
                if (activityEvent.EventTime > newestTime)
                {
                    newestTime = activityEvent.EventTime;
                }

                // The type filter runs first, so ignored types never enter the seen set.
                if (!ShouldPushActivityEvent(activityEvent.EventType) || !_seenEvents.Add(activityEvent.EventId))
                {
                    continue;
                }

                // A failed send ends the sweep and leaves the cursor where it was. The id stays seen,
                // so the next sweep does not send this event again to the phones that already got it
                // and goes on to the events after it.
                var notification = CreateActivityNotification(activityEvent, ResolveBranchName());
                await _notificationSender.SendAsync(notification, devices, cancellationToken).ConfigureAwait(false);
            }

            // Moves the cursor just past the newest event, e.g. newest 12:00:05.250 gives
            // 12:00:05.251.
            _activitySince = newestTime.AddMilliseconds(1);
            // Runs only after a sweep with no failed send, because a throw skips to the catch.
            TrimSeenEvents();
        }
        catch
        {
            // Worker is silent by design; Firebase/network issues should not interrupt POS operations.
        }
        finally
        {
            _checkSync.Release();
        }
    }

    private async Task<IReadOnlyList<PushDeviceRegistration>> LoadDevicesForPushAsync(CancellationToken cancellationToken)
    {
        // An unconfigured sender yields an empty list, which makes both callers return before
        // building any message.
        if (!_notificationSender.IsConfigured)
        {
            return [];
        }

        return await _deviceStore.LoadAsync(cancellationToken).ConfigureAwait(false);
    }

    private static bool ShouldPushActivityEvent(string eventType)
    {
        // Only these two types are pushed, compared without regard to case.
        return string.Equals(eventType, "refund", StringComparison.OrdinalIgnoreCase)
            || string.Equals(eventType, "gift", StringComparison.OrdinalIgnoreCase);
    }

    private PushNotificationMessage CreateActivityNotification(TableActivityEventRow activityEvent, string branchName)
    {
        // Blank table or product names get fixed fallback text. Others are trimmed, and the
        // trimmed values also go into the data.
        var tableName = string.IsNullOrWhiteSpace(activityEvent.TableName)
            ? "Masa"
            : activityEvent.TableName.Trim();
        var productName = string.IsNullOrWhiteSpace(activityEvent.ProductName)
            ? "Mehsul"
            : activityEvent.ProductName.Trim();
        // Any type other than gift is treated as refund. Only refund and gift pass
        // ShouldPushActivityEvent.
        var eventType = string.Equals(activityEvent.EventType, "gift", StringComparison.OrdinalIgnoreCase)
            ? "ikram"
            : "iade";
        var title = eventType == "ikram"
            ? "SelviRo ikram"
            : "SelviRo iade";
        var body = eventType == "ikram"
            ? $"{tableName}: {productName} ikram edildi."
            : $"{tableName}: {productName} iade oldu.";

        // Values are all strings. Numbers use invariant culture, so 12.5 is "12.5", not "12,5".
        // The "O" format keeps full round-trip precision for the event time.
        var data = new Dictionary<string, string>
        {
            ["type"] = eventType == "ikram" ? "gift" : "refund",
            ["eventId"] = activityEvent.EventId,
            ["ticketId"] = activityEvent.TicketId.ToString(CultureInfo.InvariantCulture),
            ["ticketNumber"] = activityEvent.TicketNumber,
            ["tableName"] = tableName,
            ["productName"] = productName,
            ["quantity"] = activityEvent.Quantity.ToString(CultureInfo.InvariantCulture),
            ["price"] = activityEvent.Price.ToString(CultureInfo.InvariantCulture),
            ["eventTime"] = activityEvent.EventTime.ToString("O", CultureInfo.InvariantCulture),
        };
        AddBranchData(data, branchName);

        return new PushNotificationMessage(PrefixTitle(title, branchName), body, data);
    }

    private async Task<PushNotificationMessage> CreateWorkPeriodEndedNotificationAsync(WorkPeriodStatus status, string branchName, CancellationToken cancellationToken)
    {
        try
        {
            // A missing start falls back to today's midnight and a missing end to now. If the end
            // is not after the start, e.g. start 08:00:00 and end 07:59:00, the end becomes
            // 08:00:01.
            var fromDate = status.StartDate ?? DateTime.Today;
            var toDate = status.EndDate ?? DateTime.Now;
            if (toDate <= fromDate)
            {
                toDate = fromDate.AddSeconds(1);
            }

            var report = await _reportService.LoadDayEndReportAsync(fromDate, toDate, cancellationToken).ConfigureAwait(false);
            return CreateWorkPeriodEndedNotification(status, report, branchName);
        }
        catch
        {
            // A failed report load still produces an end message, just without totals.
            return CreateWorkPeriodEndedNotification(status, null, branchName);
        }
    }

    private static PushNotificationMessage CreateWorkPeriodStartedNotification(WorkPeriodStatus status, string branchName)
    {
        var body = status.WorkPeriodNumber.HasValue
            ? $"Gun basi edildi. Is gunu #{status.WorkPeriodNumber.Value}."
            : "Gun basi edildi.";
        var data = CreateWorkPeriodData("workPeriodStarted", status);
        AddBranchData(data, branchName);
        return new PushNotificationMessage(PrefixTitle("SelviRo gun basi", branchName), body, data);
    }

    private static PushNotificationMessage CreateWorkPeriodEndedNotification(WorkPeriodStatus status, MobileDayEndReport? report, string branchName)
    {
        var data = CreateWorkPeriodData("workPeriodEnded", status);
        AddBranchData(data, branchName);
        string body;
        // Totals appear in the data and body only when the report loaded.
        if (report is not null)
        {
            data["ticketCount"] = report.TicketCount.ToString(CultureInfo.InvariantCulture);
            data["closedTicketCount"] = report.ClosedTicketCount.ToString(CultureInfo.InvariantCulture);
            data["openTicketCount"] = report.OpenTicketCount.ToString(CultureInfo.InvariantCulture);
            data["salesTotal"] = report.SalesTotal.ToString(CultureInfo.InvariantCulture);
            data["paymentTotal"] = report.PaymentTotal.ToString(CultureInfo.InvariantCulture);
            data["remainingTotal"] = report.RemainingTotal.ToString(CultureInfo.InvariantCulture);
            body = "Gun sonu hesabat: satis " + FormatMoney(report.SalesTotal) + ", odeme " + FormatMoney(report.PaymentTotal) + ".";
        }
        else
        {
            body = "Gun sonu edildi. Hesabat telefonda yenilenecek.";
        }

        return new PushNotificationMessage(PrefixTitle("SelviRo gun sonu", branchName), body, data);
    }

    /// <summary>
    /// Settings are read on every call, including once per pushed event in a sweep.
    /// </summary>
    private string ResolveBranchName()
    {
        try
        {
            var settings = _localServiceSettingsStore.Load();
            if (!string.IsNullOrWhiteSpace(settings.WaiterAgentName))
            {
                return settings.WaiterAgentName.Trim();
            }
        }
        catch
        {
            // Falls back to the host name below.
        }

        // Used when the setting is blank or loading it throws.
        return Environment.MachineName;
    }

    private static string PrefixTitle(string title, string branchName)
    {
        // "SelviRo " is removed anywhere in the title, ignoring case. Example: branch "Merkez"
        // with "SelviRo iade" gives "Merkez iade".
        var statusTitle = title.Replace("SelviRo ", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        // A blank branch name keeps the title unchanged, prefix included.
        return string.IsNullOrWhiteSpace(branchName)
            ? title
            : branchName.Trim() + " " + statusTitle;
    }

    /// <summary>
    /// The branchName key is left out entirely when the name is blank.
    /// </summary>
    private static void AddBranchData(IDictionary<string, string> data, string branchName)
    {
        if (!string.IsNullOrWhiteSpace(branchName))
        {
            data["branchName"] = branchName.Trim();
        }
    }

    private static Dictionary<string, string> CreateWorkPeriodData(string type, WorkPeriodStatus status)
    {
        var data = new Dictionary<string, string>
        {
            ["type"] = type,
            ["isOpen"] = status.IsOpen ? "true" : "false",
            ["openTicketCount"] = status.OpenTicketCount.ToString(CultureInfo.InvariantCulture),
        };
        // Optional values are left out of the data when absent, not sent as empty strings.
        if (status.WorkPeriodNumber.HasValue)
        {
            data["workPeriodNumber"] = status.WorkPeriodNumber.Value.ToString(CultureInfo.InvariantCulture);
        }
        if (status.StartDate.HasValue)
        {
            data["startDate"] = status.StartDate.Value.ToString("O", CultureInfo.InvariantCulture);
        }
        if (status.EndDate.HasValue)
        {
            data["endDate"] = status.EndDate.Value.ToString("O", CultureInfo.InvariantCulture);
        }

        return data;
    }

    private static string FormatMoney(decimal value)
    {
        // Two decimals with a dot and no grouping, e.g. 1234.5 gives "1234.50".
        return value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private void TrimSeenEvents()
    {
        // Once more than 500 ids are held, the whole set is emptied rather than pruned, e.g. 501
        // ids become 0. After that, only the cursor keeps earlier events out of the next query.
        if (_seenEvents.Count <= 500)
        {
            return;
        }

        _seenEvents.Clear();
    }
}
