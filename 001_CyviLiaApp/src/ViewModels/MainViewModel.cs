/*
 * Holds the main window's state: the active section, the product and invoice lists, two purchase
 * invoice editors, and the local service settings. InitializeAsync loads the settings, runs the
 * database migration and fills every list. Most later jobs go through RunBusyAsync, which sets
 * IsBusy and turns an exception into a log entry and a notification instead of letting it escape.
 * Sold-product and raw-material invoices share the generic SaveAsync, LoadForEditAsync and
 * DeleteAsync, which are told apart by a kind and by the editor's New command used as a reset.
 * Each settings property saves its change through SaveSettings.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CyviLia.App.Models;
using CyviLia.App.Services;

namespace CyviLia.App.ViewModels;

/// <summary>
/// The main window's state. It reaches the user only through IUserNotificationService, so it needs
/// no WPF type.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Caption for most notifications this view model shows.
    /// </summary>
    private const string Title = "SelviRo";

    private readonly ISambaMenuRepository _menuRepository;
    private readonly IPurchaseInvoiceRepository _purchaseInvoiceRepository;
    private readonly DatabaseMigrationService _databaseMigrationService;
    private readonly ILocalApiServerService _localApiServerService;
    private readonly ILocalServiceSettingsStore _localSettingsStore;
    private readonly MobileAgentPinStore _pinStore;
    private readonly IAgentLogService _logService;
    private readonly IUserNotificationService _notificationService;
    private readonly ISambaRealtimeNotifier _realtimeNotifier;
    /// <summary>
    /// InitializeAsync fills the settings fields without going through their setters.
    /// </summary>
    private MainViewSection currentSection;
    private bool isBusy;
    private string sambaPosDirectory = string.Empty;
    private int mobileAgentPort;
    private int waiterAgentPort;
    /// <summary>
    /// Both totals read "0.00" until ReloadInvoicesAsync first runs for their kind.
    /// </summary>
    private string purchaseInvoicesTotalText = "0.00";
    private string rawPurchaseInvoicesTotalText = "0.00";

    public MainViewModel(
        ISambaMenuRepository menuRepository,
        IPurchaseInvoiceRepository purchaseInvoiceRepository,
        ISambaAdministrationRepository administrationRepository,
        DatabaseMigrationService databaseMigrationService,
        ILocalApiServerService localApiServerService,
        AgentLicenseService licenseService,
        ILocalServiceSettingsStore localSettingsStore,
        MobileAgentPinStore pinStore,
        IAgentLogService logService,
        CloudflareTunnelService cloudflareTunnelService,
        ExternalMobileEndpointTester externalMobileEndpointTester,
        IUserNotificationService notificationService,
        IProfitReportService profitReportService,
        ISambaRealtimeNotifier realtimeNotifier)
    {
        _menuRepository = menuRepository;
        _purchaseInvoiceRepository = purchaseInvoiceRepository;
        _databaseMigrationService = databaseMigrationService;
        _localApiServerService = localApiServerService;
        _localSettingsStore = localSettingsStore;
        _pinStore = pinStore;
        _logService = logService;
        _notificationService = notificationService;
        _realtimeNotifier = realtimeNotifier;
        // The section commands raise the view flags through the CurrentSection setter. The New
        // commands reset an editor to an invoice with no id, firm or lines, dated now, and they
        // also serve as the reset after a failed load or a delete.
        ShowMobileAgentCommand = new RelayCommand(() => CurrentSection = MainViewSection.MobileAgent);
        ShowWaiterAgentCommand = new RelayCommand(() => CurrentSection = MainViewSection.WaiterAgent);
        NewPurchaseInvoiceCommand = new RelayCommand(() => SoldInvoice.Reset(null, string.Empty, DateTime.Now, []));
        NewRawPurchaseInvoiceCommand = new RelayCommand(() => RawInvoice.Reset(null, string.Empty, DateTime.Now, []));
    }

    public ICommand ShowMobileAgentCommand { get; }

    public ICommand ShowWaiterAgentCommand { get; }

    public ICommand NewPurchaseInvoiceCommand { get; }

    public ICommand NewRawPurchaseInvoiceCommand { get; }

    public MainViewSection CurrentSection
    {
        get => currentSection;
        set
        {
            // The two view flags are derived from the section, so their change is raised only when
            // the section actually changed.
            if (SetProperty(ref currentSection, value))
            {
                OnPropertyChanged(nameof(IsMobileAgentView));
                OnPropertyChanged(nameof(IsWaiterAgentView));
            }
        }
    }

    public bool IsMobileAgentView => CurrentSection == MainViewSection.MobileAgent;

    public bool IsWaiterAgentView => CurrentSection == MainViewSection.WaiterAgent;

    public bool IsBusy
    {
        get => isBusy;
        private set => SetProperty(ref isBusy, value);
    }

    public ObservableCollection<MenuCategoryOption> Categories { get; } = new();

    /// <summary>
    /// One row a portion; the window edits a product's name and category from these rows.
    /// </summary>
    public ObservableCollection<ProductPriceEditItem> ProductPriceItems { get; } = new();

    public ObservableCollection<PurchaseInvoiceSummary> RecentPurchaseInvoices { get; } = new();

    public ObservableCollection<PurchaseInvoiceSummary> RecentRawPurchaseInvoices { get; } = new();

    public ObservableCollection<PurchaseProductOption> PurchaseProductOptions { get; } = new();

    public PurchaseInvoiceEditor<PurchaseInvoiceLineInput> SoldInvoice { get; } = new(PurchaseInvoiceKind.SoldProduct);

    public PurchaseInvoiceEditor<RawPurchaseInvoiceLineInput> RawInvoice { get; } = new(PurchaseInvoiceKind.RawMaterial);

    public string PurchaseInvoicesTotalText
    {
        get => purchaseInvoicesTotalText;
        private set => SetProperty(ref purchaseInvoicesTotalText, value);
    }

    public string RawPurchaseInvoicesTotalText
    {
        get => rawPurchaseInvoicesTotalText;
        private set => SetProperty(ref rawPurchaseInvoicesTotalText, value);
    }

    public string SambaPosDirectory
    {
        get => sambaPosDirectory;
        set
        {
            // Null becomes an empty string, and the settings are saved only when the value
            // changed.
            if (SetProperty(ref sambaPosDirectory, value ?? string.Empty))
            {
                SaveSettings(settings => settings.SambaPosDirectory = sambaPosDirectory);
            }
        }
    }

    public int MobileAgentPort
    {
        get => mobileAgentPort;
        set
        {
            // Setting the same port again saves nothing.
            if (SetProperty(ref mobileAgentPort, value))
            {
                SaveSettings(settings => settings.MobileAgentPort = value);
            }
        }
    }

    public int WaiterAgentPort
    {
        get => waiterAgentPort;
        set
        {
            if (SetProperty(ref waiterAgentPort, value))
            {
                SaveSettings(settings => settings.WaiterAgentPort = value);
            }
        }
    }

    /// <summary>
    /// Reads the PIN store on every get. SaveMobileAgentAccessPin raises this property's change so
    /// a bound view reads it again.
    /// </summary>
    public string MobileAgentAccessPinText => _pinStore.Load();

    public async Task InitializeAsync()
    {
        await RunBusyAsync("Melumatlar yuklenmedi", async () =>
        {
            var settings = _localSettingsStore.Load();
            // The fields are set through SetProperty directly so the views update without the
            // setters saving the settings just loaded back to the store.
            SetProperty(ref sambaPosDirectory, settings.SambaPosDirectory, nameof(SambaPosDirectory));
            SetProperty(ref mobileAgentPort, settings.MobileAgentPort, nameof(MobileAgentPort));
            SetProperty(ref waiterAgentPort, settings.WaiterAgentPort, nameof(WaiterAgentPort));
            // The migration runs before any list loads. If it or any later step throws,
            // RunBusyAsync stops the remaining steps, and lists already filled keep their
            // contents.
            await _databaseMigrationService.MigrateAsync(CancellationToken.None);
            var snapshot = await _menuRepository.LoadSnapshotAsync(CancellationToken.None);
            Replace(Categories, snapshot.Categories);
            Replace(ProductPriceItems, (await _menuRepository.LoadProductPriceRowsAsync(CancellationToken.None)).Select(row => new ProductPriceEditItem(row)));
            Replace(PurchaseProductOptions, await _purchaseInvoiceRepository.LoadProductsAsync(CancellationToken.None));
            // Each kind reloads both its recent invoices and its total.
            await ReloadInvoicesAsync(PurchaseInvoiceKind.SoldProduct);
            await ReloadInvoicesAsync(PurchaseInvoiceKind.RawMaterial);
        });
    }

    /// <summary>
    /// Starts the local service and the POS message listener; a failure is shown, not thrown.
    /// </summary>
    public async Task StartMobileAgentFromTrayAsync()
    {
        try
        {
            // If the server fails to start, the listener is never started, and the error is logged
            // and shown.
            await _localApiServerService.StartAsync(CancellationToken.None);
            await _realtimeNotifier.StartListeningAsync(CancellationToken.None);
        }
        catch (Exception exception)
        {
            await _logService.ErrorAsync("api", "start-failed", exception.Message, exception);
            _notificationService.Show("Mobil agent", $"Mobil agent baslamadi: {exception.Message}", UserNotificationLevel.Error);
        }
    }

    public async Task StopMobileAgentFromTrayAsync()
    {
        try
        {
            // Unlike a failed start, a failed stop is shown but not logged.
            await ShutdownMobileAgentAsync();
        }
        catch (Exception exception)
        {
            _notificationService.Show("Mobil agent", $"Mobil agent dayanmadi: {exception.Message}", UserNotificationLevel.Error);
        }
    }

    public async Task ShutdownMobileAgentAsync()
    {
        // The listener stops before the server, and an exception from either reaches the caller.
        await _realtimeNotifier.StopListeningAsync();
        await _localApiServerService.StopAsync();
    }

    public bool VerifyMobileAgentAccessPin(string pinCode) => _pinStore.Verify(pinCode);

    /// <summary>
    /// Throws ArgumentException with the reason for a PIN that is not 4 to 6 digits.
    /// </summary>
    public void SaveMobileAgentAccessPin(string pinCode)
    {
        _pinStore.Save(pinCode);
        OnPropertyChanged(nameof(MobileAgentAccessPinText));
    }

    public async Task UpdateProductIdentityAsync(ProductPriceEditItem item, string productName, MenuCategoryOption category)
    {
        // A blank name is refused with a warning before IsBusy is set or anything is saved.
        if (string.IsNullOrWhiteSpace(productName))
        {
            _notificationService.Show(Title, "Mehsul adi bos ola bilmez.", UserNotificationLevel.Warning);
            return;
        }

        await RunBusyAsync("Mehsul yadda saxlanilmadi", async () =>
        {
            // The trimmed name is both saved and shown in the rows.
            var name = productName.Trim();
            await _menuRepository.UpdateProductIdentityAsync(new ProductIdentityEditDraft(item.MenuItemId, name, category.Id), CancellationToken.None);
            // A product has one row per portion, so every row with its MenuItemId is updated. If
            // the repository call throws first, none of the rows change.
            foreach (var row in ProductPriceItems.Where(row => row.MenuItemId == item.MenuItemId))
            {
                row.ProductName = name;
                row.ScreenMenuCategoryId = category.Id;
            }

            // Product options are reloaded so the invoice editors list the new name, then the
            // realtime notifier reports the product change.
            Replace(PurchaseProductOptions, await _purchaseInvoiceRepository.LoadProductsAsync(CancellationToken.None));
            await _realtimeNotifier.NotifyProductsChangedAsync(CancellationToken.None);
        });
    }

    /// <summary>
    /// A line whose MenuItemId is null or matches no loaded option gets an option built from the
    /// line's own name and sale price, with MenuItemId 0 when it was null.
    /// </summary>
    public Task LoadPurchaseInvoiceForEditAsync(PurchaseInvoiceSummary invoice) =>
        LoadForEditAsync(invoice, PurchaseInvoiceKind.SoldProduct, NewPurchaseInvoiceCommand, details => SoldInvoice.Reset(
            details.Id,
            details.FirmName,
            details.InvoiceDate,
            details.Lines.Select(line => new PurchaseInvoiceLineInput(
                PurchaseProductOptions.FirstOrDefault(option => option.MenuItemId == line.MenuItemId)
                    ?? new PurchaseProductOption(line.MenuItemId ?? 0, line.ProductName, string.Empty, line.SalePrice),
                line.Quantity,
                line.SalePrice,
                line.UnitPrice))));

    /// <summary>
    /// Raw-material lines carry only a name, quantity and unit price, so no product lookup is
    /// needed.
    /// </summary>
    public Task LoadRawPurchaseInvoiceForEditAsync(PurchaseInvoiceSummary invoice) =>
        LoadForEditAsync(invoice, PurchaseInvoiceKind.RawMaterial, NewRawPurchaseInvoiceCommand, details => RawInvoice.Reset(
            details.Id,
            details.FirmName,
            details.InvoiceDate,
            details.Lines.Select(line => new RawPurchaseInvoiceLineInput(line.ProductName, line.Quantity, line.UnitPrice))));

    /// <summary>
    /// Null, with a message, when the invoice is gone or of the other kind.
    /// </summary>
    public async Task<PurchaseInvoiceDetails?> LoadPurchaseInvoiceDetailsForViewAsync(PurchaseInvoiceSummary invoice, PurchaseInvoiceKind expectedKind)
    {
        PurchaseInvoiceDetails? details = null;
        // A failed load was already shown by RunBusyAsync, so null is returned without a second
        // message.
        if (!await RunBusyAsync("Faktura yuklenmedi", async () =>
            details = await _purchaseInvoiceRepository.LoadInvoiceAsync(invoice.Id, CancellationToken.None)))
        {
            return null;
        }

        // An invoice of the other kind is refused, so each editor shows only its own kind.
        if (details is null || details.Kind != expectedKind)
        {
            _notificationService.Show(Title, details is null ? "Faktura tapilmadi." : "Bu faktura basqa novdedir.", UserNotificationLevel.Warning);
            return null;
        }

        return details;
    }

    public Task DeletePurchaseInvoiceAsync(PurchaseInvoiceSummary invoice) =>
        DeleteAsync(invoice, PurchaseInvoiceKind.SoldProduct, () => SoldInvoice.Id == invoice.Id, NewPurchaseInvoiceCommand);

    public Task DeleteRawPurchaseInvoiceAsync(PurchaseInvoiceSummary invoice) =>
        DeleteAsync(invoice, PurchaseInvoiceKind.RawMaterial, () => RawInvoice.Id == invoice.Id, NewRawPurchaseInvoiceCommand);

    public Task<bool> SavePurchaseInvoiceAsync() => SaveAsync(SoldInvoice);

    public Task<bool> SaveRawPurchaseInvoiceAsync() => SaveAsync(RawInvoice);

    private async Task<bool> SaveAsync<TLine>(PurchaseInvoiceEditor<TLine> editor)
        where TLine : ObservableObject, IPurchaseInvoiceLineInput, new()
    {
        // When the editor can't build a draft, it returns null with the reason, which is shown as
        // a warning and nothing is saved.
        var draft = editor.TryCreateDraft(out var message);
        if (draft is null)
        {
            _notificationService.Show(Title, message, UserNotificationLevel.Warning);
            return false;
        }

        var saved = await RunBusyAsync("Faktura yadda saxlanilmadi", async () =>
        {
            var id = await _purchaseInvoiceRepository.SaveInvoiceAsync(draft, CancellationToken.None);
            // The editor keeps its firm, date and lines but takes the id the save returned. ToList
            // passes Reset a copy of the lines rather than the collection being reset.
            editor.Reset(id, draft.FirmName, draft.InvoiceDate, editor.Lines.ToList());
            await ReloadInvoicesAsync(draft.Kind);
        });
        // Success is announced here, because any failure was already shown by RunBusyAsync.
        if (saved)
        {
            _notificationService.Show(Title, "Faktura yadda saxlanildi.", UserNotificationLevel.Information);
        }

        return saved;
    }

    /// <summary>
    /// An invoice that does not load leaves a new one in the editor, never the one before.
    /// </summary>
    private async Task LoadForEditAsync(PurchaseInvoiceSummary invoice, PurchaseInvoiceKind kind, ICommand reset, Action<PurchaseInvoiceDetails> load)
    {
        var details = await LoadPurchaseInvoiceDetailsForViewAsync(invoice, kind);
        if (details is null)
        {
            // reset is one of the New commands, so the editor is left holding an empty new
            // invoice.
            reset.Execute(null);
            return;
        }

        load(details);
    }

    private async Task DeleteAsync(PurchaseInvoiceSummary invoice, PurchaseInvoiceKind kind, Func<bool> isEditing, ICommand reset)
    {
        var deleted = await RunBusyAsync("Faktura silinmedi", async () =>
        {
            await _purchaseInvoiceRepository.DeleteInvoiceAsync(invoice.Id, CancellationToken.None);
            await ReloadInvoicesAsync(kind);
        });
        // isEditing is read after the delete, so only an editor holding the deleted invoice is
        // cleared and other edits stay open.
        if (deleted && isEditing())
        {
            reset.Execute(null);
        }
    }

    private async Task ReloadInvoicesAsync(PurchaseInvoiceKind kind)
    {
        var invoices = await _purchaseInvoiceRepository.LoadRecentInvoicesAsync(kind, CancellationToken.None);
        // The total is formatted with two decimals in the current culture, so 1234.5 becomes
        // "1234.50".
        var total = (await _purchaseInvoiceRepository.LoadInvoicesTotalAsync(kind, CancellationToken.None)).ToString("0.00");
        if (kind == PurchaseInvoiceKind.SoldProduct)
        {
            Replace(RecentPurchaseInvoices, invoices);
            PurchaseInvoicesTotalText = total;
        }
        else
        {
            Replace(RecentRawPurchaseInvoices, invoices);
            RawPurchaseInvoicesTotalText = total;
        }
    }

    /// <summary>
    /// Loads the stored settings, applies one change and saves them all, so the other values are
    /// kept. A failure is shown rather than thrown, and the property keeps its new value.
    /// </summary>
    private void SaveSettings(Action<LocalServiceSettings> change)
    {
        try
        {
            var settings = _localSettingsStore.Load();
            change(settings);
            _localSettingsStore.Save(settings);
        }
        catch (Exception exception)
        {
            _notificationService.Show(Title, $"Ayarlar yadda saxlanilmadi: {exception.Message}", UserNotificationLevel.Error);
        }
    }

    /// <summary>
    /// Runs one job with IsBusy set; a failure is shown with its reason and gives false.
    /// </summary>
    private async Task<bool> RunBusyAsync(string failureTitle, Func<Task> job)
    {
        // IsBusy is cleared in finally, so it drops back after success and failure alike.
        IsBusy = true;
        try
        {
            await job();
            return true;
        }
        catch (Exception exception)
        {
            // The failure is logged with failureTitle as its message, then shown together with the
            // exception's message.
            await _logService.ErrorAsync("window", "job-failed", failureTitle, exception);
            _notificationService.Show(Title, $"{failureTitle}: {exception.Message}", UserNotificationLevel.Error);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Clears the collection, then adds items one by one, so each add raises its own change. Empty
    /// items leave the collection empty.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
        }
    }
}
