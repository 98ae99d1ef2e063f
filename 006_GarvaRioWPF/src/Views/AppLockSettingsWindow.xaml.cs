/*
 * Turns the PIN app lock on, changes its PIN, or turns it off. When the window loads, the lock's
 * state is read, and that state sets the status text, which fields are shown, and whether the
 * current PIN is needed. Save and Remove hand the PINs to the lock service. They close with a true
 * result if it succeeds, or show its error if it fails.
 */
using System.Net.Http;
using System.Windows;
using GarvaRio.Core.Security;

namespace GarvaRio.WPF.Views;

public partial class AppLockSettingsWindow : Window
{
    private readonly AppLockService _lock;
    /// <summary>
    /// Set by RefreshAsync. It decides whether Save sends the current PIN and whether the current
    /// PIN and Remove controls are shown.
    /// </summary>
    private bool _isConfigured;

    public AppLockSettingsWindow(AppLockService appLock)
    {
        InitializeComponent();
        _lock = appLock;
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        _isConfigured = await _lock.IsEnabledAsync();
        StatusText.Text = _isConfigured
            ? "App lock is ON. GarvaRio asks for your PIN when it starts, after your PC unlocks, and after 5 minutes idle."
            : "App lock is OFF. Turn it on to require a PIN before your conversations are shown.";

        // The current PIN label and box are only shown when a lock already exists, because there
        // is nothing to check against otherwise.
        CurrentLabel.Visibility = CurrentPin.Visibility = _isConfigured ? Visibility.Visible : Visibility.Collapsed;
        RemoveButton.Visibility = _isConfigured ? Visibility.Visible : Visibility.Collapsed;
        NewLabel.Text = _isConfigured ? "New PIN (at least 6 digits)" : "PIN (at least 6 digits)";
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // PINs that do not match are rejected here, before the service is called. Any other rule
        // about the PIN is left to SetPinAsync.
        if (NewPin.Password != ConfirmPin.Password)
        {
            Show("Those PINs do not match.", error: true);
            return;
        }

        SaveButton.IsEnabled = false;
        try
        {
            var (ok, error) = await _lock.SetPinAsync(
                NewPin.Password,
                _isConfigured ? CurrentPin.Password : null);
            if (!ok)
            {
                Show(error ?? "Could not save the PIN.", error: true);
                return;
            }
            Show("App lock is on.", error: false);
            DialogResult = true;
            Close();
        }
        finally
        {
            // Runs even after Close, so the button comes back on after a failed save.
            SaveButton.IsEnabled = true;
        }
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        var (ok, error) = await _lock.RemovePinAsync(CurrentPin.Password);
        if (!ok)
        {
            Show(error ?? "Could not turn off the app lock.", error: true);
            return;
        }
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Show(string message, bool error)
    {
        MessageText.Text = message;
        if (error)
        {
            // A lighter red keeps errors readable on dark backgrounds.
            var background = Application.Current.TryFindResource("AppBackgroundBrush")
                as System.Windows.Media.SolidColorBrush;
            // The background colour is turned into a hex string such as "#1E1E1E". If its
            // luminance is below 0.4, the background counts as dark.
            var onDark = background is not null
                         && GarvaRio.Core.Theming.ChatThemes.Luminance($"#{background.Color.R:X2}{background.Color.G:X2}{background.Color.B:X2}") < 0.4;
            MessageText.Foreground = new System.Windows.Media.SolidColorBrush(
                onDark ? System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x6B) : System.Windows.Media.Color.FromRgb(0xC6, 0x28, 0x28));
        }
        else
        {
            // A resource reference keeps the text colour in step if the theme's AccentTextBrush
            // changes later.
            MessageText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "AccentTextBrush");
        }
    }
}
