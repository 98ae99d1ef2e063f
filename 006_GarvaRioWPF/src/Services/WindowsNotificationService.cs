using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Security;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// Message notifications for the WPF head: a small banner in the bottom-right corner of the
    /// screen for a few seconds (clicking it brings the app back), and a taskbar flash while the
    /// main window is not the active one. Both follow the desktop preferences; the message text is
    /// left out when the preference says so or while the PIN lock hides message content.
    /// </summary>
    public sealed class WindowsNotificationService : INotificationService
    {
        private static readonly TimeSpan BannerTime = TimeSpan.FromSeconds(6);

        private const uint FLASHW_ALL = 3;
        private const uint FLASHW_TIMERNOFG = 12;

        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        private readonly IDesktopPreferences _prefs;
        private Window? _banner;

        public WindowsNotificationService(IDesktopPreferences prefs)
        {
            _prefs = prefs;
        }

        public void ShowMessageNotification(string senderName, string messagePreview)
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (_prefs.FlashTaskbar) FlashMainWindow();
                if (!_prefs.DesktopNotifications) return;

                var text = _prefs.ShowMessageText && NotificationPrivacy.ShowMessageText
                    ? messagePreview
                    : "New message";
                ShowBanner(senderName, text);
            });
        }

        /// <summary>Flashes the taskbar button until the window comes to the foreground.</summary>
        private static void FlashMainWindow()
        {
            if (Application.Current.MainWindow is not { IsActive: false } window) return;
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero) return;
            var info = new FLASHWINFO
            {
                cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
                hwnd = handle,
                dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG,
                uCount = uint.MaxValue,
                dwTimeout = 0
            };
            FlashWindowEx(ref info);
        }

        /// <summary>One banner at a time: a newer message replaces the one on screen.</summary>
        private void ShowBanner(string title, string text)
        {
            _banner?.Close();

            var body = new StackPanel { Margin = new Thickness(14, 10, 14, 12) };
            body.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxHeight = 60, Margin = new Thickness(0, 4, 0, 0) });
            var frame = new Border { Child = body, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
            frame.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            frame.SetResourceReference(Border.BorderBrushProperty, "DividerBrush");
            frame.SetResourceReference(TextElement.ForegroundProperty, "TextPrimaryBrush");

            var banner = new Window
            {
                Content = frame,
                Width = 340,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            banner.Loaded += (_, _) =>
            {
                var area = SystemParameters.WorkArea;
                banner.Left = area.Right - banner.ActualWidth - 12;
                banner.Top = area.Bottom - banner.ActualHeight - 12;
            };
            banner.MouseLeftButtonUp += (_, _) =>
            {
                banner.Close();
                var tray = AppServices.Services?.GetService<TrayIconService>();
                if (tray is not null) tray.Restore();
                else Application.Current.MainWindow?.Activate();
            };

            var timer = new DispatcherTimer { Interval = BannerTime };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                banner.Close();
            };
            banner.Closed += (_, _) =>
            {
                timer.Stop();
                if (ReferenceEquals(_banner, banner)) _banner = null;
            };

            _banner = banner;
            banner.Show();
            timer.Start();
        }
    }
}
