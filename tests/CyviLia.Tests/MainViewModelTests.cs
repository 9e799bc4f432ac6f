/*
 * Drives MainViewModel over the services of an AgentHost: its database settings, API, store, log
 * and notifier. A list-backed IUserNotificationService records every message and level the view
 * model shows. Some tests build two view models over one host, so whatever the second one reads
 * must have come from storage. Invoice tests follow the form lifecycle through validation, save,
 * edit, view and delete, checking the totals as culture-formatted text.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using CyviLia.App.Models;
using CyviLia.App.Services;
using CyviLia.App.ViewModels;

namespace CyviLia.Tests;

/// <summary>
/// The window's view model joined as MainWindow joins it, over the agent host's services.
/// </summary>
public class MainViewModelTests
{
    /// <summary>
    /// Only the message and level are kept and the title is dropped, so tests assert on those two
    /// alone.
    /// </summary>
    private sealed class Notifications : IUserNotificationService
    {
        public List<(string Message, UserNotificationLevel Level)> Shown { get; } = [];

        public void Show(string title, string message, UserNotificationLevel level) => Shown.Add((message, level));
    }

    /// <summary>
    /// Every repository shares the host database's Settings, and the PIN file sits in the host's
    /// database folder, so each host has its own PIN.
    /// </summary>
    private static MainViewModel Create(AgentHost host, Notifications notifications)
    {
        var settings = host.Db.Settings;
        return new MainViewModel(new SambaMenuRepository(settings), new PurchaseInvoiceRepository(settings), new SambaAdministrationRepository(settings),
            new DatabaseMigrationService(settings), host.Api, new AgentLicenseService(host.Db.Folder), host.Store,
            new MobileAgentPinStore(Path.Combine(host.Db.Folder, "pin.txt")), host.Log, new CloudflareTunnelService(),
            new ExternalMobileEndpointTester(host.Log), notifications, new ProfitReportService(settings), host.Notifier);
    }

    [Fact]
    public async Task InitializeLoadsTheListsAndTheSavedSettingsPersist()
    {
        await using var host = new AgentHost();
        var first = Create(host, new Notifications());
        await first.InitializeAsync();
        // Only properties are set here and no save call follows, so the second view model seeing
        // them shows that setting them persists them.
        first.SambaPosDirectory = "/pos";
        first.WaiterAgentPort = 6001;
        // This invoice is written through the repository after first has loaded, so only second's
        // initialization can list it. The 2 and 3 in its line multiply to the 6.00 raw total
        // asserted below.
        await new PurchaseInvoiceRepository(host.Db.Settings).SaveInvoiceAsync(new PurchaseInvoiceDraft(null, PurchaseInvoiceKind.RawMaterial, "Firma", DateTime.Now, [new PurchaseInvoiceLineDraft(null, "Un", 2m, 0m, 3m, false)]), default);

        var second = Create(host, new Notifications());
        await second.InitializeAsync();

        Assert.Equal("Yemek", Assert.Single(second.Categories).Name);
        Assert.Equal("Kebab", Assert.Single(second.ProductPriceItems).ProductName);
        Assert.Single(second.RecentRawPurchaseInvoices);
        // Totals text uses the "0.00" format of the current culture, so the expected value is
        // formatted the same way.
        Assert.Equal(6m.ToString("0.00"), second.RawPurchaseInvoicesTotalText);
        Assert.Equal(("/pos", 6001), (second.SambaPosDirectory, second.WaiterAgentPort));
    }

    [Fact]
    public async Task TheAgentStartsFromTheTrayAndAFailedStartIsShown()
    {
        await using var host = new AgentHost();
        var notifications = new Notifications();
        var viewModel = Create(host, notifications);

        // The tray start brings the waiter port up, as the status call shows, and the tray stop
        // leaves the API not running.
        await viewModel.StartMobileAgentFromTrayAsync();
        var status = await host.Http.GetFromJsonAsync<System.Text.Json.JsonElement>("status");
        await viewModel.StopMobileAgentFromTrayAsync();
        Assert.True(status.GetProperty("success").GetBoolean());
        Assert.False(host.Api.IsRunning);

        // Holding the waiter port makes the next tray start fail. The failure shows up as a single
        // Error notification instead of an exception.
        using var taken = new TcpListener(IPAddress.Any, host.WaiterPort);
        taken.Start();
        await viewModel.StartMobileAgentFromTrayAsync();
        Assert.Equal(UserNotificationLevel.Error, Assert.Single(notifications.Shown).Level);
    }

    [Fact]
    public async Task PinVerifiesSavesAndRefusesAnInvalidOne()
    {
        await using var host = new AgentHost();
        var viewModel = Create(host, new Notifications());

        // A fresh host has no saved PIN, so the default 1234 verifies.
        Assert.True(viewModel.VerifyMobileAgentAccessPin("1234"));
        viewModel.SaveMobileAgentAccessPin("4321");
        // The refused PIN throws, and the text still shows 4321.
        var refused = Assert.Throws<ArgumentException>(() => viewModel.SaveMobileAgentAccessPin("12a4"));

        Assert.Equal("4321", viewModel.MobileAgentAccessPinText);
        Assert.False(viewModel.VerifyMobileAgentAccessPin("1234"));
        Assert.Equal("PIN kodu 4-6 reqemden ibaret olmalidir.", refused.Message);
    }

    [Fact]
    public async Task InvoicesOfBothKindsAreSavedListedEditedViewedAndDeleted()
    {
        // A comma-decimal culture, where a dot typed as the decimal point must not become a group separator.
        System.Globalization.CultureInfo.CurrentCulture = new("de-DE");
        await using var host = new AgentHost();
        var notifications = new Notifications();
        var viewModel = Create(host, notifications);
        await viewModel.InitializeAsync();

        viewModel.NewPurchaseInvoiceCommand.Execute(null);
        viewModel.SoldInvoice.Lines.Add(new PurchaseInvoiceLineInput());
        // A blank line fails validation, and the message names it by its 1-based position.
        Assert.False(await viewModel.SavePurchaseInvoiceAsync());
        Assert.Contains("1. setir", notifications.Shown[^1].Message);
        var line = viewModel.SoldInvoice.Lines[0];
        (line.SelectedProduct, line.QuantityText, line.UnitPriceText, viewModel.SoldInvoice.FirmName) = (viewModel.PurchaseProductOptions[0], "4", "2.50", "Firma");
        Assert.True(await viewModel.SavePurchaseInvoiceAsync());
        viewModel.NewRawPurchaseInvoiceCommand.Execute(null);
        (viewModel.RawInvoice.FirmName, viewModel.RawInvoice.InvoiceDate) = ("Firma", DateTime.Now);
        // A quantity of 3 at a price of 2 gives the 6.00 raw total.
        viewModel.RawInvoice.Lines.Add(new RawPurchaseInvoiceLineInput("Un", 3m, 2m));
        Assert.True(await viewModel.SaveRawPurchaseInvoiceAsync());

        Assert.Equal((10m.ToString("0.00"), 6m.ToString("0.00")), (viewModel.PurchaseInvoicesTotalText, viewModel.RawPurchaseInvoicesTotalText));
        var sold = Assert.Single(viewModel.RecentPurchaseInvoices);
        var raw = Assert.Single(viewModel.RecentRawPurchaseInvoices);
        // The form is reset first, so the Id and Total that follow can only have come from
        // LoadPurchaseInvoiceForEditAsync.
        viewModel.NewPurchaseInvoiceCommand.Execute(null);
        await viewModel.LoadPurchaseInvoiceForEditAsync(sold);
        Assert.Equal((sold.Id, 10m), (viewModel.SoldInvoice.Id, viewModel.SoldInvoice.Total));
        // Asking for a raw invoice as SoldProduct returns null with a Warning; asking with the
        // matching kind returns its lines.
        Assert.Null(await viewModel.LoadPurchaseInvoiceDetailsForViewAsync(raw, PurchaseInvoiceKind.SoldProduct));
        Assert.Equal(UserNotificationLevel.Warning, notifications.Shown[^1].Level);
        Assert.Equal("Un", (await viewModel.LoadPurchaseInvoiceDetailsForViewAsync(raw, PurchaseInvoiceKind.RawMaterial))!.Lines[0].ProductName);

        // sold is the invoice loaded into the form, so deleting it also clears SoldInvoice.Id.
        await viewModel.DeletePurchaseInvoiceAsync(sold);
        await viewModel.DeleteRawPurchaseInvoiceAsync(raw);
        Assert.Empty(viewModel.RecentPurchaseInvoices);
        Assert.Empty(viewModel.RecentRawPurchaseInvoices);
        Assert.Null(viewModel.SoldInvoice.Id);
    }

    [Fact]
    public async Task AProductsNameAndCategoryChangeInTheDatabase()
    {
        await using var host = new AgentHost();
        // A second category under the first screen menu, for the product to move into.
        var category = host.Db.Insert("ScreenMenuCategories", new { Name = "Icki", ScreenMenuId = host.Db.Scalar<int>("SELECT MIN(Id) FROM ScreenMenus") });
        var viewModel = Create(host, new Notifications());
        await viewModel.InitializeAsync();
        var item = viewModel.ProductPriceItems[0];

        // The padded name is trimmed before it is saved.
        await viewModel.UpdateProductIdentityAsync(item, " Kebab boyuk ", new MenuCategoryOption(category, "Icki", 0, string.Empty));

        Assert.Equal("Kebab boyuk", host.Db.Scalar<string>("SELECT Name FROM MenuItems WHERE Id = @id", new { id = host.Kebab }));
        Assert.Equal(category, host.Db.Scalar<int>("SELECT ScreenMenuCategoryId FROM ScreenMenuItems WHERE MenuItemId = @id", new { id = host.Kebab }));
        // The in-memory item is updated along with the database rows.
        Assert.Equal(("Kebab boyuk", category), (item.ProductName, item.ScreenMenuCategoryId));
    }
}
