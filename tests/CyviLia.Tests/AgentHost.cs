/*
 * Wires the agent's repositories and services on one PosDatabase and PosFolder for the integration
 * tests, then seeds a small restaurant and exposes the ids. The constructor saves settings with
 * two freshly chosen loopback ports before building LocalApiServerService, and Http targets the
 * waiter port taken from those settings. StartAsync must be awaited before Http is used.
 * DisposeAsync stops the API before disposing the client, the folder and the database.
 */
using System.Net;
using System.Net.Sockets;
using CyviLia.App.Models;
using CyviLia.App.Services;

namespace CyviLia.Tests;

/// <summary>
/// The agent's services joined as MainWindow joins them over a small restaurant on the stand-ins: waiter
/// Aysel (PIN 1234), two tables, kebab at 8.00, printers "Kassa" (bill) and "Metbex" (kitchen).
/// StartAsync runs the HTTP service on two free ports; Http talks to the waiter port.
/// </summary>
public sealed class AgentHost : IAsyncDisposable
{
    /// <summary>
    /// Services are built in dependency order. Print needs Notifier, Log and Store, and Tables and
    /// Orders need Print. Seed runs last, after everything is constructed.
    /// </summary>
    public AgentHost(WaiterAgentPermissions? permissions = null)
    {
        // Every JSON store and the log folder are kept under the database's folder.
        var file = (string name) => Path.Combine(Db.Folder, name);
        Store = new LocalServiceSettingsStore(file("settings.json"));
        // The settings are saved before any service is built, so the API and the Http base address
        // both read these ports. When no permissions are passed, a default WaiterAgentPermissions
        // is used.
        Store.Save(new LocalServiceSettings { MobileAgentPort = FreePort(), WaiterAgentPort = FreePort(), SambaPosDirectory = Pos.Path, WaiterAgentPermissions = permissions ?? new() });
        var settings = Db.Settings;
        OpenTables = new OpenTablesRepository(settings);
        var history = new TicketHistoryRepository(settings);
        PushStore = new LocalPushDeviceStore(file("push.json"));
        Devices = new MobileDeviceRegistryService(file("devices.json"));
        Log = new AgentLogService(file("logs"));
        var reports = new MobileReportService(settings);
        var activity = new TableActivityPushNotificationService(OpenTables, reports, PushStore,
            new FirebasePushNotificationSender(file("fcm.json"), "http://127.0.0.1:9"), Store);
        var hub = new MobileRealtimeHub();
        Notifier = new SambaRealtimeNotifier(hub);
        Print = new PosPrintService(settings, Notifier, Log, Store);
        Tables = new TableActionService(settings, OpenTables, history, Print, Log);
        Orders = new WaiterOrderService(settings, Print, Log);
        Api = new LocalApiServerService(new SambaMenuRepository(settings), OpenTables, history, Tables, reports, new ProfitReportService(settings), new PurchaseInvoiceRepository(settings),
            new SambaAdministrationRepository(settings), Orders, Print, Notifier, hub, PushStore, activity, Devices, Log, Store);
        // The trailing slash on the base address makes relative request paths resolve under
        // api/waiter/ instead of replacing the last segment.
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{WaiterPort}/api/waiter/") };
        Seed();
    }

    public PosDatabase Db { get; } = new();
    public PosFolder Pos { get; } = new();
    public LocalServiceSettingsStore Store { get; }
    public LocalPushDeviceStore PushStore { get; }
    public AgentLogService Log { get; }
    public SambaRealtimeNotifier Notifier { get; }
    public MobileDeviceRegistryService Devices { get; }
    /// <summary>
    /// Both port properties reload the settings file on each read.
    /// </summary>
    public int MobilePort => Store.Load().MobileAgentPort;
    public int WaiterPort => Store.Load().WaiterAgentPort;
    public OpenTablesRepository OpenTables { get; }
    public PosPrintService Print { get; }
    public TableActionService Tables { get; }
    public WaiterOrderService Orders { get; }
    public LocalApiServerService Api { get; }
    public HttpClient Http { get; }
    public int WaiterId { get; private set; }
    public int Table1 { get; private set; }
    public int Table2 { get; private set; }
    public int Kebab { get; private set; }
    public int Portion { get; private set; }
    public int Cash { get; private set; }

    /// <summary>
    /// Returns the host itself, so construction and start can be chained in one awaited expression.
    /// </summary>
    public async Task<AgentHost> StartAsync()
    {
        await Api.StartAsync(default);
        return this;
    }

    /// <summary>
    /// Orders quantity of Kebab in its Normal portion as waiter Aysel. The table defaults to
    /// Table1.
    /// </summary>
    public Task<WaiterOrderCreateResult> OrderAsync(decimal quantity, int? table = null) =>
        Orders.AddOrderToTableAsync(table ?? Table1, new WaiterOrderCreateDraft(WaiterId, Kebab, Portion, quantity), default);

    /// <summary>
    /// Reads the raw EntityStates text of the table's state row and returns the name parsed from
    /// it.
    /// </summary>
    public string TableStatus(int table) => SambaEntityStatus.Parse(Db.Scalar<string>("SELECT EntityStates FROM EntityStateValues WHERE EntityId = @table", new { table })).Name;

    public async ValueTask DisposeAsync()
    {
        await Api.StopAsync();
        Http.Dispose();
        Pos.Dispose();
        Db.Dispose();
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick a free loopback port. The socket is disposed on return,
    /// which releases the port for the service to bind.
    /// </summary>
    private static int FreePort()
    {
        using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    private void Seed()
    {
        // A single timestamp is taken, so the seeded work period has equal start and end dates.
        var now = DateTime.Now;
        // Db.Insert returns the new row's id, so the role is inserted first and its id is given to
        // the user row.
        WaiterId = Db.Insert("Users", new { Name = "Aysel", PinCode = "1234", UserRole_Id = Db.Insert("UserRoles", new { Name = "Garson" }) });
        Db.Insert("WorkPeriods", new { StartDate = now, EndDate = now });
        Db.Insert("States", new { Name = "Bos", GroupName = "Status", StateType = 0 });
        var type = Db.Insert("EntityTypes", new { EntityName = "Masa" });
        Table1 = Db.Insert("Entities", new { Name = "Masa 1", EntityTypeId = type });
        Table2 = Db.Insert("Entities", new { Name = "Masa 2", EntityTypeId = type });
        // The numerator starts at 100, the ticket type points at it, and the department points at
        // the ticket type.
        Db.Insert("Departments", new { TicketTypeId = Db.Insert("TicketTypes", new { TicketNumerator_Id = Db.Insert("Numerators", new { Number = 100 }) }) });
        var category = Db.Insert("ScreenMenuCategories", new { Name = "Yemek", ScreenMenuId = Db.Insert("ScreenMenus", new { Name = "Menyu" }) });
        Kebab = Db.Insert("MenuItems", new { Name = "Kebab", GroupCode = "Yemek" });
        Db.Insert("ScreenMenuItems", new { ScreenMenuCategoryId = category, MenuItemId = Kebab });
        Portion = Db.Insert("MenuItemPortions", new { Name = "Normal", MenuItemId = Kebab });
        Db.Insert("MenuItemPrices", new { MenuItemPortionId = Portion, Price = 8m });
        Cash = Db.Insert("PaymentTypes", new { Name = "Nagd" });
        // Kassa has WhatToPrint 0 and prints the bill with prices, and Metbex has WhatToPrint 1
        // and lists the orders for the kitchen. Both templates use placeholders such as {TICKET
        // NO} and an [ORDERS] section.
        foreach (var (name, kitchen, template) in new[] { ("Kassa", 0, "HESAB {TICKET NO} {USER NAME}\n{ORDERS}\n[ORDERS]\n{QUANTITY} {NAME} {TOTAL PRICE}"), ("Metbex", 1, "METBEX {TABLE NAME} {USER NAME}\n{ORDERS}\n[ORDERS]\n- {QUANTITY} {NAME}") })
        {
            // Each printer map ties a print job, printer and template of the same name, with menu
            // item group code "*".
            Db.Insert("PrinterMaps", new
            {
                PrintJobId = Db.Insert("PrintJobs", new { Name = name, WhatToPrint = kitchen }), MenuItemGroupCode = "*", PrinterId = Db.Insert("Printers", new { Name = name }),
                PrinterTemplateId = Db.Insert("PrinterTemplates", new { Name = name, Template = template }),
            });
        }
    }
}
