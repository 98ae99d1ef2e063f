/*
 * Shows a topmost window that blocks access until the user unlocks with a PIN or with Touch ID.
 * PromptAsync opens it, marks notifications as locked, and resolves with the outcome once the
 * window closes. On open the window reads the stored lock state, resumes any lockout countdown
 * that is still running, and tries Touch ID straight away if it is enabled. Failed attempts may
 * return a retry delay, which StartCountdown and UpdateCountdown enforce by disabling every input
 * and ticking once a second. A result that reports wiped data ends in a notice and a close as not
 * unlocked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GarvaRio.Core.Security;
using GarvaRio.Desktop.Services;

namespace GarvaRio.Desktop.Views;

public sealed class LockScreenWindow : Window
{
    private readonly AppLockService _lock;
    private readonly TextBox _pin;
    private readonly TextBlock _error;
    private readonly Button _unlock;
    private readonly Button _touchId;
    /// <summary>
    /// Ticks each second only while a lockout is active, and the Closed handler stops it.
    /// </summary>
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// When not null, this is the UTC moment at which input is allowed again. Both unlock paths
    /// check it first.
    /// </summary>
    private DateTime? _retryAt;
    /// <summary>
    /// Read by PromptAsync when the window closes. It stays false unless Close(true) ran, so
    /// closing from the title bar counts as not unlocked.
    /// </summary>
    private bool _unlocked;

    public LockScreenWindow(AppLockService appLock)
    {
        _lock = appLock;
        _pin = new TextBox { PasswordChar = '•', MaxLength = AppLockService.MaxPinLength, Width = 240, HorizontalAlignment = HorizontalAlignment.Center };
        _error = new TextBlock { Foreground = WpfMenu.Danger, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
        _unlock = new Button { Content = "Unlock", Classes = { "accent" }, Width = 240, HorizontalAlignment = HorizontalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center };
        _touchId = new Button { Content = "Use Touch ID", Width = 240, HorizontalAlignment = HorizontalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center, IsVisible = false };

        Title = "GarvaRio is locked"; Width = 420; Height = 420; CanResize = false;
        Topmost = true; WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var quit = new Button { Content = "Sign out and exit", Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Center, Foreground = ThemeExtensions.Brush("TextSecondaryBrush") };
        // This button does no sign-out itself. It closes the window as not unlocked and leaves the
        // rest to the caller of PromptAsync.
        quit.Click += (_, _) => Close(false);

        _unlock.Click += async (_, _) => await UnlockAsync();
        _touchId.Click += async (_, _) => await TryTouchIdAsync();
        _pin.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await UnlockAsync(); };
        _countdown.Tick += (_, _) => UpdateCountdown();

        Content = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "🔒", FontSize = 40, HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = "GarvaRio is locked", FontSize = 18, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = "Enter your PIN to continue", Opacity = .7, HorizontalAlignment = HorizontalAlignment.Center },
                _pin,
                _error,
                _unlock,
                _touchId,
                quit
            }
        };

        Opened += async (_, _) =>
        {
            _pin.Focus();
            var state = await _lock.GetStateAsync();
            // A lockout saved from an earlier session carries over, so reopening the window does
            // not reset the wait.
            if (state?.LockedUntilUtc is { } until && DateTime.UtcNow < until)
                StartCountdown(until);
            if (state?.BiometricsEnabled == true && MacNative.TouchIdAvailable)
            {
                _touchId.IsVisible = true;
                // Touch ID is tried without a click. If the system prompt is refused, the PIN box
                // stays usable.
                await TryTouchIdAsync();
            }
        };
        Closed += (_, _) => _countdown.Stop();
    }

    private async Task UnlockAsync()
    {
        // Calls made during a countdown, during an unlock already in progress, or with an empty
        // box are ignored. Pressing Enter and clicking the button both pass through this guard.
        if (_retryAt is not null || !_unlock.IsEnabled || string.IsNullOrEmpty(_pin.Text)) return;
        _unlock.IsEnabled = false;
        try
        {
            var result = await _lock.TryUnlockAsync(_pin.Text);
            // The box is cleared after every attempt, whether it succeeded or failed.
            _pin.Text = string.Empty;
            if (result.Success) { Close(true); return; }

            _error.Text = result.Message;
            // The wipe check comes before the retry delay, so the notice is shown and the window
            // closes as not unlocked.
            if (result.CacheWiped)
            {
                await MessageDialog.ShowAsync("GarvaRio", "Local data was cleared after too many incorrect attempts. Please sign in again.");
                Close(false);
                return;
            }
            if (result.RetryAfter is { } wait) StartCountdown(DateTime.UtcNow + wait);
        }
        finally { _unlock.IsEnabled = _retryAt is null; }
    }

    private async Task TryTouchIdAsync()
    {
        if (_retryAt is not null) return;
        // A refused or failed system prompt returns silently without calling the service.
        if (!await MacNative.AuthenticateAsync("unlock GarvaRio")) return;
        var result = await _lock.BiometricUnlockAsync();
        // The result is handled on the UI thread because it updates controls and may close the
        // window.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (result.Success) { Close(true); return; }
            _error.Text = result.Message;
            if (result.RetryAfter is { } wait) StartCountdown(DateTime.UtcNow + wait);
        });
    }

    private void StartCountdown(DateTime untilUtc)
    {
        _retryAt = untilUtc;
        // Touch ID is disabled as well, so biometrics cannot get around the wait.
        _unlock.IsEnabled = _pin.IsEnabled = _touchId.IsEnabled = false;
        _countdown.Start();
        // Calling once straight away shows the message without waiting for the first tick.
        UpdateCountdown();
    }

    private void UpdateCountdown()
    {
        if (_retryAt is not { } until) return;
        var left = until - DateTime.UtcNow;
        // When the wait ends, every input is re-enabled and the message is cleared.
        if (left <= TimeSpan.Zero)
        {
            _countdown.Stop();
            _retryAt = null;
            _unlock.IsEnabled = _pin.IsEnabled = _touchId.IsEnabled = true;
            _error.Text = string.Empty;
            _pin.Focus();
            return;
        }
        // The remaining time is rounded up. For example, 90 s left is 1.5 minutes, shown as "2
        // minute(s)", while 45.3 s left is shown as "46 second(s)".
        _error.Text = left.TotalMinutes >= 1
            ? $"Too many attempts. Try again in {Math.Ceiling(left.TotalMinutes):0} minute(s)."
            : $"Too many attempts. Try again in {Math.Ceiling(left.TotalSeconds):0} second(s).";
    }

    /// <summary>Shows the lock screen and reports whether the user unlocked.</summary>
    public static async Task<bool> PromptAsync(AppLockService appLock)
    {
        var window = new LockScreenWindow(appLock);
        var done = new TaskCompletionSource<bool>();
        // OpenAndUnlocked is cleared before showing the window, so notifications are treated as
        // locked while the prompt is up.
        NotificationPrivacy.PinLockOn = true;
        NotificationPrivacy.OpenAndUnlocked = false;
        window.Closed += (_, _) =>
        {
            NotificationPrivacy.OpenAndUnlocked = window._unlocked;
            // TrySetResult completes the task with the flag that Close(bool) stored.
            done.TrySetResult(window._unlocked);
        };
        window.Show();
        window.Activate();
        return await done.Task;
    }

    /// <summary>
    /// This overload records the outcome before closing, so it has to be the one used for any close
    /// that should count as unlocked.
    /// </summary>
    private void Close(bool unlocked)
    {
        _unlocked = unlocked;
        base.Close();
    }
}
