using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Security;
using GarvaRio.Core.Services;
using GarvaRio.Core.Support;
using GarvaRio.Core.ViewModels;
using GarvaRio.Core.Voice;
using GarvaRio.Desktop.Services;
using GarvaRio.Desktop.Views;
using Material.Icons.Avalonia;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.Desktop;

public class App : Application
{
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    private AccessGuard? _accessGuard;
    private Avalonia.Threading.DispatcherTimer? _accessTimer;
    private int _wipeStarted;
    private bool _quitting;
    private bool _lockShowing;
    private DateTime _lastInputUtc = DateTime.UtcNow;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // The macOS desktop app: a real window plus a menu-bar item so
        // an incoming call can surface even while the window is hidden.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            _desktop = lifetime;
            // The login window opens and closes before the main window
            // exists; without this the app would exit the moment the
            // first window closed — which on macOS happens when the
            // INITIAL window hides (fresh install, not signed in).
            lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                DesktopServices.Configure();
                if (DesktopServices.Services.GetRequiredService<IThemeService>() is
                        AvaloniaThemeService themes)
                    themes.ApplyChatTheme(themes.Saved(), persist: false);
                _ = StartAsync().ContinueWith(t =>
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        Program.Log($"startup failed: {t.Exception}");
                        lifetime.Shutdown(1);
                    }), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                Program.Log($"startup failed: {ex}");
                lifetime.Shutdown(1);
            }
        }
        base.OnFrameworkInitializationCompleted();
    }

    private async System.Threading.Tasks.Task StartAsync()
    {
        _accessGuard = MacAccessGuard.Create(
            DesktopServices.Configuration["Identity:Authority"]
            ?? "https://identity.telnotor.example/");

        // If the last run ended before its removal wipe
        // finished, erase first — before anything reads company data.
        if (_accessGuard.WipePending)
        {
            // This runs before the removed-marker check, the account check and the login window,
            // so nothing reads the leftover data first.
            await _accessGuard.WipeAsync("Chat", "Mac", Environment.MachineName);
        }

        // A previous removal shows once — on the next launch
        // the user signs in as a different person or leaves.
        if (_accessGuard.RemovedMarkerPresent)
        {
            var signIn = await MessageDialog.ShowAsync(
                "Access removed",
                "Your access to Telnotor has been removed by your company. " +
                "Company chats and files were erased from this device." +
                "\n\nSign in as a different person?",
                yesText: "Sign in");
            if (!signIn)
            {
                _desktop?.Shutdown(0);
                return;
            }
            // The marker is cleared only when the user chooses to sign in again; declining quits
            // and leaves it, so the notice shows again on the next launch.
            _accessGuard.ClearRemovedMarker();
        }

        // Verify the stored account still exists BEFORE the
        // login window — AcquireTokenSilentAsync does not validate.
        // "Access removed" (= account deleted) is enforced; network
        // trouble is neither.
        var accessResult = await _accessGuard.CheckAsync(null);
        // Only Removed triggers the wipe. Offline leads to a quit only once the offline limit has
        // passed; any other result continues to the lock and login.
        if (accessResult == AccessCheckResult.Removed)
        {
            await WipeAndQuitAsync(main: null);
            return;
        }
        if (accessResult == AccessCheckResult.Unreachable &&
            _accessGuard.IsOfflineTooLong(DateTime.UtcNow))
        {
            await MessageDialog.ShowAsync(
                "Connect to the internet",
                "Connect to the internet to keep using Telnotor. For security, " +
                "stored chats are hidden after 24 hours without a connection.");
            _desktop?.Shutdown(0);
            return;
        }

        // Lock only protects an existing signed-in app. A
        // fresh Mac, or one that never signed in, reaches login.
        var appLock = DesktopServices.Services.GetRequiredService<AppLockService>();
        var lockEnabled = await appLock.IsEnabledAsync();
        // The lock prompt appears only when the lock is enabled. A rejected prompt quits before
        // the login window is created.
        if (lockEnabled && !await LockScreenWindow.PromptAsync(appLock))
        {
            _desktop?.Shutdown(0);
            return;
        }

        ShowLogin();
    }

    /// <summary>Opens the login window; the main window follows sign-in.</summary>
    private void ShowLogin()
    {
        var loginVm = DesktopServices.Services.GetRequiredService<LoginViewModel>();
        var login = new LoginWindow(loginVm);
        var signedIn = false;
        // Any close other than a true result, including closing the window directly, leaves
        // signedIn false and shuts the app down in the Closed handler.
        loginVm.RequestClose = result => { signedIn = result == true; login.Close(); };
        login.Closed += async (_, _) =>
        {
            // Signing in opens the main window; anything else quits.
            if (!signedIn)
            {
                _desktop?.Shutdown();
                return;
            }
            try
            {
                await OpenMainWindowAsync(loginVm);
            }
            catch (Exception ex)
            {
                Program.Log($"opening the main window failed: {ex}");
                await MessageDialog.ShowAsync(
                    "GarvaRio",
                    "Something went wrong while opening GarvaRio.");
                _desktop?.Shutdown(1);
            }
        };
        // The lifetime's main window must point at the window that is actually open;
        // OpenMainWindowAsync later replaces it with the main window.
        if (_desktop is not null) _desktop.MainWindow = login;
        login.Show();
        Program.Log("login window shown");
    }

    private async System.Threading.Tasks.Task OpenMainWindowAsync(LoginViewModel loginVm)
    {
        var services = DesktopServices.Services;
        var session = services.GetRequiredService<IUserSession>();
        // An unresolved id falls back to "unknown", but the guard gets the raw value, which may be
        // null.
        session.CurrentUserId = loginVm.ResolvedUserId ?? "unknown";
        session.CurrentUserDisplayName = loginVm.ResolvedDisplayName;
        Program.Log($"signed in user={session.CurrentUserId}");
        _accessGuard?.RememberSubject(loginVm.ResolvedUserId);

        // A session that validated before sign-in still stands — check
        // once more now that the subject is known.
        if (await _accessGuard!.CheckAsync(loginVm.ResolvedUserId) ==
            AccessCheckResult.Removed)
        {
            await WipeAndQuitAsync(main: null);
            return;
        }

        await LegacyOutboxImporter.ImportPendingCacheMessagesAsync(
            services.GetRequiredService<IOutboxStore>(),
            session.CurrentUserId,
            log: m => Program.Log(m));

        // Gate the sign-in — company deactivation refuses,
        // read-only restricts.
        var gate = await services.GetRequiredService<PortalRegistrationGate>()
            .EvaluateAsync();
        if (!gate.Allowed)
        {
            await MessageDialog.ShowAsync(
                "GarvaRio", gate.FailureMessage ?? "Sign-in was refused.");
            _desktop?.Shutdown(0);
            return;
        }
        // The status is assumed to be set whenever Allowed is true. A null here throws, and the
        // catch in ShowLogin turns that into an error dialog and exit code 1.
        var status = gate.Status!;
        session.SetRegistrationStatus(status.IsRegistered, status.IsActive,
            status.EffectiveAccessLevel, status.ReadOnlyUntil);
        var features = services.GetRequiredService<FeatureAccessService>();
        await features.RefreshAsync();
        // Subscribed on every call; the discard means a failed refresh is never awaited here.
        services.GetRequiredService<IChatService>().FeaturesChanged +=
            () => _ = features.RefreshAsync();

        // Listen for incoming calls once per sign-in — the orchestrator
        // shows the ringing window on whichever screen it is on.
        services.GetRequiredService<IncomingCallOrchestrator>();

        // Answer requests from people joining group chats.
        services.GetRequiredService<MacJoinRequestOrchestrator>();

        // Meeting notices (starting-soon reminder, cancellation)
        // reach the user as macOS notifications.
        services.GetRequiredService<Core.Services.MeetingToastOrchestrator>();

        // Team and group messages arrive as macOS notices.
        services.GetRequiredService<TeamInboxNoticeService>().Start();

        // Send bug reports prepared on the previous run, and
        // write a restart breadcrumb in case this run crashes too.
        services.GetRequiredService<SupportBackgroundSender>().Start();

        var main = new MainWindow { DataContext = services.GetRequiredService<MainWindowViewModel>() };
        if (_desktop is not null)
        {
            _desktop.MainWindow = main;
            // One real window open from here on; explicit shutdown only
            // (quit / menu-bar Quit / idle-lock rejection).
            _desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }
        main.Show();
        Program.Log("main window shown");

        // The update check starts with the chat; its banner sits above the messages.
        services.GetRequiredService<MainWindowViewModel>().ChatVm.UpdateBar.Start();

        SetUpMenuBar(main, services.GetRequiredService<IDesktopPreferences>());

        // Listen for the wake phrase once sign-in is done.
        services.GetService<GarvaRio.Core.ViewModels.VoiceAssistantViewModel>()?
            .UpdateWakeListeningAsync();

        // Ask once for permission to show notifications.
        MacNative.RequestNotifications();

        // The orchestrator announced a removal (admin removed
        // the member, or the company deleted the account) — erase now
        // even if the periodic check has not noticed yet.
        AccessRemovedSignal.Raised += () => Avalonia.Threading.Dispatcher.UIThread.Post(
            async () => await WipeAndQuitAsync(main));

        // The running app re-checks account existence
        // periodically.
        _accessTimer = new Avalonia.Threading.DispatcherTimer { Interval = AccessGuard.CheckInterval };
        // The handler is async void through the timer, so an exception in RecheckAccessAsync is
        // not caught here.
        _accessTimer.Tick += async (_, _) => await RecheckAccessAsync(main);
        _accessTimer.Start();
    }

    /// <summary>The periodic re-check; token renewal is the
    /// second, independent pass.</summary>
    private async System.Threading.Tasks.Task RecheckAccessAsync(Window main)
    {
        var subject = DesktopServices.Services.GetService<IUserSession>()?.CurrentUserId;
        var result = await _accessGuard!.CheckAsync(subject);
        if (result == AccessCheckResult.Removed)
        {
            await WipeAndQuitAsync(main);
        }
        else if (result == AccessCheckResult.Unreachable &&
                 _accessGuard.IsOfflineTooLong(DateTime.UtcNow))
        {
            // The chats are not reopened past this point; the app quits.
            _accessTimer?.Stop();
            // The window is hidden before the dialog so chats are not visible while the notice is
            // shown.
            main.Hide();
            await MessageDialog.ShowAsync(
                "Connect to the internet",
                "Connect to the internet to keep using Telnotor. For security, " +
                "stored chats are hidden after 24 hours without a connection.");
            _quitting = true;
            _desktop?.Shutdown(0);
        }
    }

    /// <summary>Erase local data, then stop — logging out is
    /// implied, so the next start lands on the login window.</summary>
    private async System.Threading.Tasks.Task WipeAndQuitAsync(Window? main)
    {
        // Only the first caller proceeds; the signal handler, the timer tick and a sign-in check
        // can all report a removal, and a second wipe or dialog must not start. The flag is never
        // reset, since the app shuts down afterwards.
        if (Interlocked.Exchange(ref _wipeStarted, 1) != 0) return;
        _accessTimer?.Stop();
        Program.Log("[Access] access removed by the company — erasing local data");
        main?.Hide();
        try
        {
            var chat = DesktopServices.Services.GetService<IChatService>();
            if (chat is not null) await chat.DisconnectAsync();
        }
        catch (Exception ex)
        {
            // The wipe goes ahead even if disconnecting failed.
            Program.Log($"[Access] disconnect failed: {ex.GetType().Name}");
        }
        // The wipe runs after the disconnect attempt whether or not the disconnect succeeded; a
        // failed disconnect is only logged.
        await _accessGuard!.WipeAsync("Chat", "Mac", Environment.MachineName);
        await MessageDialog.ShowAsync(
            "Access removed",
            "Your access to Telnotor has been removed by your company. " +
            "Company chats and files were erased from this device.");
        // Set before Shutdown so the Closing handler does not cancel the close and hide the window
        // into the menu bar instead.
        _quitting = true;
        _desktop?.Shutdown(0);
    }

    /// <summary>After five minutes without keyboard or mouse input
    /// with the app OPEN, the lock screen returns (checked every 30 s).
    /// Never over a live call; a rejected unlock quits.</summary>
    private void StartIdleLock(MainWindow main, Action showMain, Action quit)
    {
        // Tunnel routing sees the input before child controls can mark it handled, so any movement
        // or keypress anywhere in the window resets the idle clock.
        main.AddHandler(Avalonia.Input.InputElement.PointerMovedEvent,
            (_, _) => _lastInputUtc = DateTime.UtcNow,
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
        main.AddHandler(Avalonia.Input.InputElement.KeyDownEvent,
            (_, _) => _lastInputUtc = DateTime.UtcNow,
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        timer.Tick += async (_, _) =>
        {
            // The timer ticks every 30 s, so the lock appears between 5:00 and 5:30 after the last
            // input, e.g. input at 0:00 locks at the first tick at or after 5:00.
            if (_lockShowing ||
                DateTime.UtcNow - _lastInputUtc < TimeSpan.FromMinutes(5))
                return;
            var services = DesktopServices.Services;
            if (services.GetRequiredService<ICallStateService>().IsCallActive)
                return;  // never lock over a live call
            var appLock = services.GetRequiredService<AppLockService>();
            if (!await appLock.IsEnabledAsync()) return;
            _lockShowing = true;
            // A window that was hidden to the menu bar stays hidden after unlock; only a visible
            // one is shown again.
            var wasVisible = main.IsVisible;
            main.Hide();
            var ok = await LockScreenWindow.PromptAsync(appLock);
            _lockShowing = false;
            // Resetting after the prompt keeps the next tick from locking again immediately.
            _lastInputUtc = DateTime.UtcNow;
            if (!ok) { quit(); return; }
            if (wasVisible) showMain();
        };
        timer.Start();
    }

    private void SetUpMenuBar(MainWindow main, IDesktopPreferences prefs)
    {
        var menu = new NativeMenu();
        var open = new NativeMenuItem("Open GarvaRio");
        open.Click += (_, _) => ShowMain();
        var quit = new NativeMenuItem("Quit GarvaRio");
        quit.Click += (_, _) => Quit();
        menu.Items.Add(open);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(quit);

        try
        {
            // A failure to load the icon or create the tray item is logged, and the app runs
            // without a menu-bar item.
            var tray = new TrayIcon
            {
                // The menu-bar item uses the Landing page's
                // round mark, like the windows do.
                Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://GarvaRio.Desktop/Assets/iconpng.png"))),
                ToolTipText = "GarvaRio",
                Menu = menu,
                IsVisible = true
            };
            tray.Clicked += (_, _) => ShowMain();
            TrayIcon.SetIcons(this, new TrayIcons { tray });
        }
        catch (Exception ex)
        {
            Program.Log($"[Menu bar] icon unavailable: {ex.Message}");
        }

        // Closing the main window keeps the app — and the incoming-call
        // listener — alive, so calls still ring through.
        main.Closing += (_, e) =>
        {
            // When the user has chosen to keep running in the menu bar, closing only hides the
            // window; an explicit quit or a wipe closes it for real.
            if (!_quitting && prefs.KeepRunningInTray)
            {
                e.Cancel = true;
                main.Hide();
            }
            else
            {
                _quitting = true;
                _desktop?.Shutdown();
            }
        };

        // Locked after five minutes without input (open app only).
        StartIdleLock(main, ShowMain, Quit);

        if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatable)
            activatable.Activated += (_, e) =>
            {
                // Clicking the Dock icon with no window visible sends Reopen; this brings the
                // hidden main window back.
                if (e.Kind == ActivationKind.Reopen) ShowMain();
            };

        return;

        void ShowMain()
        {
            // With the idle lock showing, the Dock icon must not
            // re-expose the app — unlock through the lock screen first.
            if (_lockShowing) return;
            main.Show();
            main.WindowState = WindowState.Normal;
            main.Activate();
        }
        void Quit()
        {
            _quitting = true;
            _desktop?.Shutdown();
        }
    }
}
