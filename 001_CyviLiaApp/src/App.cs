/*
 * Keeps one running copy per session by holding a named mutex, and lets later launches bring the
 * first copy's window forward through a named auto-reset event. OnStartup either becomes the
 * primary instance, starting a background listener and creating the main window (shown, or hidden
 * in the tray with "--tray"), or signals the existing instance and shuts down. The listener thread
 * waits on the event and hands each activation to the UI dispatcher. OnExit sets the exiting flag
 * and wakes the listener so its loop can end.
 */
using System;
using System.Linq;

namespace CyviLia.App
{
    public class App : System.Windows.Application
    {
        private const string SingleInstanceMutexName = @"Local\CyviLia.SingleInstance";
        private const string ActivationEventName = @"Local\CyviLia.Activate";
        private const string LegacyGlobalActivationEventName = @"Global\CyviLia.Activate";

        private System.Threading.Mutex? _singleInstanceMutex;
        /// <summary>
        /// True only when this process created the mutex; OnExit releases the mutex only in that
        /// case.
        /// </summary>
        private bool _ownsSingleInstanceMutex;
        private System.Threading.EventWaitHandle? _activationEvent;
        private System.Threading.Thread? _activationThread;
        /// <summary>
        /// Volatile because OnExit writes it on the UI thread while the listener thread reads it.
        /// </summary>
        private volatile bool _isExiting;

        public static bool StartMinimizedToTray { get; private set; }

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            StartMinimizedToTray = e.Args.Any(arg =>
                string.Equals(arg, "--tray", StringComparison.OrdinalIgnoreCase));
            // Closing or hiding windows to the tray does not end the process; only an explicit
            // Shutdown call does.
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

            _singleInstanceMutex = new System.Threading.Mutex(
                initiallyOwned: true,
                name: SingleInstanceMutexName,
                out _ownsSingleInstanceMutex);

            if (!_ownsSingleInstanceMutex)
            {
                // A second launch with "--tray" exits quietly instead of raising the already
                // running window.
                if (!StartMinimizedToTray)
                {
                    SignalExistingInstance();
                }
                Shutdown();
                return;
            }

            // The listener starts before MainWindow is assigned, so an early signal hits the null
            // check in ActivateMainWindow.
            StartActivationListener();
            base.OnStartup(e);

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            if (StartMinimizedToTray)
                mainWindow.StartHiddenInTray();
            else
                mainWindow.Show();
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            // The flag is set before the event fires, so the woken listener sees it and returns
            // instead of dispatching an activation.
            _isExiting = true;
            _activationEvent?.Set();
            _activationEvent?.Dispose();

            // ReleaseMutex throws when the calling thread does not own the mutex.
            if (_ownsSingleInstanceMutex)
                _singleInstanceMutex?.ReleaseMutex();

            _singleInstanceMutex?.Dispose();
            base.OnExit(e);
        }

        private void StartActivationListener()
        {
            // With AutoReset, each Set releases one wait and then resets, so one signal leads to
            // one activation.
            _activationEvent = new System.Threading.EventWaitHandle(
                initialState: false,
                mode: System.Threading.EventResetMode.AutoReset,
                name: ActivationEventName);

            // A background thread does not keep the process alive at shutdown.
            _activationThread = new System.Threading.Thread(WaitForActivation)
            {
                IsBackground = true,
                Name = "Selviro activation listener"
            };
            _activationThread.Start();
        }

        private void WaitForActivation()
        {
            while (!_isExiting)
            {
                _activationEvent?.WaitOne();
                if (_isExiting)
                    return;

                // Windows may only be touched on the UI thread, and BeginInvoke lets the listener
                // go straight back to waiting.
                Dispatcher.BeginInvoke(new Action(ActivateMainWindow));
            }
        }

        private void ActivateMainWindow()
        {
            if (MainWindow == null)
                return;

            if (MainWindow is MainWindow mainWindow)
            {
                mainWindow.ShowFromTray();
                return;
            }

            if (!MainWindow.IsVisible)
                MainWindow.Show();

            if (MainWindow.WindowState == System.Windows.WindowState.Minimized)
                MainWindow.WindowState = System.Windows.WindowState.Normal;

            MainWindow.Activate();
            // Setting Topmost and clearing it again lifts the window above others without leaving
            // it pinned on top.
            MainWindow.Topmost = true;
            MainWindow.Topmost = false;
            MainWindow.Focus();
        }

        private static void SignalExistingInstance()
        {
            SignalEvent(ActivationEventName);
            // Both names are tried, and SignalEvent ignores a name that does not exist, so either
            // one alone is enough.
            SignalEvent(LegacyGlobalActivationEventName);
        }

        private static void SignalEvent(string eventName)
        {
            try
            {
                using var activationEvent = System.Threading.EventWaitHandle.OpenExisting(eventName);
                activationEvent.Set();
            }
            catch
            {
                // Event не существует - значит первый экземпляр не запущен или не дошел до listener-а.
            }
        }
    }
}
