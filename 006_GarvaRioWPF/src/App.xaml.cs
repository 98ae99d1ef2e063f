using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telnotor.Logging;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Support;
using GarvaRio.WPF.Services;
using GarvaRio.WPF.Views;
using GarvaRio.Core.ViewModels;
using Serilog;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GarvaRio.Core.Services;
using GarvaRio.WPF.Services.RemoteControl;

namespace GarvaRio.WPF;

/// <summary>
/// RN Chat WPF Application with Exception Handling
/// </summary>
public partial class App : Application
{
    // Application Info
    private const string AppName = "GarvaRio.WPF";

    // Identity of the signed-in person — used to finish the registration gate later.
    private string? _signedInSubject;

    // The device's access record, the re-check timer and the wipe guard.
    private Core.Security.AccessGuard? _accessGuard;
    private System.Windows.Threading.DispatcherTimer? _accessTimer;
    private int _wipeStarted;

    // The PIN lock gate and the idle timer.
    private Views.LockScreenWindow? _lockScreen;
    private System.Windows.Threading.DispatcherTimer? _idleTimer;

    /// <summary>
    /// Registration gate after a confirmed server login: register the
    /// signed-in person with the portal and load the feature list BEFORE the main
    /// window opens, so no gated screen flashes at a non-registered person.
    /// </summary>
    private static async Task<bool> EnsureRegisteredAsync(IUserSession session, string subject)
    {
        var gate = AppServices.Services.GetRequiredService<PortalRegistrationGate>();
        var outcome = await gate.EvaluateAsync(subject);
        if (!outcome.Allowed)
        {
            var dialog = new Views.RichDialogWindow(
                "GarvaRio",
                outcome.FailureMessage ?? "Sign-in was refused.",
                Core.ViewModels.DialogType.Warning);
            dialog.ShowDialog();
            return false;
        }

        // An allowed outcome is expected to carry Status. The null-forgiving operator relies on
        // that.
        var s = outcome.Status!;
        session.SetRegistrationStatus(
            s.IsRegistered, s.IsActive, s.EffectiveAccessLevel, s.ReadOnlyUntil);

        var features = AppServices.Services.GetRequiredService<FeatureAccessService>();
        await features.RefreshAsync();
        var chat = AppServices.Services.GetRequiredService<IChatService>();
        // These handlers are added each time this method runs. In this file it runs once per
        // sign-in at startup.
        chat.FeaturesChanged += () => _ = features.RefreshAsync();
        // Reconnected may fire off the UI thread, so the recheck is marshalled to the dispatcher.
        // RecheckRegistrationAsync catches its own exceptions, so the discarded task surfaces
        // nothing.
        chat.Reconnected += () => _ = System.Windows.Application.Current.Dispatcher.BeginInvoke(
            async () => await ((App)System.Windows.Application.Current).RecheckRegistrationAsync());
        return true;
    }

    /// <summary>
    /// While This Device is parked as Pending,
    /// recheck the portal at launch, on the periodic timer, and after a reconnect.
    /// When the admin has since approved it, the full online access is restored and
    /// the features reload — no restart and no resend of the request.
    /// </summary>
    private async Task RecheckRegistrationAsync()
    {
        try
        {
            var gate = AppServices.Services.GetRequiredService<PortalRegistrationGate>();
            // Nothing is sent to the portal unless the gate still flags a pending recheck. Nothing
            // is sent once a wipe has started either.
            if (!gate.RecheckPending || _wipeStarted != 0) return;

            var outcome = await gate.RecheckIfPendingAsync(_signedInSubject);
            // A null outcome means no change, so the session's registration status is left as it
            // was.
            if (outcome is null) return;               // still pending, or nothing to do
            if (outcome.Allowed)
            {
                var s = outcome.Status!;
                AppServices.Services.GetRequiredService<IUserSession>()
                    .SetRegistrationStatus(
                        s.IsRegistered, s.IsActive, s.EffectiveAccessLevel, s.ReadOnlyUntil);
                await AppServices.Services.GetRequiredService<FeatureAccessService>().RefreshAsync();
                return;
            }

            // Refused on recheck (deactivated): close the
            // client exactly as a refused entry would.
            _accessTimer?.Stop();
            // The windows are hidden before the refusal dialog, so nothing stays usable behind it.
            // ToList takes a snapshot, because opening the dialog adds to Application.Windows.
            foreach (var w in Application.Current.Windows.Cast<Window>().ToList())
            {
                w.Hide();
            }
            var dialog = new Views.RichDialogWindow(
                "GarvaRio",
                outcome.FailureMessage ?? "Sign-in was refused.",
                Core.ViewModels.DialogType.Warning);
            dialog.ShowDialog();
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // The failure is only logged. The next timer tick or reconnect runs the recheck again.
            Log.Warning(ex, "[RegistrationGate] re-check failed; will try again");
        }
    }

    /// <summary>
    /// Move a pre-existing data folder to the new name BEFORE logging is wired up, so
    /// the rename copy cannot clobber a freshly created log file. No-op when nothing to
    /// move or the target already exists.
    /// </summary>
    private static void MigrateLegacyDataFolder()
    {
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var legacyDir = Path.Combine(localAppData, "RNChat");
            var newDir = Path.Combine(localAppData, "Telnotor");
            // The move happens only when the old folder exists and the new one does not. If both
            // exist, the old folder is left untouched.
            if (Directory.Exists(legacyDir) && !Directory.Exists(newDir))
            {
                Directory.Move(legacyDir, newDir);
            }
        }
        catch
        {
            // A locked folder or missing privileges must not stop the client from starting.
        }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Close to tray: the chat client lives in the notification area for as long as
        // its process runs (SyncThing-style — closing the window leaves it reachable in
        // the tray), NOT shut down automatically when the last window closes.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // A second launch of a running client must NOT start a second session
        // (crypto/DB/mic race): hand activation to the open instance and exit.
        if (!GarvaRio.WPF.Services.SingleInstance.TryClaim(() =>
                Dispatcher.BeginInvoke(() => GarvaRio.WPF.Services.SingleInstance.ActivateWindow(this))))
        {
            // A second instance exits before logging, migration or any service is set up, so it
            // touches no shared files.
            Shutdown();
            return;
        }

        // Finish logging wiring: POST every analysis-relevant line (Information
        // and up) to Telnotor in the background, batched, never blocking the UI. No-op
        // until the developer turns log sending on in the Logging settings.
        // Every first-party client logs the same way — categorised,
        // redacted, failure-isolated — with its own per-client log folder.
        TelnoTorLogging.ConfigureClient(
            AppName,
            TelnoTorLogging.DefaultDesktopLogFolder("GarvaRio"),
            null, null,
            Serilog.Events.LogEventLevel.Information);

        // Finish the data-folder rename while no log file is open yet.
        MigrateLegacyDataFolder();

        // Setup exception handling
        SetupExceptionHandling();

        // Performance: pay the one-time rich-text engine startup (MdXaml plus
        // the Emoji font fallback) on a background thread now, so the first message
        // bubble renders with it already warm instead of blocking the UI thread then.
        GarvaRio.WPF.Helpers.RichTextHelper.StartWarmUp();

        // Configure API configuration and user session
        AppServices.Configure(null);

        // The computer's own record of its access. If a previous run's
        // wipe was interrupted, finish it right now, before anything else happens.
        _accessGuard = Security.WpfAccessGuard.Create(AppServices.Configuration["Identity:Authority"] ?? string.Empty);
        // An interrupted earlier wipe is finished before sign-in, so no leftover data becomes
        // reachable through the login.
        if (_accessGuard.WipePending)
        {
            // Release the bundle's log file first or the deletion of to_delete fails.
            Serilog.Log.CloseAndFlush();
            await _accessGuard.WipeAsync("Chat", "Windows", System.Environment.MachineName);
            // CloseAndFlush above leaves Serilog's static logger silent, so logging is wired up
            // again here. Without it the rest of startup, including sign-in, would write no log
            // lines at all.
            TelnoTorLogging.ConfigureClient(
                AppName,
                TelnoTorLogging.DefaultDesktopLogFolder("GarvaRio"),
                null, null,
                Serilog.Events.LogEventLevel.Information);
        }
        if (_accessGuard.RemovedMarkerPresent)
        {
            // Choosing No shuts down with the marker still set, so the notice appears again at the
            // next launch.
            var again = MessageBox.Show(
                "Your access to Telnotor has been removed by your company. Company chats and " +
                "files were erased from this device.\n\nSign in as a different person?",
                "Access removed", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (again != MessageBoxResult.Yes)
            {
                System.Windows.Application.Current.Shutdown();
                return;
            }
            // The marker is cleared only after the user agrees to sign in as someone else.
            _accessGuard.ClearRemovedMarker();
        }

        // Early check before the user types a password.
        // Offline only blocks here when the 24h mark has passed; the 15-minute
        // interval check is what guards an already signed-in user.
        var access = await _accessGuard.CheckAsync(null);
        if (access == Core.Security.AccessCheckResult.Removed)
        {
            await WipeAndExitAsync();
            return;
        }
        // Being unreachable alone does not block startup. Only an offline period past the limit
        // does.
        if (access == Core.Security.AccessCheckResult.Unreachable && _accessGuard.IsOfflineTooLong(DateTime.UtcNow))
        {
            System.Windows.MessageBox.Show(
                "Connect to the internet to keep using Telnotor. For security, stored chats " +
                "are hidden after 24 hours without a connection.",
                "Connect to the internet", MessageBoxButton.OK, MessageBoxImage.Information);
            System.Windows.Application.Current.Shutdown();
            return;
        }

        // Apply the saved appearance before the first window is created. Core's
        // theme model isn't a WPF type, so we convert it at this boundary.
        var themes = new WpfThemeService();
        // persist: false applies the saved theme without writing it back.
        themes.ApplyChatTheme(themes.GetCurrentChatTheme(), persist: false);

        // The app lock gate. Shown before sign-in, only when a PIN is
        // enabled; a correct entry (or no PIN) lets startup continue.
        if (!await PassesAppLockAsync())
        {
            System.Windows.Application.Current.Shutdown();
            return;
        }

        // Show login window first — no main window until login succeeds
        var loginWindow = new LoginWindow();
        var loginResult = loginWindow.ShowDialog();

        if (loginResult == true)
        {
            // Login succeeded — read resolved identity from LoginViewModel and create session
            var loginVm = (Core.ViewModels.LoginViewModel)loginWindow.DataContext;

            var session = AppServices.Services.GetRequiredService<IUserSession>();

            // When the login resolved no user id, the session uses "unknown".
            session.CurrentUserId = loginVm.ResolvedUserId ?? "unknown";

            Core.ViewModels.MainWindowViewModel? mainVm = null;

            // A different person signing in on this computer must
            // not find the previous person's messages waiting on disk.
            if (!loginVm.DebugLocalLogin && _accessGuard.IsDifferentPerson(loginVm.ResolvedUserId))
            {
                Serilog.Log.Warning("[Session] a different person signed in; removing the previous person's cached data");
                try
                {
                    var chatService = AppServices.Services.GetService<IChatService>();
                    if (chatService is not null) await chatService.DisconnectAsync();
                }
                catch { /* the service may not be running yet — wipe anyway */ }

                // Release the open databases and log files first, then erase.
                Serilog.Log.CloseAndFlush();
                // False means some files were still held open. Either way the client shuts down,
                // because logging is closed and the chat is disconnected at this point.
                var erased = await _accessGuard.EraseForNewPersonAsync();
                System.Windows.MessageBox.Show(
                    erased
                        ? "This device held the chats of a different Telnotor user. " +
                          "They have been removed from this device (nothing is deleted on the server). " +
                          "Open GarvaRio again and sign in."
                        : "Some files of the previous user are still in use. Restart this computer, " +
                          "open GarvaRio and sign in again.",
                    "GarvaRio", MessageBoxButton.OK, MessageBoxImage.Information);
                System.Windows.Application.Current.Shutdown();
                return;
            }
            // The subject is remembered only after the different-person check. Storing it earlier
            // would make the comparison see the new person and never erase the previous one's
            // data.
            _accessGuard.RememberSubject(loginVm.ResolvedUserId);

            // Check access right after the login succeeds.
            var postLogin = await _accessGuard.CheckAsync(loginVm.ResolvedUserId);
            if (postLogin == Core.Security.AccessCheckResult.Removed)
            {
                await WipeAndExitAsync();
                return;
            }

            // Derive display name from the person selected in the debug login combobox
            if (loginVm.DebugLocalLogin && loginVm.SelectedLocalUser is not null)
            {
                session.CurrentUserDisplayName = loginVm.SelectedLocalUser.User.DisplayName;
            }
            else
            {
                session.CurrentUserDisplayName = loginVm.ResolvedDisplayName;

                // Pull messages composed while offline into the server outbox
                // exactly once, then the normal resend loop below sends them.
                await LegacyOutboxImporter.ImportPendingCacheMessagesAsync(
                    AppServices.Services.GetRequiredService<IOutboxStore>(),
                    session.CurrentUserId,
                    m => {});

                // Register with the portal and load the feature
                // list BEFORE the main window opens, so no gated screen flashes
                // at a non-registered person or a deactivated account.
                _signedInSubject = loginVm.ResolvedUserId;
                // Only the non-debug path sets _signedInSubject. After a debug login,
                // RecheckAccessAsync falls back to the session's CurrentUserId.
                if (!await EnsureRegisteredAsync(session, _signedInSubject!))
                {
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
            }

            // Instantiate call orchestrator so it can subscribe to IChatService.IncomingCall immediately.
            // Also instantiate join request orchestrator for silent room admin notifications.
            // Instantiate meeting toast orchestrator for reminder/state toasts.
            _ = AppServices.Services.GetRequiredService<IncomingCallOrchestrator>();
            _ = AppServices.Services.GetRequiredService<JoinRequestOrchestrator>();
            _ = AppServices.Services.GetRequiredService<MeetingToastOrchestrator>();

            // Inbox surface — toast on direct requests and guest questions (never
            // auto-switches teams), plus an idle-only new-team-item notice on activation.
            AppServices.Services.GetRequiredService<TeamInboxNoticeService>().Start();

            // Keep sending Priority & Support tickets queued while offline —
            // the sender had to be running (and hold its connection) when the admin
            // signed in, otherwise the queued ticket waited for the NEXT sign-in.
            _ = AppServices.Services.GetRequiredService<SupportBackgroundSender>().Start();

            mainVm = AppServices.Services.GetRequiredService<MainWindowViewModel>();
            var mainWindow = new MainWindow { DataContext = mainVm };
            System.Windows.Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
            // The update banner's release check starts once, with the window that shows it.
            mainVm.ChatVm.UpdateBar.Start();

            // Start the voice assistant's background listening once the window is up
            // (it owns the mic only while no call is running — see VoiceAssistantViewModel).
            var voice = AppServices.Services.GetService(typeof(VoiceAssistantViewModel)) as VoiceAssistantViewModel;
            if (voice is not null)
            {
                // Every heard wake word plays a system asterisk chime.
                voice.WakeChime = () => System.Media.SystemSounds.Asterisk.Play();
                _ = voice.UpdateWakeListeningAsync();
            }

            // Windows Shell native tray icon. Subscribes to window-close
            // and IncomingCall to manage the tray's lifecycle and incoming call ring.
            AppServices.Services.GetRequiredService<TrayIconService>().AttachTo(mainWindow);

            // The lock turns on when the app has been left alone for the
            // chosen time.
            StartAppLockWatcher();

            // A signal raised anywhere runs the same wipe.
            // SignalR's receive loop can raise this signal from a background thread —
            // hop to the dispatcher before touching the window hierarchy.
            Core.Security.AccessRemovedSignal.Raised += () =>
                _ = Application.Current.Dispatcher.BeginInvoke(
                    async () => await WipeAndExitAsync());

            // Recheck access regularly while the app is open.
            _accessTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = Core.Security.AccessGuard.CheckInterval
            };
            _accessTimer.Tick += async (_, _) => await RecheckAccessAsync();
            _accessTimer.Start();

            // And check when the computer wakes or the session returns.
            Microsoft.Win32.SystemEvents.PowerModeChanged += (_, args) =>
            {
                // Only a resume triggers a check. Suspend and status changes are ignored.
                if (args.Mode != Microsoft.Win32.PowerModes.Resume) return;
                // System events are raised on a background thread — hop to the dispatcher before touching the window hierarchy.
                _ = Application.Current.Dispatcher.BeginInvoke(
                    async () => await RecheckAccessAsync());
            };
            Microsoft.Win32.SystemEvents.SessionSwitch += (_, args) =>
            {
                // Only a session unlock triggers a check. Lock, logoff and remote switches are
                // ignored.
                if (args.Reason != Microsoft.Win32.SessionSwitchReason.SessionUnlock) return;
                // System events are raised on a background thread — hop to the dispatcher before touching the window hierarchy.
                _ = Application.Current.Dispatcher.BeginInvoke(
                    async () => await RecheckAccessAsync());
            };
        }
        else
        {
            // Login cancelled or failed — exit before main window creation
            System.Windows.Application.Current.Shutdown();
        }
    }

    private async Task RecheckAccessAsync()
    {
        // Re-check the approval state too: revert this device to Pending
        // after a deregistration/ban, or reflect a downgrade/suspension.
        await RecheckRegistrationAsync();

        var subject = _signedInSubject ?? AppServices.Services.GetService<IUserSession>()?.CurrentUserId;
        // _accessGuard is always assigned in OnStartup before the timer and the system-event
        // handlers that call this method are attached.
        var result = await _accessGuard!.CheckAsync(subject);
        if (result == Core.Security.AccessCheckResult.Removed)
        {
            await WipeAndExitAsync();
            return;
        }

        // Offline only ends the session once 24 hours have passed.
        if (result == Core.Security.AccessCheckResult.Unreachable && _accessGuard.IsOfflineTooLong(DateTime.UtcNow))
        {
            // The timer is stopped before the blocking message box. Otherwise further ticks could
            // run checks while the client is closing.
            _accessTimer?.Stop();
            foreach (var w in Application.Current.Windows.Cast<Window>().ToList())
            {
                w.Hide();
            }
            System.Windows.MessageBox.Show(
                "Connect to the internet to keep using Telnotor. For security, stored chats " +
                "are hidden after 24 hours without a connection.",
                "Connect to the internet", MessageBoxButton.OK, MessageBoxImage.Information);
            System.Windows.Application.Current.Shutdown();
        }
    }

    private async Task WipeAndExitAsync()
    {
        // Interlocked.Exchange lets exactly one caller run the wipe. The removal signal, the
        // access timer, a resume and a session unlock can all land here, and every caller after
        // the first returns at once. RecheckRegistrationAsync also reads the flag and stops
        // checking once a wipe has begun.
        if (Interlocked.Exchange(ref _wipeStarted, 1) == 1) return;
        // Stopping the timer first keeps a tick from starting another access check during the
        // erase.
        _accessTimer?.Stop();
        Serilog.Log.Warning("[Access] Access removed by the company — erasing local data.");

        // Put every window away, then stop receiving into the database.
        foreach (var w in Application.Current.Windows.Cast<Window>().ToList())
        {
            // Each Hide is guarded on its own, so one failing window does not stop the others from
            // hiding.
            try { w.Hide(); } catch { }
        }

        try
        {
            // Services may be null here. A missing chat service skips the disconnect, and the
            // erase still goes ahead.
            var chatService = AppServices.Services?.GetService<GarvaRio.Core.Interfaces.IChatService>();
            if (chatService is not null) await chatService.DisconnectAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Access] disconnect failed");
        }

        // Only now is nothing left open. Release the bundle's log file too:
        // logs are erased along with everything else (and log_data.to_delete
        // cannot be deleted while the file handle is held).
        Serilog.Log.CloseAndFlush();

        await _accessGuard!.WipeAsync("Chat", "Windows", System.Environment.MachineName);
        System.Windows.MessageBox.Show(
            "Your access to Telnotor has been removed by your company. Company chats and " +
            "files were erased from this device.",
            "Access removed", MessageBoxButton.OK, MessageBoxImage.Information);
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>Whether the PIN lock window is on screen(lets notifications strip message text only while it is up).</summary>
    public static bool IsLockShowing =>
        (System.Windows.Application.Current as App)?._lockScreen is { } w && w.IsLoaded;

    /// <summary>
    /// Bring the PIN lock window to the foreground if it is up.
    /// </summary>
    public static void FocusLockScreen()
    {
        if ((System.Windows.Application.Current as App)?._lockScreen is not { IsLoaded: true } w) return;
        // A minimized window is restored first, so activating it actually brings it into view.
        if (w.WindowState == System.Windows.WindowState.Minimized) w.WindowState = System.Windows.WindowState.Normal;
        w.Activate();
    }

    /// <summary>
    /// Show the PIN lock window if a PIN is enabled and verify it.
    /// Returns true when startup may continue (no PIN, or the right PIN was given).
    /// </summary>
    private async Task<bool> PassesAppLockAsync()
    {
        try
        {
            var appLock = AppServices.Services.GetRequiredService<Core.Security.AppLockService>();
            // With no PIN set, startup continues without showing any window.
            if (!await appLock.IsEnabledAsync()) return true;

            var lockScreen = new Views.LockScreenWindow(appLock);
            return lockScreen.ShowDialog() == true;
        }
        catch (Exception ex)
        {
            // A broken lock file must never brick the app — log and continue unlocked.
            Serilog.Log.Error(ex, "[AppLock] Lock check failed; continuing unlocked");
            return true;
        }
    }

    /// <summary>Input-driven idle timer, session lock and power resume.</summary>
    private DateTime _lastInputUtc = DateTime.UtcNow;

    private void StartAppLockWatcher()
    {
        int idleMinutes = 5;
        try
        {
            var config = Services.AppServices.Services?.GetService<Microsoft.Extensions.Configuration.IConfiguration>();
            // A missing, non-numeric, zero or negative setting keeps the 5-minute default.
            if (int.TryParse(config?["Lock:IdleMinutes"], out var m) && m > 0) idleMinutes = m;
        }
        catch { }

        // Any input resets the climb (mouse, keyboard, touch).
        System.Windows.Input.InputManager.Current.PreProcessInput += (_, _) => _lastInputUtc = DateTime.UtcNow;

        // Returning to the Windows session locks the app too.
        Microsoft.Win32.SystemEvents.SessionSwitch += (_, e) =>
        {
            // Unlocking the Windows session asks for the PIN lock. The same guards apply: only one
            // lock window at a time, a PIN must be enabled, and no call may be active.
            if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock)
                _ = Application.Current.Dispatcher.Invoke(async () => await ShowLockAsync());
        };

        // Coming out of sleep or hibernate forces a fresh chat connection.
        Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode != Microsoft.Win32.PowerModes.Resume) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // SignalR's auto reconnect can fail multiple times
                // during sleep and then give up; resume must force a fresh connection.
                var chat = AppServices.Services.GetRequiredService<ChatViewModel>();
                // The reconnect is started and not awaited, so the resume handler returns at once.
                _ = chat.ReconnectAsync();
            });
        };

        _idleTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _idleTimer.Tick += async (_, _) =>
        {
            // Because the timer polls every 30 seconds, the lock appears between idleMinutes and
            // idleMinutes plus 30 seconds after the last input. With the default, that is 5:00 to
            // 5:30.
            if (DateTime.UtcNow - _lastInputUtc >= TimeSpan.FromMinutes(idleMinutes))
                await ShowLockAsync();
        };
        _idleTimer.Start();
    }

    private async Task ShowLockAsync()
    {
        // The timer, a session unlock and a resume can all ask for the lock while it is already
        // up. This keeps a second lock window from stacking on the first.
        if (_lockScreen is not null && _lockScreen.IsLoaded) return;
        var appLock = AppServices.Services.GetRequiredService<Core.Security.AppLockService>();
        if (!await appLock.IsEnabledAsync()) return;

        // A live call is a legitimate reason to stay away
        // from the keyboard, so a timed lock waits until the call is over.
        if (IsCallActive())
        {
            // Resetting the idle clock means the next attempt comes one full idle period later.
            // With 5 minutes, that is about 5 minutes after the call check, not 30 seconds.
            _lastInputUtc = DateTime.UtcNow;   // keep counting from now instead of retrying every 30s
            return;
        }

        _lockScreen = new Views.LockScreenWindow(appLock);

        // Hide the app while locked so nothing is visible or operable behind the gate.
        var toHide = Application.Current.Windows.OfType<Window>()
            .Where(w => w != _lockScreen && w.IsVisible)
            .ToList();
        foreach (var w in toHide) w.Hide();

        // For as long as the PIN lock is on screen,
        // popup alerts show no message content.
        Core.Security.NotificationPrivacy.PinLockOn = true;
        Core.Security.NotificationPrivacy.OpenAndUnlocked = false;
        // ShowDialog blocks here until the window closes. Timers keep ticking meanwhile, which is
        // why the guard above is needed.
        var unlocked = _lockScreen.ShowDialog() == true;
        // The clock restarts at unlock, so the idle timer does not lock again on its next tick.
        _lastInputUtc = DateTime.UtcNow;

        // A lock window closed without a correct PIN ends the process. The hidden windows are
        // never shown again.
        if (!unlocked)
        {
            // Not possible without knowing the PIN.
            System.Windows.Application.Current.Shutdown();
            return;
        }

        Core.Security.NotificationPrivacy.OpenAndUnlocked = true;
        // Only the windows that were visible before locking come back. Windows that were already
        // hidden stay hidden.
        foreach (var w in toHide) w.Show();
    }

    /// <summary>True while the voice-call window is on screen — or an incoming-call ring is showing (the call belongs to that user, so working into the app meanwhile is allowed).</summary>
    private static bool IsCallActive() =>
        Application.Current.Windows.OfType<Window>().Any(w =>
            w is GarvaRio.WPF.Views.LiveKitCallWindow or GarvaRio.WPF.Views.IncomingCallWindow);

    protected override void OnExit(ExitEventArgs e)
    {
        // Releasing the single-instance claim lets a later launch claim it and start normally.
        GarvaRio.WPF.Services.SingleInstance.Release();
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    private void SetupExceptionHandling()
    {
        // Crash capture and non-blocking UI-error handling.
        CrashHandler.Install(AppName);
        CrashReporter.Install(SupportUi.Device);
        SupportUi.SaveLogsToFile = ExportDiagnosticsAsync;

        DispatcherUnhandledException += (s, e) =>
        {
            CrashReporter.Record(e.Exception);
            Log.Error(e.Exception, "[{App}] Recovered UI error: {Context}", AppName, "DispatcherUnhandledException");
            // Marking the exception handled keeps the client running after a UI-thread error. This
            // covers only exceptions on the dispatcher thread.
            e.Handled = true;
        };

        // Exclude every window from remote-control capture automatically.
        RemoteControlProtectedWindows.Register();

        // Ctrl+Alt+L = Something's Odd -> Help & Support;
        // Ctrl+Shift+A = start/stop the voice assistant.
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.KeyDownEvent,
            new System.Windows.Input.KeyEventHandler(OnGlobalKeyDown));
    }

    private void OnGlobalKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.L &&
            Keyboard.Modifiers.HasFlag(ModifierKeys.Control) &&
            Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            // The keystroke is consumed even when the lock is up, so Ctrl+Alt+L never reaches a
            // control behind the lock.
            e.Handled = true;
            // Never open a window on top of a locked app.
            if (sender is GarvaRio.WPF.Views.LockScreenWindow || IsLockShowing) return;
            // If Support & Updates is already open, this pops it forward
            // instead of opening a second window.
            SupportUi.OpenReport("problem", sender as Window, attachLogs: true);
        }

        // Ctrl+Shift+A — the global voice shortcut.
        if (e.Key == Key.A &&
            Keyboard.Modifiers.HasFlag(ModifierKeys.Control) &&
            Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // Ctrl+Shift+A is consumed only when the assistant is available. Otherwise the
            // keystroke passes on to the focused control.
            if (Services.AppServices.Services.GetService(typeof(VoiceAssistantViewModel)) is VoiceAssistantViewModel voice &&
                voice.IsAvailable)
            {
                e.Handled = true;
                voice.MicCommand.Execute(null);
            }
        }
    }

    private static async Task ExportDiagnosticsAsync()
    {
        try
        {
            var logFolder = TelnoTorLogging.DefaultDesktopLogFolder("GarvaRio");
            var bundle = await DiagnosticsBundle.CreateAsync(AppName, logFolder);
            var logger = new AppLogger(AppName);
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = Path.GetFileName(bundle),
                Filter = "ZIP archive (*.zip)|*.zip",
                Title = "Save diagnostics bundle"
            };
            if (dialog.ShowDialog() == true)
            {
                // overwrite: true lets the user replace an existing file chosen in the dialog.
                // Without it, File.Copy throws when the target exists.
                File.Copy(bundle, dialog.FileName, overwrite: true);
                WpfToastService.NotifySuccess($"Diagnostics saved to {dialog.FileName}. Please attach this file to your support request.");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to export diagnostics");
            // The exception message is shown to the user as it is. The full exception goes to the
            // log line above.
            WpfToastService.NotifyError($"Could not export diagnostics: {ex.Message}");
        }
    }
}
