using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using GarvaRio.WPF.Views;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// Guarantees a single chat window per Windows session. A named mutex detects a running
    /// copy; a later launch signals a named event so the running copy brings its window
    /// forward, and then exits.
    /// </summary>
    public static class SingleInstance
    {
        // "Local" names are scoped to the current Windows session.
        private const string MutexName = @"Local\GarvaRio.SingleInstance";
        private const string ShowEventName = @"Local\GarvaRio.Show";
        private static Mutex? _mutex;
        private static EventWaitHandle? _showEvent;

        /// <summary>
        /// Claims the single slot. First instance: wires the show-event listener.
        /// Later launches signal the running copy to show and return false.
        /// </summary>
        public static bool TryClaim(Action bringToFront)
        {
            // Requests initial ownership; isFirst is false when another process already created
            // the mutex.
            _mutex = new Mutex(true, MutexName, out var isFirst);
            if (!isFirst)
            {
                // Not the owner, so the handle is only disposed, never released.
                _mutex.Dispose();
                _mutex = null;
                SignalRunningCopy();
                return false;
            }

            // First instance: a later launch signals this event to ask for the window to be brought forward.
            var showEvent = _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            // A dedicated background thread blocks on the event so it never holds up the UI thread
            // or process exit.
            new Thread(() =>
            {
                // AutoReset: each Set wakes the loop once. bringToFront runs on this thread, so it
                // has to marshal to the UI itself.
                try { while (showEvent.WaitOne()) bringToFront(); }
                catch (ObjectDisposedException) { }
            })
            { IsBackground = true, Name = "SingleInstance.Show" }.Start();

            return true;
        }

        /// <summary>Call on exit: a fast run-after-update restart may grab the mutex first.</summary>
        public static void Release()
        {
            // Exchange makes a second Release call a no-op.
            var mutex = Interlocked.Exchange(ref _mutex, null);
            if (mutex is null) return;

            // ReleaseMutex throws ApplicationException when this thread does not own it; disposal
            // still follows.
            try { mutex.ReleaseMutex(); } catch (ApplicationException) { /* not owned: run-after-update handoff */ }
            mutex.Dispose();
        }

        // Signalling needs AllowSetForegroundWindow first: EventWaitHandle.Set is NOT an input
        // event, so by itself it never grants the waiting process foreground activation
        // (SetForegroundWindow fails, the running window only flashes in the taskbar).
        private const int ASFW_ANY = -1;

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);

        private static void SignalRunningCopy()
        {
            // ASFW_ANY lets whichever process receives the signal take the foreground.
            AllowSetForegroundWindow(ASFW_ANY);
            try
            {
                // No event means the first copy has not wired its listener yet or is gone; the
                // signal is simply dropped.
                if (EventWaitHandle.TryOpenExisting(ShowEventName, out var showEvent))
                    using (showEvent) showEvent.Set();
            }
            catch { /* best effort — activation is cosmetic, never worth a second-instance crash */ }
        }

        /// <summary>Shows and focuses the running instance's window.</summary>
        public static void ActivateWindow(Application app)
        {
            // While locked, the lock screen is the window to surface, never the unlocked UI.
            Window? window = app.Windows.OfType<LockScreenWindow>().FirstOrDefault(w => w.IsVisible);
            // A lock that is showing but not yet visible as a window is focused through App
            // instead.
            if (window is null && App.IsLockShowing)
            {
                App.FocusLockScreen();
                return;
            }

            // A loaded main window is restored (through the tray when available) even when
            // it is minimized or hidden.
            if (window is null)
                if (app.MainWindow is MainWindow mainWindow && mainWindow.IsLoaded)
                {
                    // The tray path also resets visibility state and refreshes the conversation.
                    var tray = AppServices.Services?.GetService<TrayIconService>();
                    if (tray is not null) tray.Restore();
                    else mainWindow.Show();
                    window = mainWindow;
                }

            // Fallback: the most recently opened visible window.
            window ??= app.Windows.OfType<Window>().LastOrDefault(w => w.IsVisible);
            if (window is null) return;

            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;

            // Activation alone can't raise this process's window past a freshly launched
            // foreground app, so it is briefly pinned topmost.
            window.Activate();
            // Topmost goes on and straight back to its previous value, only forcing a z-order
            // raise.
            var topmost = window.Topmost;
            window.Topmost = true;
            window.Topmost = topmost;
            window.Focus();
        }
    }
}
