/*
 * Hosts the main desktop window, builds the whole service graph by hand, and keeps the app alive
 * in the system tray instead of closing. The constructor creates every repository and service
 * around one shared settings service and hands them to the view model. Closing and minimizing hide
 * the window to the tray; real shutdown happens only from the tray Exit item or an update request,
 * both of which set `_allowClose` before calling `Close`. The two agent sections sit behind a PIN
 * overlay whose unlock state lives in this window. The rest of the handlers open the invoice,
 * product and settings dialogs and forward results to the view model.
 */
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyviLia.App.Models;
using CyviLia.App.ViewModels;
using CyviLia.App.Services;
using System.Drawing;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace CyviLia.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Names the two agent sections that share the PIN overlay, so one unlock flow can send the
    /// user to either section once the PIN is accepted.
    /// </summary>
    private enum AgentAccessTarget
    {
        Mobile,
        Waiter
    }

    private readonly MainViewModel _viewModel;
    private readonly ILocalApiServerService _localApiServerService;
    private readonly PosPrintService _posPrintService;
    private readonly AgentUpdateService _agentUpdateService;
    /// <summary>
    /// Owned by the window rather than injected, because only the on-screen keyboard button uses
    /// it.
    /// </summary>
    private readonly TouchKeyboardService _touchKeyboardService = new();
    /// <summary>
    /// Null until `CreateTrayIcon` runs in the constructor, and disposed in `OnClosed`;
    /// `UpdateTrayState` checks for null before touching it.
    /// </summary>
    private NotifyIcon? _notifyIcon;
    private System.Windows.Forms.ToolStripMenuItem? _startAgentMenuItem;
    private System.Windows.Forms.ToolStripMenuItem? _stopAgentMenuItem;
    /// <summary>
    /// While false, `OnClosing` cancels every close and hides to the tray instead. Only
    /// `ExitFromTrayAsync` and `ShutdownForUpdateOnUiThreadAsync` set it, and `OnClosed` reads it
    /// to decide whether to shut down the whole application.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Set the first time a close is turned into hide-to-tray and never cleared, so the balloon tip
    /// shows at most once per run.
    /// </summary>
    private bool _trayMessageShown;
    /// <summary>
    /// True after a correct PIN. It lets later section switches skip the overlay until
    /// `ResetAgentAccess` or `RequireAgentAccessPin` clears it.
    /// </summary>
    private bool _agentAccessUnlocked;
    /// <summary>
    /// Guards `TryUnlockAgentAccessAsync` so that Enter and the submit button cannot run a check
    /// while one is already in progress.
    /// </summary>
    private bool _agentAccessUnlocking;
    /// <summary>
    /// Re-entrancy guard for the version check button, kept alongside disabling the button.
    /// </summary>
    private bool _checkingVersion;
    /// <summary>
    /// Which agent section to open once the PIN is accepted. It is set by `OpenAgentSection` and
    /// cleared by `ShowPendingAgentSection` or `ResetAgentAccess`.
    /// </summary>
    private AgentAccessTarget? _pendingAgentAccessTarget;

    public MainWindow()
    {
        InitializeComponent();
        Title = AppVersionInfo.DisplayName;
        VersionTextBlock.Text = $"v{AppVersionInfo.Version}";
        // Every repository and service below receives this same settings instance, so they all
        // read the same configuration file.
        var sambaSettingsService = new SambaSettingsService(SambaSettingsService.DefaultSettingsPath);
        var sambaMenuRepository = new SambaMenuRepository(sambaSettingsService);
        var purchaseInvoiceRepository = new PurchaseInvoiceRepository(sambaSettingsService);
        var sambaAdministrationRepository = new SambaAdministrationRepository(sambaSettingsService);
        var databaseMigrationService = new DatabaseMigrationService(sambaSettingsService);
        var openTablesRepository = new OpenTablesRepository(sambaSettingsService);
        var ticketHistoryRepository = new TicketHistoryRepository(sambaSettingsService);
        var mobileReportService = new MobileReportService(sambaSettingsService);
        var profitReportService = new ProfitReportService(sambaSettingsService);
        var mobileRealtimeHub = new MobileRealtimeHub();
        var pushTokenStore = new LocalPushDeviceStore();
        var deviceRegistryService = new MobileDeviceRegistryService();
        // Built with a null argument here; the update, print, order and API services all share
        // this one log instance.
        var agentLogService = new AgentLogService(null);
        _agentUpdateService = new AgentUpdateService(agentLogService);
        var licenseService = new AgentLicenseService(@"C:\ProgramData\comdata");
        var localSettingsStore = new LocalServiceSettingsStore();
        var firebasePushSender = new FirebasePushNotificationSender();
        var activityPushNotificationService = new TableActivityPushNotificationService(
            openTablesRepository,
            mobileReportService,
            pushTokenStore,
            firebasePushSender,
            localSettingsStore);
        // The callback below turns realtime events into push notifications. Event types other than
        // the two checked here are ignored.
        var realtimeNotifier = new SambaRealtimeNotifier(
            mobileRealtimeHub,
            async (realtimeEvent, cancellationToken) =>
            {
                if (string.Equals(realtimeEvent.Type, "ticketChanged", StringComparison.OrdinalIgnoreCase))
                {
                    await activityPushNotificationService.CheckNowAsync(cancellationToken);
                    return;
                }

                if (string.Equals(realtimeEvent.Type, "workPeriodChanged", StringComparison.OrdinalIgnoreCase))
                {
                    var status = await sambaAdministrationRepository.LoadWorkPeriodStatusAsync(cancellationToken);
                    // `&&` binds tighter than `||`: a reason of "started" gives true, "ended"
                    // gives false, and any other reason, including null, falls back to whether the
                    // loaded work period is open. For example, Reason "ENDED" with IsOpen true
                    // gives false, because the comparison ignores case.
                    var started = string.Equals(
                                      realtimeEvent.Reason,
                                      "started",
                                      StringComparison.OrdinalIgnoreCase) ||
                                  !string.Equals(
                                      realtimeEvent.Reason,
                                      "ended",
                                      StringComparison.OrdinalIgnoreCase) &&
                                  status.IsOpen;
                    await activityPushNotificationService.NotifyWorkPeriodChangedAsync(
                        status,
                        started,
                        cancellationToken);
                }
            });
        var posPrintService = new PosPrintService(sambaSettingsService, realtimeNotifier, agentLogService, localSettingsStore);
        _posPrintService = posPrintService;
        var tableActionService = new TableActionService(sambaSettingsService, openTablesRepository, ticketHistoryRepository, posPrintService, agentLogService);
        var waiterOrderService = new WaiterOrderService(sambaSettingsService, posPrintService, agentLogService);
        // The local API server gets the same realtime notifier and hub as the print service, so
        // events raised by printing reach mobile clients through this server.
        _localApiServerService = new LocalApiServerService(
            sambaMenuRepository,
            openTablesRepository,
            ticketHistoryRepository,
            tableActionService,
            mobileReportService,
            profitReportService,
            purchaseInvoiceRepository,
            sambaAdministrationRepository,
            waiterOrderService,
            posPrintService,
            realtimeNotifier,
            mobileRealtimeHub,
            pushTokenStore,
            activityPushNotificationService,
            deviceRegistryService,
            agentLogService);
        var mobileAgentPinStore = new MobileAgentPinStore();
        var cloudflareTunnelService = new CloudflareTunnelService();
        var externalMobileEndpointTester = new ExternalMobileEndpointTester(agentLogService);
        var userNotificationService = new WpfUserNotificationService();
        _viewModel = new MainViewModel(
            sambaMenuRepository,
            purchaseInvoiceRepository,
            sambaAdministrationRepository,
            databaseMigrationService,
            _localApiServerService,
            licenseService,
            localSettingsStore,
            mobileAgentPinStore,
            agentLogService,
            cloudflareTunnelService,
            externalMobileEndpointTester,
            userNotificationService,
            profitReportService,
            realtimeNotifier);
        // `DataContext` is set before the event subscriptions, so the bindings are in place by the
        // time the first property change or server state change arrives.
        DataContext = _viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _localApiServerService.StateChanged += OnLocalApiServerStateChanged;
        // The tray icon is created in the constructor, before `Loaded`, so `StartHiddenInTray`
        // already has an icon to hide into.
        CreateTrayIcon();
        Loaded += OnLoaded;
        Closing += OnClosing;
        Closed += OnClosed;
        StateChanged += OnStateChanged;
    }

    /// <summary>
    /// Runs the first time the window is shown, which also happens when it starts hidden in the
    /// tray. The order matters: settings are loaded before the agent starts, and the update service
    /// starts only afterwards with a callback that can close this window. Being `async void`, any
    /// exception here goes to the dispatcher rather than to a caller.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.InitializeAsync();
        await _viewModel.StartMobileAgentFromTrayAsync();
        // The update worker calls `ShutdownForUpdateAsync` when it is ready to launch an update,
        // which marshals back to this thread.
        _agentUpdateService.Start(ShutdownForUpdateAsync);
        UpdateTrayState();
    }

    /// <summary>
    /// Builds the tray context menu. The start and stop items are kept in fields so
    /// `UpdateTrayState` can enable exactly one of them to match the server state.
    /// </summary>
    private void CreateTrayIcon()
    {
        _startAgentMenuItem = new System.Windows.Forms.ToolStripMenuItem(
            "Mobil agenti başlat",
            null,
            async (_, _) => await StartAgentFromTrayAsync());
        _stopAgentMenuItem = new System.Windows.Forms.ToolStripMenuItem(
            "Mobil agenti dayandır",
            null,
            async (_, _) => await StopAgentFromTrayAsync());
        var openItem = new System.Windows.Forms.ToolStripMenuItem("Aç", null, (_, _) => ShowFromTray());
        var exitItem = new System.Windows.Forms.ToolStripMenuItem("Çıxış", null, async (_, _) => await ExitFromTrayAsync());
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(openItem);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add(_startAgentMenuItem);
        menu.Items.Add(_stopAgentMenuItem);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add(exitItem);

        // `Visible = true` puts the icon in the tray straight away;
        // `ShutdownForUpdateOnUiThreadAsync` hides it again and `OnClosed` disposes it.
        _notifyIcon = new NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = AppVersionInfo.DisplayName,
            ContextMenuStrip = menu,
            Visible = true
        };
        _notifyIcon.DoubleClick += (_, _) => ShowFromTray();
        UpdateTrayState();
    }

    /// <summary>
    /// Loads the icon from the application's resources. When `GetResourceStream` returns null, it
    /// falls back to the stock system application icon so the tray entry still shows.
    /// </summary>
    private static System.Drawing.Icon LoadTrayIcon()
    {
        var iconResource = System.Windows.Application.GetResourceStream(new Uri("Assets/AppIcon.ico", UriKind.Relative));
        return iconResource is null
            ? SystemIcons.Application
            : new System.Drawing.Icon(iconResource.Stream);
    }

    /// <summary>
    /// `Dispatcher.Invoke` runs the tray update on the window thread whichever thread raises the
    /// event, and blocks that thread until the update finishes.
    /// </summary>
    private void OnLocalApiServerStateChanged(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(UpdateTrayState);
    }

    /// <summary>
    /// Relocks the agent sections as soon as the user navigates to a view that is neither of them.
    /// Switching directly between the two agent views keeps the unlock.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (string.Equals(e.PropertyName, nameof(MainViewModel.IsMobileAgentView), StringComparison.Ordinal) ||
            string.Equals(e.PropertyName, nameof(MainViewModel.IsWaiterAgentView), StringComparison.Ordinal))
        {
            if (!_viewModel.IsMobileAgentView && !_viewModel.IsWaiterAgentView)
            {
                ResetAgentAccess();
            }
        }
    }

    /// <summary>
    /// The two menu items are enabled in opposite states, so exactly one of start and stop is
    /// clickable for the current `IsRunning` value.
    /// </summary>
    private void UpdateTrayState()
    {
        if (_notifyIcon is null)
        {
            return;
        }

        var running = _localApiServerService.IsRunning;
        _notifyIcon.Text = running
            ? $"SelviRo agent v{AppVersionInfo.Version} işləyir"
            : $"SelviRo agent v{AppVersionInfo.Version} dayanıb";

        if (_startAgentMenuItem is not null)
        {
            _startAgentMenuItem.Enabled = !running;
        }

        if (_stopAgentMenuItem is not null)
        {
            _stopAgentMenuItem.Enabled = running;
        }
    }

    public void StartHiddenInTray()
    {
        // Keep WPF from flashing on the desktop before the completed window is minimized to tray.
        ShowActivated = false;
        // Showing the window, even fully transparent, is what raises `Loaded` and so runs
        // `OnLoaded`'s initialization and agent start.
        ShowInTaskbar = false;
        WindowState = WindowState.Minimized;
        Opacity = 0;
        Show();
        HideToTray();
        // Opacity and activation are restored after hiding, so a later `ShowFromTray` brings up a
        // normally visible window.
        Opacity = 1;
        ShowActivated = true;
    }

    /// <summary>
    /// Both tray actions refresh the menu after the view model call completes, rather than waiting
    /// for the server's `StateChanged` event.
    /// </summary>
    private async Task StartAgentFromTrayAsync()
    {
        await _viewModel.StartMobileAgentFromTrayAsync();
        UpdateTrayState();
    }

    private async Task StopAgentFromTrayAsync()
    {
        await _viewModel.StopMobileAgentFromTrayAsync();
        UpdateTrayState();
    }

    public void ShowFromTray()
    {
        // Restore, bring to front and give keyboard focus so the first click reaches the first control.
        Opacity = 1;
        ShowInTaskbar = true;
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        // Setting `Topmost` to true and straight back to false raises the window above others
        // without leaving it pinned on top.
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>
    /// Public entry point for forcing the PIN again. It drops the unlock but keeps any pending
    /// target, so a correct PIN still opens the section that was requested.
    /// </summary>
    public void RequireAgentAccessPin()
    {
        _agentAccessUnlocked = false;
        ShowAgentAccessLock();
    }

    /// <summary>
    /// `_allowClose` must be set before `Close`, otherwise `OnClosing` would cancel the close and
    /// hide the window again. `OnClosed` then calls the view model shutdown a second time and exits
    /// the application.
    /// </summary>
    private async Task ExitFromTrayAsync()
    {
        _allowClose = true;
        await _viewModel.ShutdownMobileAgentAsync();
        Close();
    }

    /// <summary>
    /// Minimizing counts as leaving the window, so it relocks the agent sections and replaces the
    /// taskbar entry with the tray icon.
    /// </summary>
    private void OnStateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            ResetAgentAccess();
            HideToTray();
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_allowClose)
        {
            return;
        }

        // Cancelling the close keeps the process and its local API server running. The window is
        // only hidden, and the agent access state is reset just as it is on minimize.
        e.Cancel = true;
        ResetAgentAccess();
        HideToTray();
        if (!_trayMessageShown && _notifyIcon is not null)
        {
            _trayMessageShown = true;
            // The 2500 is the balloon timeout in milliseconds, passed straight to
            // `NotifyIcon.ShowBalloonTip`.
            _notifyIcon.ShowBalloonTip(
                2500,
                "SelviRo mobil agent",
                "Servis işlədiyi üçün proqram tray-da davam edir.",
                ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// Runs only for a close that was not cancelled. Update checks stop first, then the agent shuts
    /// down, then the tray icon is removed. Because this is `async void`, the icon disposal and
    /// application shutdown run only after the awaited agent shutdown completes.
    /// </summary>
    private async void OnClosed(object? sender, EventArgs e)
    {
        _agentUpdateService.Dispose();
        await _viewModel.ShutdownMobileAgentAsync();
        _notifyIcon?.Dispose();
        if (_allowClose)
        {
            System.Windows.Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Invoked from a background update worker. WPF teardown and tray cleanup must run on the window thread.
    /// </summary>
    private Task ShutdownForUpdateAsync(AgentUpdateLaunchRequest request)
    {
        // `InvokeAsync` yields a `Task<Task>` here; `Unwrap` returns a task that finishes only
        // when the UI-thread shutdown itself finishes, not just when it has been dispatched.
        if (!Dispatcher.CheckAccess())
        {
            return Dispatcher.InvokeAsync(() => ShutdownForUpdateAsync(request)).Task.Unwrap();
        }

        return ShutdownForUpdateOnUiThreadAsync();
    }

    /// <summary>
    /// Hides the tray icon first so nothing is left in the tray while the agent stops. It then sets
    /// `_allowClose` so the following `Close` reaches `OnClosed`, which calls application shutdown.
    /// </summary>
    private async Task ShutdownForUpdateOnUiThreadAsync()
    {
        _allowClose = true;
        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;
        }

        await _viewModel.ShutdownMobileAgentAsync();
        Close();
    }

    /// <summary>
    /// The flag and the disabled button both stop overlapping checks. The button's original content
    /// is saved and put back in `finally`, so it is restored whether the check returns or throws.
    /// </summary>
    private async void OnCheckVersionClick(object sender, RoutedEventArgs e)
    {
        if (_checkingVersion)
        {
            return;
        }

        _checkingVersion = true;
        CheckVersionButton.IsEnabled = false;
        var previousText = CheckVersionButton.Content;
        CheckVersionButton.Content = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children =
            {
                new TextBlock
                {
                    // Glyph code from the named icon font, shown beside the progress text while
                    // the check runs.
                    Text = "\uE895",
                    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize = 13
                },
                new TextBlock
                {
                    Text = "Yoxlanilir",
                    Margin = new Thickness(7, 0, 0, 0)
                }
            }
        };

        try
        {
            // The check gets the same shutdown callback as the background worker, so a manual
            // check that finds an update can close the app the same way.
            var result = await _agentUpdateService.CheckNowAsync(ShutdownForUpdateAsync);
            ShowUpdateCheckResult(result);
        }
        finally
        {
            _checkingVersion = false;
            // Null-checked before it is restored, because this code runs after an await.
            if (CheckVersionButton is not null)
            {
                CheckVersionButton.Content = previousText;
                CheckVersionButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Maps each check status to a message box. Statuses not listed in the switch fall through
    /// without showing anything, and for the failure cases a missing `Message` is replaced by a
    /// fixed text.
    /// </summary>
    private void ShowUpdateCheckResult(AgentUpdateCheckResult result)
    {
        switch (result.Status)
        {
            case AgentUpdateCheckStatus.UpToDate:
                System.Windows.MessageBox.Show(
                    this,
                    $"En son versiya istifade edilir.\n\nVersiya: {result.CurrentVersion}",
                    "Versiya yoxla",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                break;
            case AgentUpdateCheckStatus.InProgress:
                System.Windows.MessageBox.Show(
                    this,
                    "Versiya yoxlamasi artiq davam edir.",
                    "Versiya yoxla",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                break;
            case AgentUpdateCheckStatus.LatestVersionMissing:
            case AgentUpdateCheckStatus.UpdaterMissing:
            case AgentUpdateCheckStatus.Error:
                System.Windows.MessageBox.Show(
                    this,
                    result.Message ?? "Versiya yoxlamasi alinmadi.",
                    "Versiya yoxla",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                break;
        }
    }

    private void HideToTray()
    {
        ShowInTaskbar = false;
        Hide();
    }

    private void OnMobileAgentNavClick(object sender, RoutedEventArgs e)
    {
        OpenAgentSection(AgentAccessTarget.Mobile);
    }

    private void OnWaiterAgentNavClick(object sender, RoutedEventArgs e)
    {
        OpenAgentSection(AgentAccessTarget.Waiter);
    }

    /// <summary>
    /// Entry point for both agent navigation buttons. Clicks are ignored while the view model is
    /// busy or when the requested section is already showing. Otherwise the target is remembered
    /// and the section is shown either at once, if already unlocked, or after the PIN overlay
    /// succeeds.
    /// </summary>
    private void OpenAgentSection(AgentAccessTarget target)
    {
        if (_viewModel.IsBusy)
        {
            return;
        }

        if ((target == AgentAccessTarget.Mobile && _viewModel.IsMobileAgentView) ||
            (target == AgentAccessTarget.Waiter && _viewModel.IsWaiterAgentView))
        {
            return;
        }

        _pendingAgentAccessTarget = target;
        if (_agentAccessUnlocked)
        {
            ShowPendingAgentSection();
            return;
        }

        ShowAgentAccessLock();
    }

    private void OnChangeMobileAgentPinClick(object sender, RoutedEventArgs e)
    {
        // The dialog is pre-filled with the view model's current PIN text. Only a dialog result of
        // true leads to a save.
        var dialog = new MobileAgentPinDialog(_viewModel.MobileAgentAccessPinText)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Errors from saving the PIN are shown as a warning and do not leave this handler, so the
        // window stays usable.
        try
        {
            _viewModel.SaveMobileAgentAccessPin(dialog.PinCode);
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(
                this,
                exception.Message,
                "Mobil agent şifrəsi",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    private void OnEditMobileAgentPortClick(object sender, RoutedEventArgs e)
    {
        // The port box is enabled here, and selecting all its text lets the new value replace the
        // old one as it is typed.
        MobileAgentPortTextBox.IsEnabled = true;
        MobileAgentPortTextBox.Focus();
        MobileAgentPortTextBox.SelectAll();
    }

    private void OnEditWaiterAgentPortClick(object sender, RoutedEventArgs e)
    {
        WaiterAgentPortTextBox.IsEnabled = true;
        WaiterAgentPortTextBox.Focus();
        WaiterAgentPortTextBox.SelectAll();
    }

    private void OnSelectSambaPosDirectoryClick(object sender, RoutedEventArgs e)
    {
        // The picker starts at the configured directory, or at a fixed default when the setting is
        // blank. Only an OK result writes the choice back to the view model.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "SambaSELVIRO qovlugunu secin",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false,
            SelectedPath = string.IsNullOrWhiteSpace(_viewModel.SambaPosDirectory)
                ? @"C:\Program Files (x86)\ComfortPOS\SelviRo5"
                : _viewModel.SambaPosDirectory
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            _viewModel.SambaPosDirectory = dialog.SelectedPath;
        }
    }

    private async void OnEditNameMenuClick(object sender, RoutedEventArgs e)
    {
        // The product comes from the clicked row's `DataContext`; clicks from any other source are
        // ignored.
        if (sender is not Button { DataContext: ProductPriceEditItem item })
        {
            return;
        }

        var dialog = new ProductEditDialog(item.ProductName, item.ScreenMenuCategoryId, _viewModel.Categories)
        {
            Owner = this
        };

        // The name and category are updated only when the dialog is confirmed and a category is
        // actually selected.
        if (dialog.ShowDialog() == true && dialog.SelectedCategory is not null)
        {
            await _viewModel.UpdateProductIdentityAsync(item, dialog.ProductName, dialog.SelectedCategory);
        }
    }

    private async void OnViewPurchaseInvoiceClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: PurchaseInvoiceSummary invoice })
        {
            await _viewModel.LoadPurchaseInvoiceForEditAsync(invoice);
        }
    }

    private void OnShowPurchaseInvoicesClick(object sender, RoutedEventArgs e)
    {
        // The total text is passed as a function rather than a value, so the dialog can read the
        // current figure after edits or deletions. The edit callback loads the invoice into the
        // view model before the editor opens, because the editor binds to that view model.
        var dialog = new PurchaseInvoiceListDialog(
            "Satilan mehsul fakturalari",
            "Yadda saxlanan satilan mehsul alis fakturalari",
            "Butun fakturalarin alis toplami",
            _viewModel.RecentPurchaseInvoices,
            () => _viewModel.PurchaseInvoicesTotalText,
            async invoice => await ShowPurchaseInvoiceViewAsync(invoice, PurchaseInvoiceKind.SoldProduct),
            async invoice =>
            {
                await _viewModel.LoadPurchaseInvoiceForEditAsync(invoice);
                ShowSoldPurchaseInvoiceEditorDialog();
            },
            DeletePurchaseInvoiceWithConfirmationAsync)
        {
            Owner = this
        };

        dialog.ShowDialog();
    }

    private void OnNewPurchaseInvoiceClick(object sender, RoutedEventArgs e)
    {
        // The editor opens even when the command cannot run, in which case it shows whatever
        // invoice state the view model already holds.
        if (_viewModel.NewPurchaseInvoiceCommand.CanExecute(null))
        {
            _viewModel.NewPurchaseInvoiceCommand.Execute(null);
        }

        ShowSoldPurchaseInvoiceEditorDialog();
    }

    private async void OnPreviewSelectedPurchaseInvoiceClick(object sender, RoutedEventArgs e)
    {
        var invoice = GetSelectedPurchaseInvoice(PurchaseInvoicesListBox);
        if (invoice is null)
        {
            ShowSelectInvoiceMessage();
            return;
        }

        await ShowPurchaseInvoiceViewAsync(invoice, PurchaseInvoiceKind.SoldProduct);
    }

    private async void OnEditSelectedPurchaseInvoiceClick(object sender, RoutedEventArgs e)
    {
        var invoice = GetSelectedPurchaseInvoice(PurchaseInvoicesListBox);
        if (invoice is null)
        {
            ShowSelectInvoiceMessage();
            return;
        }

        await _viewModel.LoadPurchaseInvoiceForEditAsync(invoice);
        ShowSoldPurchaseInvoiceEditorDialog();
    }

    private async void OnDeleteSelectedPurchaseInvoiceClick(object sender, RoutedEventArgs e)
    {
        var invoice = GetSelectedPurchaseInvoice(PurchaseInvoicesListBox);
        if (invoice is null)
        {
            ShowSelectInvoiceMessage();
            return;
        }

        await DeletePurchaseInvoiceWithConfirmationAsync(invoice);
    }

    private async void OnDeletePurchaseInvoiceClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: PurchaseInvoiceSummary invoice })
        {
            await DeletePurchaseInvoiceWithConfirmationAsync(invoice);
        }
    }

    /// <summary>
    /// The view model's delete runs only when the user answers Yes; closing the box or answering No
    /// changes nothing.
    /// </summary>
    private async Task DeletePurchaseInvoiceWithConfirmationAsync(PurchaseInvoiceSummary invoice)
    {
        var result = System.Windows.MessageBox.Show(
            this,
            $"Faktura #{invoice.Id} silinsin?",
            "Fakturani sil",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (result == System.Windows.MessageBoxResult.Yes)
        {
            await _viewModel.DeletePurchaseInvoiceAsync(invoice);
        }
    }

    private async void OnViewRawPurchaseInvoiceClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: PurchaseInvoiceSummary invoice })
        {
            await _viewModel.LoadRawPurchaseInvoiceForEditAsync(invoice);
        }
    }

    private void OnShowRawPurchaseInvoicesClick(object sender, RoutedEventArgs e)
    {
        // Same layout as the sold-product list, but it is bound to the raw-material collection and
        // total, and uses the raw-material load and delete paths.
        var dialog = new PurchaseInvoiceListDialog(
            "Xammal fakturalari",
            "Yadda saxlanan xammal alis fakturalari",
            "Xammal fakturalarinin alis toplami",
            _viewModel.RecentRawPurchaseInvoices,
            () => _viewModel.RawPurchaseInvoicesTotalText,
            async invoice => await ShowPurchaseInvoiceViewAsync(invoice, PurchaseInvoiceKind.RawMaterial),
            async invoice =>
            {
                await _viewModel.LoadRawPurchaseInvoiceForEditAsync(invoice);
                ShowRawPurchaseInvoiceEditorDialog();
            },
            DeleteRawPurchaseInvoiceWithConfirmationAsync)
        {
            Owner = this
        };

        dialog.ShowDialog();
    }

    private void OnNewRawPurchaseInvoiceClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel.NewRawPurchaseInvoiceCommand.CanExecute(null))
        {
            _viewModel.NewRawPurchaseInvoiceCommand.Execute(null);
        }

        ShowRawPurchaseInvoiceEditorDialog();
    }

    private async void OnPreviewSelectedRawPurchaseInvoiceClick(object sender, RoutedEventArgs e)
    {
        var invoice = GetSelectedPurchaseInvoice(RawPurchaseInvoicesListBox);
        if (invoice is null)
        {
            ShowSelectInvoiceMessage();
            return;
        }

        await ShowPurchaseInvoiceViewAsync(invoice, PurchaseInvoiceKind.RawMaterial);
    }

    private async void OnEditSelectedRawPurchaseInvoiceClick(object sender, RoutedEventArgs e)
    {
        var invoice = GetSelectedPurchaseInvoice(RawPurchaseInvoicesListBox);
        if (invoice is null)
        {
            ShowSelectInvoiceMessage();
            return;
        }

        await _viewModel.LoadRawPurchaseInvoiceForEditAsync(invoice);
        ShowRawPurchaseInvoiceEditorDialog();
    }

    private async void OnDeleteSelectedRawPurchaseInvoiceClick(object sender, RoutedEventArgs e)
    {
        var invoice = GetSelectedPurchaseInvoice(RawPurchaseInvoicesListBox);
        if (invoice is null)
        {
            ShowSelectInvoiceMessage();
            return;
        }

        await DeleteRawPurchaseInvoiceWithConfirmationAsync(invoice);
    }

    private async void OnDeleteRawPurchaseInvoiceClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: PurchaseInvoiceSummary invoice })
        {
            await DeleteRawPurchaseInvoiceWithConfirmationAsync(invoice);
        }
    }

    private async Task DeleteRawPurchaseInvoiceWithConfirmationAsync(PurchaseInvoiceSummary invoice)
    {
        var result = System.Windows.MessageBox.Show(
            this,
            $"Xammal fakturası #{invoice.Id} silinsin?",
            "Fakturani sil",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (result == System.Windows.MessageBoxResult.Yes)
        {
            await _viewModel.DeleteRawPurchaseInvoiceAsync(invoice);
        }
    }

    /// <summary>
    /// The expected kind is passed along with the invoice, and the view model may return null for
    /// it, in which case no dialog opens.
    /// </summary>
    private async Task ShowPurchaseInvoiceViewAsync(PurchaseInvoiceSummary invoice, PurchaseInvoiceKind expectedKind)
    {
        var details = await _viewModel.LoadPurchaseInvoiceDetailsForViewAsync(invoice, expectedKind);
        if (details is null)
        {
            return;
        }

        var dialog = new PurchaseInvoiceViewDialog(details)
        {
            Owner = this
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Both editor dialogs receive the shared view model and run modally, so the caller continues
    /// only after the editor has closed.
    /// </summary>
    private void ShowSoldPurchaseInvoiceEditorDialog()
    {
        var dialog = new SoldPurchaseInvoiceEditorDialog(_viewModel)
        {
            Owner = this
        };
        dialog.ShowDialog();
    }

    private void ShowRawPurchaseInvoiceEditorDialog()
    {
        var dialog = new RawPurchaseInvoiceEditorDialog(_viewModel)
        {
            Owner = this
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Returns null both when nothing is selected and when the selected item is not a
    /// `PurchaseInvoiceSummary`, and callers treat either case as "select an invoice".
    /// </summary>
    private static PurchaseInvoiceSummary? GetSelectedPurchaseInvoice(ListBox listBox)
    {
        return listBox.SelectedItem as PurchaseInvoiceSummary;
    }

    private void ShowSelectInvoiceMessage()
    {
        System.Windows.MessageBox.Show(
            this,
            "Faktura seçin.",
            "Məlumat",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Makes Enter in an invoice grid commit the edit and move focus to the next field, instead of
    /// the grid's own Enter handling.
    /// </summary>
    private void OnPurchaseInvoiceGridPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter || sender is not System.Windows.Controls.DataGrid grid)
        {
            return;
        }

        // While a combo box drop-down is open, Enter is left to the combo box so it can pick the
        // highlighted item.
        if (e.OriginalSource is ComboBox { IsDropDownOpen: true })
        {
            return;
        }

        e.Handled = true;
        // The cell is committed before the row so that the row commit includes the value just
        // typed.
        grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
        grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.UIElement focusedElement)
        {
            focusedElement.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
        }
    }

    private void OnOpenTouchKeyboardClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any exception from opening the keyboard becomes a warning box with no owner window,
            // and the handler does not rethrow it.
            _touchKeyboardService.Open();
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(
                exception.Message,
                "Ekran klaviaturası",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    private void ResetAgentAccess()
    {
        // Clears all three parts of the lock state together: the unlock flag, the pending target,
        // and the overlay with its typed digits.
        _agentAccessUnlocked = false;
        _pendingAgentAccessTarget = null;
        HideAgentAccessLock();
        // An agent section left showing goes back to the section the window opens with, so the
        // next visit to it asks for the PIN.
        if (_viewModel.IsMobileAgentView || _viewModel.IsWaiterAgentView)
        {
            _viewModel.CurrentSection = MainViewSection.NewProduct;
        }
    }

    private void ShowAgentAccessLock()
    {
        // When the overlay is already up, only focus is restored, so digits typed so far are kept.
        // A fresh overlay starts with an empty box and no message.
        if (AgentAccessLockOverlay.Visibility == Visibility.Visible)
        {
            FocusAgentAccessPinBox();
            return;
        }

        AgentAccessPinBox.Clear();
        AgentAccessPinMessage.Text = string.Empty;
        AgentAccessLockOverlay.Visibility = Visibility.Visible;
        FocusAgentAccessPinBox();
    }

    private void HideAgentAccessLock()
    {
        AgentAccessPinBox.Clear();
        AgentAccessPinMessage.Text = string.Empty;
        AgentAccessLockOverlay.Visibility = Visibility.Collapsed;
    }

    private void FocusAgentAccessPinBox()
    {
        // Focus is deferred through `BeginInvoke` so it runs after the overlay has become visible.
        // Focusing the overlay before the box moves keyboard focus into the overlay first.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            AgentAccessLockOverlay.Focus();
            AgentAccessPinBox.Focus();
        }));
    }

    private void OnAgentPinDigitClick(object sender, RoutedEventArgs e)
    {
        // Each keypad button carries its digit in `Tag`. A digit is appended only while the
        // current length is below the box's `MaxLength`.
        if (sender is Button { Tag: string digit } &&
            AgentAccessPinBox.Password.Length < AgentAccessPinBox.MaxLength)
        {
            AgentAccessPinBox.Password += digit;
            AgentAccessPinMessage.Text = string.Empty;
            AgentAccessPinBox.Focus();
        }
    }

    private void OnAgentPinBackspaceClick(object sender, RoutedEventArgs e)
    {
        if (AgentAccessPinBox.Password.Length > 0)
        {
            // `[..^1]` drops the last character: for example "123" becomes "12".
            AgentAccessPinBox.Password = AgentAccessPinBox.Password[..^1];
        }

        AgentAccessPinMessage.Text = string.Empty;
        AgentAccessPinBox.Focus();
    }

    private void OnAgentPinClearClick(object sender, RoutedEventArgs e)
    {
        AgentAccessPinBox.Clear();
        AgentAccessPinMessage.Text = string.Empty;
        AgentAccessPinBox.Focus();
    }

    private async void OnAgentPinSubmitClick(object sender, RoutedEventArgs e)
    {
        await TryUnlockAgentAccessAsync();
    }

    private void OnAgentPinCancelClick(object sender, RoutedEventArgs e)
    {
        ResetAgentAccess();
    }

    /// <summary>
    /// Enter submits and Escape cancels; both mark the key as handled so it does not go on to other
    /// handlers.
    /// </summary>
    private async void OnAgentAccessPinKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await TryUnlockAgentAccessAsync();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            ResetAgentAccess();
        }
    }

    /// <summary>
    /// Returns a `Task` but does all its work synchronously, since the PIN check is a plain call.
    /// Surrounding spaces are trimmed first, so " 1234 " is checked as "1234", and input that is
    /// blank after trimming shows a prompt without calling the view model. A wrong PIN clears the
    /// box for a fresh try.
    /// </summary>
    private Task TryUnlockAgentAccessAsync()
    {
        if (_agentAccessUnlocking)
        {
            return Task.CompletedTask;
        }

        var pinCode = AgentAccessPinBox.Password.Trim();
        if (pinCode.Length == 0)
        {
            AgentAccessPinMessage.Text = "PIN kodunu yazın.";
            FocusAgentAccessPinBox();
            return Task.CompletedTask;
        }

        _agentAccessUnlocking = true;
        AgentAccessPinMessage.Text = string.Empty;
        try
        {
            if (_viewModel.VerifyMobileAgentAccessPin(pinCode))
            {
                _agentAccessUnlocked = true;
                HideAgentAccessLock();
                // The overlay is hidden before the section is shown, so the section appears
                // without the lock layered on top of it.
                ShowPendingAgentSection();
                return Task.CompletedTask;
            }

            AgentAccessPinBox.Clear();
            AgentAccessPinMessage.Text = "PIN kodu yanlışdır.";
            FocusAgentAccessPinBox();
        }
        finally
        {
            // The `finally` resets the flag on every path, including the early return after a
            // correct PIN.
            _agentAccessUnlocking = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing when no section is waiting. Any target other than Waiter opens the mobile agent
    /// section, and the target is cleared afterwards so a later unlock cannot open it again.
    /// </summary>
    private void ShowPendingAgentSection()
    {
        if (!_pendingAgentAccessTarget.HasValue)
        {
            return;
        }

        if (_pendingAgentAccessTarget.Value == AgentAccessTarget.Waiter)
        {
            _viewModel.ShowWaiterAgentCommand.Execute(null);
        }
        else
        {
            _viewModel.ShowMobileAgentCommand.Execute(null);
        }

        _pendingAgentAccessTarget = null;
    }
}
