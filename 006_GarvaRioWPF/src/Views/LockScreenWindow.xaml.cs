/*
 * Gates the app behind a PIN or Windows Hello unlock and reports the outcome through DialogResult:
 * true on unlock, false on exit or after a data wipe. On load it reads the lock state from
 * AppLockService, resumes any lockout still in force, and tries Hello at once if biometrics are
 * enabled and available. Both unlock paths go through the service, and any failure that carries
 * RetryAfter starts a one-second countdown. The shared _retryAt field marks a lockout, and both
 * unlock paths check it first.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GarvaRio.Core.Security;

namespace GarvaRio.WPF.Views;

public partial class LockScreenWindow : Window
{
    private readonly AppLockService             _lock;
    /// <summary>
    /// Ticks once a second only while a lockout runs; UpdateCountdown stops it when the time is up.
    /// </summary>
    private readonly DispatcherTimer   _countdown = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Holds the UTC time when input comes back, and is non-null only during a lockout.
    /// </summary>
    private          DateTime?         _retryAt;

    public LockScreenWindow(AppLockService appLock)
    {
        InitializeComponent();
        _lock = appLock;
        _countdown.Tick += (_, _) => UpdateCountdown();
        Loaded += OnLoadedAsync;
    }

    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        PinBox.Focus();

        var state = await _lock.GetStateAsync();
        // The state may be null, and a past or missing lock time leaves the inputs enabled.
        if (state?.LockedUntilUtc is { } until && DateTime.UtcNow < until)
            StartCountdown(until);

        // This runs after any countdown above has started, so TryHelloAsync returns at once if a
        // lockout is still in force.
        if (state?.BiometricsEnabled == true && await WindowsHello.IsAvailableAsync())
        {
            HelloButton.Visibility = Visibility.Visible;
            await TryHelloAsync();
        }
    }

    private void PinBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            Unlock_Click(sender, e);
    }

    private async void Unlock_Click(object sender, RoutedEventArgs e)
    {
        // Pressing Enter while an attempt is still awaited finds the button disabled and does
        // nothing; an empty PIN is ignored too.
        if (_retryAt != null || !UnlockButton.IsEnabled) return;
        var pin = PinBox.Password;
        if (string.IsNullOrEmpty(pin)) return;

        UnlockButton.IsEnabled = false;
        try
        {
            var result = await _lock.TryUnlockAsync(pin);
            // The PIN is cleared after every attempt, whether it succeeded or failed.
            PinBox.Clear();

            if (result.Success)
            {
                DialogResult = true;
                Close();
                return;
            }

            ErrorText.Text = result.Message;
            // After a wipe the user is told, and the window closes with false instead of allowing
            // another try.
            if (result.CacheWiped)
            {
                new RichDialogWindow(
                    "GarvaRio",
                    "Local data was cleared after too many incorrect attempts. Please sign in again.",
                    Core.ViewModels.DialogType.Warning){ Owner = this }.ShowDialog();
                DialogResult = false;
                Close();
                return;
            }

            if (result.RetryAfter is { } retry)
                StartCountdown(DateTime.UtcNow + retry);
        }
        finally
        {
            // StartCountdown has already disabled the button, so it stays off during a lockout.
            UnlockButton.IsEnabled = _retryAt == null;
        }
    }

    private async void Hello_Click(object sender, RoutedEventArgs e) =>
        await TryHelloAsync();

    /// <summary>
    /// If Hello verification is cancelled or fails, this returns silently without asking the
    /// service.
    /// </summary>
    private async Task TryHelloAsync()
    {
        if (_retryAt != null) return;
        if (!await WindowsHello.VerifyAsync("Unlock GarvaRio")) return;

        var result = await _lock.BiometricUnlockAsync();
        if (result.Success)
        {
            DialogResult = true;
            Close();
        }
        else
        {
            ErrorText.Text = result.Message;
            if (result.RetryAfter is { } retry)
                StartCountdown(DateTime.UtcNow + retry);
        }
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void StartCountdown(DateTime untilUtc)
    {
        _retryAt = untilUtc;
        UnlockButton.IsEnabled = false;
        PinBox.IsEnabled       = false;
        HelloButton.IsEnabled  = false;
        _countdown.Start();
        // Called at once so the message shows without waiting a second for the first tick.
        UpdateCountdown();
    }

    private void UpdateCountdown()
    {
        if (_retryAt is not { } until) return;
        var remain = until - DateTime.UtcNow;
        // On expiry the inputs come back, the message clears and focus returns to the PIN box.
        if (remain <= TimeSpan.Zero)
        {
            _countdown.Stop();
            _retryAt = null;
            UnlockButton.IsEnabled = true;
            PinBox.IsEnabled       = true;
            HelloButton.IsEnabled  = true;
            ErrorText.Text         = string.Empty;
            PinBox.Focus();
            return;
        }

        // The time left is rounded up: 90 s gives 1.5 minutes, shown as "2 minute(s)", and 45.2 s
        // shows as "46 second(s)".
        ErrorText.Text = remain.TotalMinutes >= 1
            ? $"Too many attempts. Try again in {Math.Ceiling(remain.TotalMinutes):0} minute(s)."
            : $"Too many attempts. Try again in {Math.Ceiling(remain.TotalSeconds):0} second(s).";
    }
}
