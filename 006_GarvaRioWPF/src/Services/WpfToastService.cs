/*
 * Shows brief snackbar messages: each Notify method builds a small icon-and-text panel and puts it
 * on one shared MessageQueue. The queue only stores messages; they appear through a Snackbar whose
 * MessageQueue is this property. Success uses a green check icon, error a red alert icon, and info
 * an icon in the theme's primary colour.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// Short notifications shown through a snackbar queue that auto-dismisses after a few seconds.
    /// Callable from anywhere: the work is dispatched to the UI thread when needed.
    /// </summary>
    public static class WpfToastService
    {
        /// <summary>
        /// A single static queue holds all messages; each one is shown for three seconds, and later
        /// messages wait their turn.
        /// </summary>
        public static SnackbarMessageQueue MessageQueue { get; } =
            new SnackbarMessageQueue(TimeSpan.FromSeconds(3));

        public static void NotifySuccess(string message) => Enqueue(message, PackIconKind.Check, Brushes.ForestGreen);

        public static void NotifyError(string message) => Enqueue(message, PackIconKind.AlertCircleOutline, Brushes.IndianRed);

        public static void NotifyInfo(string message) => Enqueue(message, PackIconKind.InformationOutline, null);

        private static void Enqueue(string message, PackIconKind icon, Brush? iconBrush)
        {
            // The snackbar gets a small visual: an icon next to the message text.
            void Show()
            {
                var iconElement = new PackIcon
                {
                    Kind = icon,
                    Width = 20,
                    Height = 20,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0)
                };

                if (iconBrush != null)
                    iconElement.Foreground = iconBrush;
                else
                    iconElement.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "ThemePrimaryBrush");

                var panel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                panel.Children.Add(iconElement);
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = message,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 320
                });

                MessageQueue.Enqueue(panel);
            }

            // Controls must be created on the UI thread, so a caller on another thread marshals
            // Show through a blocking Invoke; with no Application, the null checks make the call
            // do nothing.
            if (Application.Current?.Dispatcher.CheckAccess() == true)
                Show();
            else
                Application.Current?.Dispatcher.Invoke(Show);
        }
    }
}
