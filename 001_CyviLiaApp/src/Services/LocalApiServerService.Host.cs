/*
 * Hosts two Kestrel apps, one on the mobile port and one on the waiter port, and starts or stops
 * them together under one semaphore. A pair where only one app started is never kept. StartAsync
 * reads the settings once, and the ports, waiter name and waiter permissions stay as read until
 * the next start. Helpers shape table, ticket, menu and order rows into anonymous objects for JSON
 * responses. Ticket changes are passed to the realtime notifier in the background. Waiter
 * discovery accepts short hash codes tied to five-minute UTC windows.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using CyviLia.App.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CyviLia.App.Services;

/// <summary>
/// The local HTTP service of the phone apps: the owner's mobile app on one port and the waiter app
/// on another, both on every address of the machine.
/// </summary>
public sealed partial class LocalApiServerService : ILocalApiServerService
{
    /// <summary>
    /// Discovery codes are derived from five-minute windows of UTC time.
    /// </summary>
    private static readonly TimeSpan DiscoveryWindow = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Placed in front of the window number before hashing, so changing it changes every discovery
    /// code.
    /// </summary>
    private const string DiscoverySalt = "CyviLia-waiter-discovery:";

    private readonly ISambaMenuRepository _menuRepository;
    private readonly IOpenTablesRepository _openTablesRepository;
    private readonly ITicketHistoryRepository _ticketHistoryRepository;
    private readonly ITableActionService _tableActionService;
    private readonly IMobileReportService _mobileReportService;
    private readonly IProfitReportService _profitReportService;
    private readonly IPurchaseInvoiceRepository _purchaseInvoiceRepository;
    private readonly ISambaAdministrationRepository _administrationRepository;
    private readonly IWaiterOrderService _waiterOrderService;
    private readonly IPosPrintService _posPrintService;
    private readonly ISambaRealtimeNotifier _realtimeNotifier;
    private readonly IMobileRealtimeHub _mobileRealtimeHub;
    private readonly IPushDeviceStore _pushDeviceStore;
    private readonly ITableActivityPushNotificationService _activityPushNotificationService;
    private readonly MobileDeviceRegistryService _deviceRegistryService;
    private readonly IAgentLogService _logService;
    private readonly ILocalServiceSettingsStore _settingsStore;
    /// <summary>
    /// Serialises StartAsync and StopAsync, which both read and replace the two app fields.
    /// </summary>
    private readonly SemaphoreSlim _stateSync = new(1, 1);
    /// <summary>
    /// Set together with _waiterApp only after both apps started, and cleared together on stop;
    /// IsRunning checks this one alone.
    /// </summary>
    private WebApplication? _mobileApp;
    private WebApplication? _waiterApp;
    /// <summary>
    /// Replaced on each start. Until the first start it holds the defaults, which the payload
    /// helpers then read.
    /// </summary>
    private LocalServiceSettings _settings = new();

    public LocalApiServerService(
        ISambaMenuRepository menuRepository,
        IOpenTablesRepository openTablesRepository,
        ITicketHistoryRepository ticketHistoryRepository,
        ITableActionService tableActionService,
        IMobileReportService mobileReportService,
        IProfitReportService profitReportService,
        IPurchaseInvoiceRepository purchaseInvoiceRepository,
        ISambaAdministrationRepository administrationRepository,
        IWaiterOrderService waiterOrderService,
        IPosPrintService posPrintService,
        ISambaRealtimeNotifier realtimeNotifier,
        IMobileRealtimeHub mobileRealtimeHub,
        IPushDeviceStore pushDeviceStore,
        ITableActivityPushNotificationService activityPushNotificationService,
        MobileDeviceRegistryService deviceRegistryService,
        IAgentLogService logService,
        ILocalServiceSettingsStore? settingsStore = null)
    {
        _menuRepository = menuRepository;
        _openTablesRepository = openTablesRepository;
        _ticketHistoryRepository = ticketHistoryRepository;
        _tableActionService = tableActionService;
        _mobileReportService = mobileReportService;
        _profitReportService = profitReportService;
        _purchaseInvoiceRepository = purchaseInvoiceRepository;
        _administrationRepository = administrationRepository;
        _waiterOrderService = waiterOrderService;
        _posPrintService = posPrintService;
        _realtimeNotifier = realtimeNotifier;
        _mobileRealtimeHub = mobileRealtimeHub;
        _pushDeviceStore = pushDeviceStore;
        _activityPushNotificationService = activityPushNotificationService;
        _deviceRegistryService = deviceRegistryService;
        _logService = logService;
        // Without a given store, a new LocalServiceSettingsStore is used.
        _settingsStore = settingsStore ?? new LocalServiceSettingsStore();
    }

    public event EventHandler? StateChanged;

    public bool IsRunning => _mobileApp is not null;

    /// <summary>
    /// The permissions are read from the local settings when the service starts.
    /// </summary>
    private WaiterAgentPermissions WaiterPermissions => _settings.WaiterAgentPermissions;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The token only bounds the wait for the lock; the push service below is started with no
        // token.
        await _stateSync.WaitAsync(cancellationToken);
        try
        {
            if (IsRunning)
            {
                throw new InvalidOperationException("Mobil agent artiq isleyir.");
            }

            var settings = _settingsStore.Load();
            // Both apps listen on every address, so one shared port could not be bound twice. For
            // example, 5080 for both is refused here before anything starts.
            if (settings.MobileAgentPort == settings.WaiterAgentPort)
            {
                throw new InvalidOperationException($"Mobil ve ofisiant portlari ferqli olmalidir ({settings.MobileAgentPort}).");
            }

            // Stored before the apps start, so even a failed start leaves these settings in
            // _settings.
            _settings = settings;
            // Each app gets its own routes: the mobile endpoints on one and the waiter endpoints
            // on the other.
            var mobileApp = CreateApp(settings.MobileAgentPort);
            MapMobileEndpoints(mobileApp);
            var waiterApp = CreateApp(settings.WaiterAgentPort);
            MapWaiterEndpoints(waiterApp);
            try
            {
                // The mobile app starts first. If the waiter app then fails to start, the mobile
                // app is stopped before both are disposed, so no port stays bound.
                await StartAppAsync(mobileApp, settings.MobileAgentPort, cancellationToken);
                try
                {
                    await StartAppAsync(waiterApp, settings.WaiterAgentPort, cancellationToken);
                }
                catch
                {
                    await mobileApp.StopAsync(CancellationToken.None);
                    throw;
                }
            }
            catch
            {
                // Runs on any start failure, including the mobile app's own, and disposes both
                // apps, which were built but are never kept.
                await mobileApp.DisposeAsync();
                await waiterApp.DisposeAsync();
                throw;
            }

            _mobileApp = mobileApp;
            _waiterApp = waiterApp;
            // The activity push service starts only after both apps are up, and StopAsync stops it
            // before stopping the apps.
            await _activityPushNotificationService.StartAsync(CancellationToken.None);
            await _logService.InfoAsync("api", "started", "Local API started.", new { settings.MobileAgentPort, settings.WaiterAgentPort }, cancellationToken);
        }
        finally
        {
            _stateSync.Release();
        }

        // Raised outside the lock and only after a successful start, so a handler may call
        // StartAsync or StopAsync without waiting on itself.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task StopAsync()
    {
        await _stateSync.WaitAsync();
        try
        {
            // Stopping a service that is not running does nothing and raises no StateChanged.
            if (!IsRunning)
            {
                return;
            }

            // The push service stops first, then each app is stopped and disposed in turn.
            await _activityPushNotificationService.StopAsync();
            foreach (var app in new[] { _mobileApp, _waiterApp })
            {
                if (app is not null)
                {
                    await app.StopAsync(CancellationToken.None);
                    await app.DisposeAsync();
                }
            }

            _mobileApp = null;
            _waiterApp = null;
            await _logService.InfoAsync("api", "stopped", "Local API stopped.");
        }
        finally
        {
            _stateSync.Release();
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private static WebApplication CreateApp(int port)
    {
        // The slim builder, with its logging providers cleared, keeps the host from writing logs
        // of its own.
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Enums travel as their names, as the phones send them.
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        // ListenAnyIP binds the port on every address of the machine, not only loopback.
        builder.WebHost.ConfigureKestrel(options => options.ListenAnyIP(port));
        var app = builder.Build();
        // WebSockets must be enabled before a request on either app can be accepted as a WebSocket
        // connection.
        app.UseWebSockets();
        return app;
    }

    private static async Task StartAppAsync(WebApplication app, int port, CancellationToken cancellationToken)
    {
        try
        {
            // Kestrel reports a failed bind as an IOException. Only that case is rewrapped with
            // the port number, and other errors pass through unchanged.
            await app.StartAsync(cancellationToken);
        }
        catch (IOException exception)
        {
            throw new InvalidOperationException($"Port {port} acilmadi, basqa proqram istifade edir: {exception.Message}", exception);
        }
    }

    private object CreateWaiterPermissionsPayload() => new
    {
        allowMoveTables = WaiterPermissions.AllowMoveTables,
        allowTableTotals = WaiterPermissions.AllowTableTotals,
        allowAllTables = WaiterPermissions.AllowAllTables,
        allowRefundOrders = WaiterPermissions.AllowRefundOrders
    };

    private object CreateWaiterStatusPayload() => new
    {
        success = true,
        name = string.IsNullOrWhiteSpace(_settings.WaiterAgentName) ? Environment.MachineName : _settings.WaiterAgentName.Trim(),
        machineName = Environment.MachineName,
        version = AppVersionInfo.Version,
        waiterPort = _settings.WaiterAgentPort,
        serverTime = DateTimeOffset.Now,
        permissions = CreateWaiterPermissionsPayload()
    };

    /// <summary>
    /// A code is valid for the current five-minute window of UTC time and the one before it.
    /// </summary>
    private static bool IsValidTimeDiscoveryCode(string code)
    {
        // Integer division gives the window number. For example, 1,000,000 seconds divided by 300
        // gives window 3333.
        var window = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / (long)DiscoveryWindow.TotalSeconds;
        // Accepting the previous window as well keeps a code made just before a boundary valid, so
        // a code lives between five and ten minutes. Case is ignored, so lower-case hex also
        // matches.
        return string.Equals(code, CreateDiscoveryCode(window), StringComparison.OrdinalIgnoreCase)
            || string.Equals(code, CreateDiscoveryCode(window - 1), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The first eight hex digits of SHA-256 over the salt and the window number.
    /// </summary>
    internal static string CreateDiscoveryCode(long window)
    {
        // The window number is written with invariant digits, so every culture hashes the same
        // text.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(DiscoverySalt + window.ToString(CultureInfo.InvariantCulture)));
        // Four bytes become eight upper-case hex characters.
        return Convert.ToHexString(hash, 0, 4);
    }

    /// <summary>
    /// Returns null when the work period is open and the caller may go on; otherwise it returns a
    /// 409 result for the endpoint to send.
    /// </summary>
    private async Task<IResult?> RequireOpenWorkPeriodAsync(CancellationToken cancellationToken)
    {
        var status = await _administrationRepository.LoadWorkPeriodStatusAsync(cancellationToken);
        return status.IsOpen
            ? null
            : Results.Conflict(new { message = "Is gunu acilmayib. Evvelce gun basi edin." });
    }

    /// <summary>
    /// The POS terminals and the phones are told in the background, so the response does not wait.
    /// </summary>
    private void QueueTicketRefresh(int ticketId)
    {
        // The task is not awaited. A failed notify is logged as a warning and never reaches the
        // request that queued it.
        _ = Task.Run(async () =>
        {
            try
            {
                await _realtimeNotifier.NotifyTicketChangedAsync(ticketId, CancellationToken.None);
            }
            catch (Exception exception)
            {
                await _logService.WarningAsync("api", "ticket-refresh-failed", exception.Message, new { ticketId });
            }
        });
    }

    private static object ToWaiterRestaurantTable(RestaurantTableRow row, bool allowOccupiedTableOpen, bool includeBillTotal)
    {
        // The states are parsed once, and the status name feeds both the display text and the
        // bill-requested flag.
        var status = SambaEntityStatus.Parse(row.EntityStates);
        // statusText treats a missing remaining amount as zero, and bill-requested can be true
        // only for occupied tables. Both totals become null when includeBillTotal is false, and
        // canOpen just echoes the caller's flag.
        return new
        {
            entityId = row.EntityId,
            name = row.Name,
            isOccupied = row.IsOccupied,
            ticketId = row.TicketId,
            ticketNumber = row.TicketNumber,
            openedAt = row.OpenedAt,
            createdUserName = row.CreatedUserName,
            isLocked = row.IsLocked,
            openTicketCount = row.OpenTicketCount,
            status = status.Name,
            statusText = SambaEntityStatus.DisplayText(status.Name, row.IsOccupied, row.RemainingAmount ?? 0m),
            isBillRequested = row.IsOccupied && SambaEntityStatus.IsBillRequested(status.Name),
            canOpen = allowOccupiedTableOpen,
            totalAmount = includeBillTotal ? row.TotalAmount : null,
            remainingAmount = includeBillTotal ? row.RemainingAmount : null
        };
    }

    private static object ToMobileOpenTableDetails(OpenTableDetails details)
    {
        var table = details.Table;
        var status = SambaEntityStatus.Parse(table.EntityStates);
        // Every table here has a ticket, so isOccupied is sent as true and the status text is
        // built as occupied.
        return new
        {
            ticketId = table.TicketId,
            ticketNumber = table.TicketNumber,
            tableName = table.TableName,
            date = table.Date,
            lastUpdateTime = table.LastUpdateTime,
            createdUserName = table.CreatedUserName,
            lastOrderNumber = table.LastOrderNumber,
            isOccupied = true,
            isLocked = table.IsLocked,
            note = table.Note,
            status = status.Name,
            statusText = SambaEntityStatus.DisplayText(status.Name, true, table.RemainingAmount),
            totalAmount = table.TotalAmount,
            remainingAmount = table.RemainingAmount,
            orders = details.Orders.Select(order => new
            {
                orderId = order.OrderId,
                orderUid = order.OrderUid,
                productName = order.ProductName,
                portionName = order.PortionName,
                quantity = order.Quantity,
                price = order.Price,
                total = order.Total,
                isLocked = order.IsLocked,
                isRefunded = order.IsRefunded,
                isGifted = order.IsGifted,
                createdUserName = order.CreatedUserName,
                createdDateTime = order.CreatedDateTime,
                orderTags = order.OrderTags
            })
        };
    }

    /// <summary>
    /// An empty table has no ticket, so it is sent with a null ticket id, zero totals, unlocked,
    /// and with an empty order list.
    /// </summary>
    private static object ToWaiterEmptyTableDetails(RestaurantTableRow table) => new
    {
        entityId = table.EntityId,
        tableName = table.Name,
        ticketId = (int?)null,
        isOccupied = false,
        isLocked = false,
        statusText = SambaEntityStatus.DisplayText(null, false, 0m),
        totalAmount = 0m,
        remainingAmount = 0m,
        orders = Array.Empty<object>()
    };

    private static object ToMobileCategory(MenuCategoryOption category) => new
    {
        id = category.Id,
        name = category.Name,
        screenMenuId = category.ScreenMenuId,
        screenMenuName = category.ScreenMenuName
    };

    private static object ToWaiterProduct(ProductPriceRow row) => new
    {
        menuItemId = row.MenuItemId,
        productName = row.ProductName,
        groupCode = row.GroupCode,
        screenMenuCategoryId = row.ScreenMenuCategoryId,
        portionId = row.PortionId,
        portionName = row.PortionName,
        priceId = row.PriceId,
        price = row.Price
    };

    /// <summary>
    /// Maps the result to lower-case JSON fields, with success set to true.
    /// </summary>
    private static object ToWaiterOrderCreateResponse(WaiterOrderCreateResult result) => new
    {
        success = true,
        ticketId = result.TicketId,
        orderId = result.OrderId,
        ticketCreated = result.TicketCreated,
        ticketTotalAmount = result.TicketTotalAmount,
        ticketRemainingAmount = result.TicketRemainingAmount
    };
}
