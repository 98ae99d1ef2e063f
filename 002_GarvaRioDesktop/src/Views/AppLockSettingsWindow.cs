/*
 * Builds a dialog for turning the app lock on, changing its PIN or turning it off, all through the
 * supplied AppLockService. When the window opens, RefreshAsync asks the service whether a lock
 * exists and adapts the form to match. Save and Turn off hand the typed PINs to the service.
 * Either one closes the dialog with true on success and shows the service's message on failure,
 * while Cancel closes it with false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GarvaRio.Core.Security;

namespace GarvaRio.Desktop.Views;

public sealed class AppLockSettingsWindow : Window
{
    private readonly AppLockService _lock;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Opacity = .8 };
    private readonly TextBlock _currentLabel = new() { Text = "Current PIN" };
    /// <summary>
    /// Each PIN box comes from Pin(), so all three share the same masking and length limit.
    /// </summary>
    private readonly TextBox _current = Pin();
    private readonly TextBlock _newLabel = new() { Text = "New PIN (at least 6 digits)" };
    private readonly TextBox _new = Pin();
    private readonly TextBox _confirm = Pin();
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _remove = new() { Content = "Turn off", Foreground = WpfMenu.Danger };
    private readonly Button _save = new() { Content = "Save", Classes = { "accent" }, MinWidth = 90 };
    /// <summary>
    /// Set by RefreshAsync. SaveAsync uses it to decide whether the current PIN must be sent along.
    /// </summary>
    private bool _isConfigured;

    public AppLockSettingsWindow(AppLockService appLock)
    {
        _lock = appLock;
        Title = "App lock"; Width = 420; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var cancel = new Button { Content = "Cancel", MinWidth = 90 };
        cancel.Click += (_, _) => Close(false);
        _save.Click += async (_, _) => await SaveAsync();
        _remove.Click += async (_, _) => await RemoveAsync();
        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(_remove);
        Grid.SetColumn(cancel, 2); cancel.Margin = new Thickness(0, 0, 8, 0);
        actions.Children.Add(cancel);
        Grid.SetColumn(_save, 3); actions.Children.Add(_save);
        Content = new StackPanel { Margin = new Thickness(24), Spacing = 8, Children =
        {
            new TextBlock { Text = "App lock", FontSize = 18, FontWeight = FontWeight.SemiBold },
            _status,
            _currentLabel, _current,
            _newLabel, _new,
            new TextBlock { Text = "Confirm new PIN" }, _confirm,
            _message,
            actions
        }};
        // Until this refresh finishes, every field is visible and _isConfigured is false, so the
        // form starts out in its first-time layout.
        Opened += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// The length cap comes from the service constant, so typed input cannot exceed what the
    /// service accepts.
    /// </summary>
    private static TextBox Pin() => new() { PasswordChar = '•', MaxLength = AppLockService.MaxPinLength };

    private async Task RefreshAsync()
    {
        var configured = await _lock.IsEnabledAsync();
        _isConfigured = configured;
        _status.Text = configured
            ? "App lock is ON. GarvaRio asks for your PIN when it starts and after 5 minutes idle."
            : "App lock is OFF. Turn it on to require a PIN before your conversations are shown.";
        // The current-PIN box and Turn off only make sense when a PIN already exists, so they are
        // hidden otherwise.
        _currentLabel.IsVisible = _current.IsVisible = _remove.IsVisible = configured;
        _newLabel.Text = configured ? "New PIN (at least 6 digits)" : "PIN (at least 6 digits)";
    }

    private async Task SaveAsync()
    {
        // Only the match is checked here. Length and digit rules are left to SetPinAsync, and its
        // message is shown if they fail.
        if (_new.Text != _confirm.Text)
        {
            Show("Those PINs do not match.", true);
            return;
        }

        // Disabling Save while the call is pending stops a second click from sending another
        // request, and the finally block turns it back on on every exit path.
        _save.IsEnabled = false;
        try
        {
            // When no lock is set yet, null is sent in place of the current PIN.
            var (ok, message) = await _lock.SetPinAsync(_new.Text ?? string.Empty, _isConfigured ? _current.Text : null);
            if (!ok)
            {
                Show(message ?? "Could not save the PIN.", true);
                return;
            }

            Close(true);
        }
        finally
        {
            _save.IsEnabled = true;
        }
    }

    private async Task RemoveAsync()
    {
        // An empty current-PIN box is sent as an empty string, and the service decides whether
        // that is accepted.
        var (ok, message) = await _lock.RemovePinAsync(_current.Text ?? string.Empty);
        if (!ok)
        {
            Show(message ?? "Could not turn off the app lock.", true);
            return;
        }

        Close(true);
    }

    /// <summary>
    /// Red marks errors and the accent brush marks other notes. In this file every caller passes
    /// true.
    /// </summary>
    private void Show(string message, bool error)
    {
        _message.Text = message;
        _message.Foreground = error ? WpfMenu.Danger : ThemeExtensions.Brush("AccentTextBrush");
    }
}
