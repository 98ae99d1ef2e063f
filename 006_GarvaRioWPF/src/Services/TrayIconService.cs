using System.Diagnostics;
using System.Drawing;
using System.Windows;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.ViewModels;
using GarvaRio.WPF.Views;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.WPF.Services
{
    /// <summary>Notification-area presence so incoming calls and messages keep arriving while
    /// the window is closed. Closing the window hides it to the tray (when the pref is on).</summary>
    public sealed class TrayIconService : IDisposable
    {
        private readonly ChatViewModel _chatViewModel;
        private readonly IDesktopPreferences _prefs;
        private readonly System.Windows.Forms.NotifyIcon _icon;
        private Window? _window;
        private bool _exiting;
        private bool _balloonShown;

        public TrayIconService(ChatViewModel chatViewModel, IDesktopPreferences prefs)
        {
            _chatViewModel = chatViewModel;
            _prefs = prefs;

            // The window's own product icon keeps the tray and taskbar consistent.
            var iconPath = Process.GetCurrentProcess().MainModule?.FileName;
            // Falls back to the stock application icon when the module path is unavailable.
            var icon = string.IsNullOrEmpty(iconPath) ? null : Icon.ExtractAssociatedIcon(iconPath);

            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Open GarvaRio", null, (_, _) => Restore());
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add("Exit", null, (_, _) => ExitApp());

            _icon = new System.Windows.Forms.NotifyIcon
            {
                Icon = icon ?? SystemIcons.Application,
                Text = "GarvaRio",
                ContextMenuStrip = menu,
                Visible = true,
            };
            // Double-click restores like the "Open GarvaRio" menu item.
            _icon.DoubleClick += (_, _) => Restore();
        }

        /// <summary>
        /// Must be called before the tray can restore anything; Restore does nothing while no
        /// window is attached.
        /// </summary>
        public void AttachTo(Window window)
        {
            _window = window;
            window.Closing += OnWindowClosing;
            window.StateChanged += OnWindowStateChanged;
        }

        private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Set by ExitApp or an earlier real close, so the close proceeds without being
            // cancelled.
            if (_exiting) return; // Exit menu / installer launch: let the window close for real

            if (!_prefs.KeepRunningInTray)
            {
                _exiting = true;
                // Hidden now so no ghost icon stays in the tray after exit.
                _icon.Visible = false;
                // ShutdownMode is OnExplicitShutdown, so closing the last window alone ends nothing.
                Application.Current.Shutdown();
                return; // normal close = app exit
            }

            // Cancelling the close keeps the window and its bindings alive for Restore.
            e.Cancel = true;
            _window!.Hide();
            _chatViewModel.IsWindowVisible = false;

            // The balloon shows only once per service lifetime.
            if (!_balloonShown)
            {
                _balloonShown = true;
                _icon.ShowBalloonTip(2500, "GarvaRio",
                    "Still running in the background — calls and messages will keep arriving.",
                    System.Windows.Forms.ToolTipIcon.Info);
            }
        }

        private void OnWindowStateChanged(object? sender, EventArgs e)
        {
            if (_window is null) return;
            // Counts as visible only when shown and not minimized.
            _chatViewModel.IsWindowVisible = _window.WindowState != WindowState.Minimized && _window.IsVisible;
        }

        public void Restore()
        {
            if (_window is null) return;
            // While locked, the lock screen takes focus instead of the chat window.
            if (App.IsLockShowing)
            {
                App.FocusLockScreen();
                return;
            }
            _window.Show();
            // Show alone leaves a minimized window minimized.
            _window.WindowState = WindowState.Normal;
            _window.Activate();
            _chatViewModel.IsWindowVisible = true;

            // Refresh what may have changed while the window was hidden.
            _ = _chatViewModel.RefreshCurrentConversationAsync();
        }

        private void ExitApp()
        {
            // Set before Shutdown so the closing handler does not cancel the close back to the
            // tray.
            _exiting = true;
            _icon.Visible = false;
            Application.Current.Shutdown();
        }

        public void Dispose()
        {
            _icon.Visible = false;
            _icon.Dispose();
        }
    }
}
