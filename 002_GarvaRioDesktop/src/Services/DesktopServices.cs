/*
 * Sets up the macOS desktop client before any service is used. It installs the at-rest field
 * encryption key, loads appsettings.json, pushes the API base URL into static fields, then
 * registers every platform and Core service and builds the provider. Most registrations are
 * singletons. Per-window view models are transient. Registration factories run lazily on first
 * resolution, so they read the static Configuration and Services properties at that later time.
 * Configure must run before Services is read. Until then Services is null.
 */
using System;
using System.Runtime.InteropServices;
using IdentityModel.OidcClient.Browser;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Telnotor.Identity.Client;
using Telnotor.Identity.Client.Wpf;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Services;
using GarvaRio.Core.Support;
using GarvaRio.Core.Updates;
using GarvaRio.Core.Security;
using GarvaRio.Core.ViewModels;
using GarvaRio.Core.Voice;
using GarvaRio.Desktop.Views;
using GarvaRio.WPF.Security;
using GarvaRio.WPF.Services;

namespace GarvaRio.Desktop.Services;

/// <summary>
/// Composition root for the desktop client: wires the shared Core services
/// and ViewModels to the macOS / Avalonia implementations of the
/// platform abstractions and builds the DI container.
/// </summary>
public static class DesktopServices
{
    /// <summary>
    /// Null until the end of Configure. The voice action resolver dereferences it only when
    /// invoked, by which point it has been assigned.
    /// </summary>
    public static IServiceProvider? Services { get; private set; }

    /// <summary>The desktop app configuration (appsettings.json).</summary>
    public static IConfiguration? Configuration { get; private set; }

    /// <summary>
    /// Built once when the class is first touched. OS description and architecture come from
    /// RuntimeInformation at that moment. The same instance is handed to AddChatSupport.
    /// </summary>
    public static SupportDeviceInfo SupportDevice { get; } = new()
    {
        Product = "chat",
        AppVersion = AppVersion.Display,
        Platform = "mac",
        OsVersion = RuntimeInformation.OSDescription,
        DeviceModel = $"Mac ({RuntimeInformation.OSArchitecture})",
    };

    /// <summary>
    /// Each call creates a new container and replaces Services. Singletons held from an earlier
    /// container are not shared with the new one.
    /// </summary>
    public static void Configure()
    {
        // At-rest field encryption key. A rotated key forces a one-time
        // rebuild of the local cache.
        FieldCipher.Configure(MacCacheKey.Load(out var keyRotated));
        // The rebuild is flagged before the container exists, so no registered service has been
        // resolved and could have opened the local database yet.
        if (keyRotated)
        {
            GarvaRio.Core.Data.LocalChatDbContext.RequireRebuild();
        }

        // With optional set, a missing file gives an empty configuration, and every key lookup
        // below returns null. Since reloadOnChange is false, edits to the file take effect only
        // after the next Configure.
        Configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .Build();

        // A missing or whitespace-only value leaves the existing static URLs of both types
        // unchanged. When present, both are set together so the chat service and message models
        // use the same base.
        var apiBaseUrl = Configuration["ApiBaseUrl"];
        if (!string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            SignalRChatService.ApiBaseUrl = apiBaseUrl;
            Telnotor.Common.Models.ChatMessage.ApiBaseUrl = apiBaseUrl;
        }

        var services = new ServiceCollection();

        // Supplies the ILogger<T> instances requested by TelnotorAuthClient and LoginViewModel. It
        // is separate from the ILoggerService below.
        services.AddLogging();
        // The app's own logger abstraction, consumed by the portal, filing, photo and update
        // services.
        services.AddSingleton<ILoggerService>(_ => new AppLogger("GarvaRio.Mac"));

        services.AddSingleton<IDialogService, AvaloniaDialogService>();
        services.AddSingleton<IDispatcherService, AvaloniaDispatcherService>();
        services.AddSingleton<IThemeService, AvaloniaThemeService>();
        services.AddSingleton<IFileService, AvaloniaFileService>();
        services.AddSingleton<IUserSession, WPF.Services.UserSession>();
        services.AddSingleton<IAppLockStore, FileAppLockStore>();
        // The lockout callback catches any exception from the erase and writes only its message
        // through Program.Log. A failed erase therefore does not propagate out of AppLockService.
        services.AddSingleton(sp => new AppLockService(
            sp.GetRequiredService<IAppLockStore>(),
            async () =>
            {
                // Lockout: erase this device's cached data.
                try { await MacAccessGuard.Create(string.Empty).EraseForLockoutAsync(); }
                catch (Exception ex) { Program.Log("[AppLock] local data erase failed: " + ex.Message); }
            }));
        services.AddSingleton<IAudioService, MacAudioService>();
        services.AddSingleton<IDesktopPreferences, MacDesktopPreferences>();
        // Profile preferences synced with the portal.
        services.AddSingleton<IProfilePreferencesService>(sp =>
            new ProfilePreferencesService(sp.GetRequiredService<IAccessTokenProvider>()));
        services.AddSingleton<INotificationService, MacNotificationService>();
        // Call signaling/acceptance is shared with WPF because it is pure SignalR/HTTP state.
        services.AddSingleton<ICallService, SignalRCallService>();
        services.AddSingleton<ILiveKitService, LiveKitService>();
        services.AddSingleton<ILiveKitCallLauncher, AvaloniaCallLauncher>();
        services.AddSingleton<ILiveKitCallService, LiveKitCallService>();
        services.AddSingleton<IMeetingService, MeetingService>();
        services.AddSingleton<IChatGuestService, ChatGuestService>();
        services.AddSingleton<ICallHistoryService, CallHistoryService>();
        // These three are registered by concrete type with no interface, so they can only be
        // resolved as these exact classes.
        services.AddSingleton<IncomingCallOrchestrator>();
        services.AddSingleton<MacJoinRequestOrchestrator>(); // room knocking
        services.AddSingleton<MeetingToastOrchestrator>();
        services.AddSingleton<ITeamInboxPreferences, MacTeamInboxPreferences>();
        services.AddSingleton<ITeamInboxNotifier, MacTeamInboxNotifier>();
        services.AddSingleton<TeamInboxNoticeService>();

        // Binds the Identity section when first resolved. Keys absent from the file keep the
        // options' default values. The null-forgiving operator relies on Configuration having been
        // assigned earlier in Configure.
        services.AddSingleton<RnIdentityOptions>(sp =>
        {
            var opts = new RnIdentityOptions();
            Configuration!.GetSection("Identity").Bind(opts);
            return opts;
        });

        // Storage behind the TelnotorAuthClient registered next.
        services.AddSingleton<ITokenStore, FileTokenStore>();

        // OIDC browser session — opens the system browser and listens on a
        // loopback redirect.
        services.AddSingleton<LoopbackSystemBrowser>(_ => new LoopbackSystemBrowser("GarvaRio"));

        // The loopback browser is resolved twice here, but it is a singleton, so the RedirectUri
        // passed in belongs to the same listener that receives the redirect.
        services.AddSingleton(sp => new TelnotorAuthClient(
            sp.GetRequiredService<RnIdentityOptions>(),
            sp.GetRequiredService<ITokenStore>(),
            sp.GetRequiredService<LoopbackSystemBrowser>(),
            sp.GetRequiredService<ILogger<TelnotorAuthClient>>(),
            sp.GetRequiredService<LoopbackSystemBrowser>().RedirectUri));

        // This provider feeds bearer tokens to the profile preferences, portal, filing, photo and
        // speech-to-text registrations.
        services.AddSingleton<IAccessTokenProvider, TelnotorAuthAccessTokenProvider>();

        // A missing PortalApiUrl is passed on as an empty string rather than null.
        services.AddSingleton(sp => new PortalApiService(
            Configuration["PortalApiUrl"] ?? string.Empty,
            sp.GetRequiredService<IAccessTokenProvider>(),
            sp.GetRequiredService<ILoggerService>()));

        // Paid-chat registration gate.
        services.AddSingleton(sp => new PortalRegistrationGate(sp.GetRequiredService<PortalApiService>()));
        // Depends on the PortalApiService singleton, so portal calls and feature checks share one
        // client.
        services.AddSingleton(sp => new GarvaRio.Core.Services.FeatureAccessService(
            sp.GetRequiredService<PortalApiService>(),
            sp.GetRequiredService<ILoggerService>()));

        // One filing client, shared by every transient AskTelnotorViewModel and
        // FileMeetingViewModel.
        services.AddSingleton(sp => new GarvaRio.Core.Records.MeetingFilingClient(
            sp.GetRequiredService<IAccessTokenProvider>(),
            sp.GetRequiredService<ILoggerService>()));
        // Per-window viewmodel — each window gets its own instance.
        services.AddTransient<AskTelnotorViewModel>(sp =>
            new AskTelnotorViewModel(
                sp.GetRequiredService<PortalApiService>(),
                sp.GetRequiredService<GarvaRio.Core.Records.MeetingFilingClient>(),
                sp.GetRequiredService<FeatureAccessService>(),
                sp.GetRequiredService<IDispatcherService>()));
        // One instance per window alongside AskTelnotorViewModel.
        services.AddTransient<FileMeetingViewModel>(sp =>
            new FileMeetingViewModel(
                sp.GetRequiredService<GarvaRio.Core.Records.MeetingFilingClient>(),
                sp.GetRequiredService<PortalApiService>(),
                sp.GetRequiredService<FeatureAccessService>(),
                sp.GetRequiredService<IDispatcherService>(),
                sp.GetRequiredService<ILoggerService>()));

        // Profile photos, cache-first.
        services.AddSingleton(sp => new IdentityPhotoApiService(
            Configuration["Identity:Authority"] ?? string.Empty,
            sp.GetRequiredService<IAccessTokenProvider>(),
            sp.GetRequiredService<ILoggerService>()));
        // PhotoCacheService takes its store and the IdentityPhotoApiService through constructor
        // injection.
        services.AddSingleton<IPhotoCacheStore, WpfPhotoCacheStore>();
        services.AddSingleton<PhotoCacheService>();

        // Registered before AddChatSupport, so the support registrations can depend on it.
        services.AddSingleton<ISupportAttachmentSource, MacSupportAttachmentSource>();

        // Contact Support ticket client.
        GarvaRio.Core.Support.SupportServiceCollectionExtensions.AddChatSupport(
            services, SupportDevice);

        // The single chat instance is shared by the voice action service, ActiveCallsStore and the
        // rest of the app.
        services.AddSingleton<IChatService, SignalRChatService>();
        services.AddSingleton<ILocalDatabaseService, LocalDatabaseService>();
        services.AddSingleton<IConnectivityService, WPF.Services.WpfConnectivityService>();
        services.AddSingleton<IUserDialogService, AvaloniaUserDialogService>();
        services.AddSingleton<IAppLifecycleService, MacAppLifecycleService>();
        services.AddSingleton<ILocalDataEraser, MacLocalDataEraser>();

        // The logger, local database and dispatcher are resolved with GetService and may be null.
        // Only TelnotorAuthClient is required. Each resolution creates a new LoginViewModel.
        services.AddTransient(sp => new LoginViewModel(
            sp.GetRequiredService<TelnotorAuthClient>(),
            sp.GetService<ILogger<LoginViewModel>>(),
            sp.GetService<ILocalDatabaseService>(),
            Configuration,
            sp.GetService<IDispatcherService>()));

        // Pending (unsent) messages queued while offline.
        services.AddSingleton<IOutboxStore>(_ => new OutboxStore(
            System.IO.Path.Combine(
                System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.LocalApplicationData),
                "Telnotor",
                "outbox.db")));

        // UpdateCheckService is built from this platform and the app logger.
        services.AddSingleton<IUpdatePlatform, WPF.Services.DesktopUpdatePlatform>();
        services.AddSingleton(sp => new UpdateCheckService(
            sp.GetRequiredService<IUpdatePlatform>(),
            sp.GetRequiredService<ILoggerService>()));
        services.AddSingleton<UpdateBannerViewModel>();
        // ChatViewModel and CallViewModel are shared application-wide. MessageSearchViewModel is
        // transient, so each resolution starts with fresh search state.
        services.AddSingleton<ChatViewModel>();
        services.AddTransient<MessageSearchViewModel>();
        services.AddSingleton<CallViewModel>();

        // Voice Assistant — macOS audio capture, speech output and preferences.
        services.AddSingleton<IVoiceAudioCapture, MacVoiceCapture>();
        services.AddSingleton<ITextToSpeechService, MacTextToSpeech>();
        services.AddSingleton<IVoicePreferences, MacVoicePreferences>();
        services.AddSingleton<ICallStateService, MacCallState>();
        // The resolver lambda lets the voice action service look up services by Type at run time.
        // GetService returns null for types that were never registered.
        services.AddSingleton<IChatVoiceActionService>(sp =>
            new ChatVoiceActionService(
                sp.GetRequiredService<IChatService>(),
                sp.GetRequiredService<IUserSession>(),
                sp.GetRequiredService<IDialogService>(),
                type => Services!.GetService(type),
                openCalendar: () =>
                {
                    // Posting queues the work on Avalonia's UI thread, so openCalendar can be
                    // called from any thread.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        // A new calendar window is created on every call. Earlier ones are not
                        // reused.
                        var window = new CalendarWindow();
                        var mainWindow = MacPaths.MainWindow;
                        // The window is owned by the main window only when that window exists and
                        // is visible. Otherwise it opens without an owner.
                        if (mainWindow is { IsVisible: true })
                            window.Show(mainWindow);
                        else
                            window.Show();
                    });
                }));
        // Falls back to the built-in gateway address when AiGatewayUrl is absent.
        services.AddSingleton<ISpeechToTextProvider>(sp => new GatewaySpeechToTextProvider(
            sp.GetRequiredService<IAccessTokenProvider>(),
            Configuration["AiGatewayUrl"] ?? "https://ai.telnotor.com"));
        // Detector and wake-word warnings go straight to Serilog's static logger, not through
        // ILoggerService.
        services.AddSingleton<IVoiceActivityDetector>(_ => new LazyVoiceActivityDetector(
            message => Serilog.Log.Warning("[Voice] " + message)));
        // Resolved through its constructor, so its dependencies must be registered above, such as
        // the capture, text-to-speech and speech providers.
        services.AddSingleton<VoiceSessionManager>();
        services.AddSingleton<WakeWordMonitor>(sp => new WakeWordMonitor(
            sp.GetRequiredService<IVoiceAudioCapture>(),
            message => Serilog.Log.Warning("[Wake] " + message)));
        services.AddSingleton<VoiceAssistantViewModel>();

        // The ActiveCallsStore singleton is shared with MainWindowViewModel.
        services.AddSingleton(sp => ActiveCallsStore.For(sp.GetRequiredService<IChatService>()));

        // The ActiveCallsStore passed here is the singleton registered just above, so this view
        // model sees the same active calls as the store's other users.
        services.AddSingleton<MainWindowViewModel>(sp => new MainWindowViewModel(
            sp.GetRequiredService<ChatViewModel>(),
            sp.GetRequiredService<CallViewModel>(),
            sp.GetRequiredService<ILiveKitCallService>(),
            sp.GetRequiredService<ILiveKitCallLauncher>(),
            sp.GetRequiredService<ILiveKitService>(),
            sp.GetRequiredService<IUserSession>(),
            sp.GetRequiredService<IUserDialogService>(),
            sp.GetRequiredService<IAudioService>(),
            sp.GetRequiredService<IDispatcherService>(),
            sp.GetRequiredService<IConnectivityService>(),
            sp.GetRequiredService<VoiceAssistantViewModel>(),
            sp.GetRequiredService<ActiveCallsStore>(),
            sp.GetRequiredService<IMeetingService>()));

        // Nothing is validated when the provider is built. A missing dependency surfaces only when
        // a factory or constructor first asks for it.
        Services = services.BuildServiceProvider();
    }
}
