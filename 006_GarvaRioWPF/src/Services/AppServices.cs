using System;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Records;

using GarvaRio.Core.Services;
using GarvaRio.Core.Support;
using GarvaRio.Core.Updates;

using GarvaRio.Core.ViewModels;
using GarvaRio.WPF.Views;
using GarvaRio.WPF.Security;

namespace GarvaRio.WPF.Services;

/// <summary>
/// Service locator for the WPF composition root. Dependency injection
/// wires every service here; views and view-models resolve its instances.
/// </summary>
public static class AppServices
{
    public static IServiceProvider Services { get; private set; } = default!;

    public static IConfiguration Configuration { get; private set; } = default!;



    /// <param name="overrides">Optional hook run last during container registration, for tests to swap in fakes.</param>
    /// <summary>
    /// Builds the whole object graph. <paramref name="overrides"/> is an optional last-chance hook that
    /// runs after the defaults are registered, so tests (or special hosts) can swap individual services.
    /// </summary>
    public static void Configure(Action<IServiceCollection>? overrides = null)
    {

        // Load the local data encryption key before ANY data-layer service is built.
        // If the key had to be regenerated, the local database is rebuilt.
        GarvaRio.Core.Security.FieldCipher.Configure(WpfCacheKey.Load(out bool keyHealedByRebuild));
        // The rebuild flag must be set before any data-layer service is resolved, since all of
        // them are built after this point.
        if (keyHealedByRebuild)
            GarvaRio.Core.Data.LocalChatDbContext.RequireRebuild();

        Configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile("appsettings.Production.json", optional: true)
            .Build();

        // Point the SignalR transport at the configured API host before any connection is opened.
        var configuredApiBase = Configuration["ApiBaseUrl"];
        // A blank or missing ApiBaseUrl leaves both static base URLs at whatever value they
        // already hold.
        if (!string.IsNullOrWhiteSpace(configuredApiBase))
        {
            SignalRChatService.ApiBaseUrl = configuredApiBase;
            // ChatMessage keeps its own copy of the base URL, so it is set alongside the transport
            // and both point at the same host.
            Telnotor.Common.Models.ChatMessage.ApiBaseUrl = configuredApiBase;
        }


        var services = new ServiceCollection();

        // --- 1. Infrastructure and platform services (Core in-place interfaces) ---
        services.AddLogging(b => b.AddDebug());
        services.AddSingleton<ILoggerService, AppLogger>();
        services.AddSingleton<IDialogService, WpfDialogService>();
        services.AddSingleton<IDispatcherService, WpfDispatcherService>();
        services.AddSingleton<IThemeService, WpfThemeService>();
        services.AddSingleton<IFileService, WpfFileService>();
        services.AddSingleton<IUserSession, UserSession>();



        // App lock - the DPAPI store for the PIN, plus the
        // lockout action (erasing local data).
        services.AddSingleton<GarvaRio.Core.Security.IAppLockStore, DpapiAppLockStore>();
        services.AddSingleton<GarvaRio.Core.Security.AppLockService>(sp =>
            new GarvaRio.Core.Security.AppLockService(
                sp.GetRequiredService<GarvaRio.Core.Security.IAppLockStore>(),
                onLockout: async () =>
                {
                    try
                    {
                        // Lockout erasure goes through a fresh guard built here, not through the
                        // container, so it can run without resolving other services.
                        await WpfAccessGuard.Create(string.Empty).EraseForLockoutAsync();
                    }
                    catch (Exception ex)
                    {
                        // The failure is only logged, so the lockout callback never throws back
                        // into AppLockService.
                        Serilog.Log.Warning(ex, "[AppLock] Local data erase failed");
                    } // The lock still applies even if erasing fails
                }));

        services.AddSingleton<IAudioService, WindowsAudioService>();
        // Remote control: the monitors and the controller's injected input (user32), read by RemoteControlHost.
        services.AddSingleton<IRemoteInputService, GarvaRio.WPF.Services.RemoteControl.WindowsRemoteInputService>();
        services.AddSingleton<IDesktopPreferences, WpfDesktopPreferences>();


        // The provider this service needs is registered further down; that is fine because the
        // factory only runs on first resolve, after the container is built.
        services.AddSingleton<IProfilePreferencesService>(sp =>
            new ProfilePreferencesService(
                sp.GetRequiredService<GarvaRio.Core.Auth.IAccessTokenProvider>()));
        services.AddSingleton<INotificationService, WindowsNotificationService>();
        services.AddSingleton<ICallService, SignalRCallService>();
        services.AddSingleton<ILiveKitService, LiveKitService>();
        services.AddSingleton<ILiveKitCallLauncher, LiveKitCallLauncher>();
        services.AddSingleton<ILiveKitCallService, LiveKitCallService>();
        services.AddSingleton<IMeetingService, MeetingService>();
        services.AddSingleton<IChatGuestService, ChatGuestService>();
        services.AddSingleton<ICallHistoryService, CallHistoryService>();
        services.AddSingleton<IncomingCallOrchestrator>();
        services.AddSingleton<JoinRequestOrchestrator>();
        services.AddSingleton<MeetingToastOrchestrator>();
        services.AddSingleton<ITeamInboxPreferences, WpfTeamInboxPreferences>();
        services.AddSingleton<ITeamInboxNotifier, WpfTeamInboxNotifier>();
        services.AddSingleton<TeamInboxNoticeService>();
        services.AddSingleton<TrayIconService>();



        // Identity options bound from configuration
        services.AddSingleton<Telnotor.Identity.Client.RnIdentityOptions>(sp =>
        {
            // Binding runs inside the factory, so the options reflect the configuration as it
            // stands on the first resolve, not at registration time.
            var options = new Telnotor.Identity.Client.RnIdentityOptions();
            Configuration.GetSection("Identity").Bind(options);
            return options;
        });

        // Token store (DPAPI) and the loopback browser used for sign-in
        services.AddSingleton<Telnotor.Identity.Client.ITokenStore>(_ => new Telnotor.Identity.Client.Wpf.DpapiTokenStore("RNChat"));
        // The auth client below reads RedirectUri from this same singleton, so the browser and the
        // redirect it listens on always match.
        services.AddSingleton<Telnotor.Identity.Client.Wpf.LoopbackSystemBrowser>(_ => new Telnotor.Identity.Client.Wpf.LoopbackSystemBrowser("GarvaRio"));

        // Inject auth
        services.AddSingleton<Telnotor.Identity.Client.TelnotorAuthClient>(sp =>
            new Telnotor.Identity.Client.TelnotorAuthClient(
                sp.GetRequiredService<Telnotor.Identity.Client.RnIdentityOptions>(),
                sp.GetRequiredService<Telnotor.Identity.Client.ITokenStore>(),
                sp.GetRequiredService<Telnotor.Identity.Client.Wpf.LoopbackSystemBrowser>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Telnotor.Identity.Client.TelnotorAuthClient>>(),
                sp.GetRequiredService<Telnotor.Identity.Client.Wpf.LoopbackSystemBrowser>().RedirectUri));

        // Access token source backed by the auth client, watching for session loss
        services.AddSingleton<GarvaRio.Core.Auth.SessionWatchingTokenProvider>(sp =>
            new GarvaRio.Core.Auth.SessionWatchingTokenProvider(
                new GarvaRio.WPF.Security.TelnotorAuthAccessTokenProvider(
                    sp.GetRequiredService<Telnotor.Identity.Client.TelnotorAuthClient>(),
                    sp.GetRequiredService<ILoggerService>()),
                msg => Serilog.Log.Warning("{Msg}", msg)));

        // SignalRChatService depends on IAccessTokenProvider - point that at this one.
        services.AddSingleton<GarvaRio.Core.Auth.IAccessTokenProvider>(sp =>
            sp.GetRequiredService<GarvaRio.Core.Auth.SessionWatchingTokenProvider>());

        // Portal HTTP services
        services.AddSingleton<PortalApiService>(sp => new PortalApiService(
            Configuration["PortalApiUrl"] ?? string.Empty,
            sp.GetRequiredService<GarvaRio.Core.Auth.IAccessTokenProvider>(),
            sp.GetRequiredService<ILoggerService>()));

        // The registration record is created once, when the gate is first resolved, and the gate
        // holds it for the life of the app.
        services.AddSingleton<GarvaRio.Core.Services.PortalRegistrationGate>(sp =>
            new GarvaRio.Core.Services.PortalRegistrationGate(
                sp.GetRequiredService<PortalApiService>(),
                WpfAccessGuard.CreateRegistrationRecord(),
                msg => Serilog.Log.Information("{Msg}", msg)));

        services.AddSingleton<GarvaRio.Core.Services.FeatureAccessService>(sp => new GarvaRio.Core.Services.FeatureAccessService(
            sp.GetRequiredService<PortalApiService>(),
            sp.GetRequiredService<ILoggerService>()));

        services.AddSingleton<GarvaRio.Core.Records.MeetingFilingClient>(sp => new GarvaRio.Core.Records.MeetingFilingClient(
            sp.GetRequiredService<GarvaRio.Core.Auth.IAccessTokenProvider>(),
            sp.GetRequiredService<ILoggerService>()));



        // Transient: each resolve gets a new view-model, while the portal, filing, feature and
        // dispatcher services it uses stay shared singletons.
        services.AddTransient<AskTelnotorViewModel>(sp => new AskTelnotorViewModel(
            sp.GetRequiredService<PortalApiService>(),
            sp.GetRequiredService<GarvaRio.Core.Records.MeetingFilingClient>(),
            sp.GetRequiredService<GarvaRio.Core.Services.FeatureAccessService>(),
            sp.GetRequiredService<IDispatcherService>()));

        services.AddTransient<FileMeetingViewModel>(sp => new FileMeetingViewModel(
            sp.GetRequiredService<GarvaRio.Core.Records.MeetingFilingClient>(),
            sp.GetRequiredService<PortalApiService>(),
            sp.GetRequiredService<GarvaRio.Core.Services.FeatureAccessService>(),
            sp.GetRequiredService<IDispatcherService>(),
            sp.GetRequiredService<ILoggerService>()));

        // Avatar calls go to the identity authority, not to the portal or chat API; a missing
        // Identity:Authority becomes an empty base URL here.
        services.AddSingleton<IdentityPhotoApiService>(sp => new IdentityPhotoApiService(
            Configuration["Identity:Authority"] ?? string.Empty, // serves the avatar endpoints
            sp.GetRequiredService<GarvaRio.Core.Auth.IAccessTokenProvider>(),
            sp.GetRequiredService<ILoggerService>()));

        services.AddSingleton<IPhotoCacheStore, WpfPhotoCacheStore>();
        services.AddSingleton<Core.Services.PhotoCacheService>();



        // Support - the WPF attachment source plus the shared support services for the desktop UI.
        services.AddSingleton<ISupportAttachmentSource, WpfSupportAttachmentSource>();
        // AddChatSupport registers the shared support services; the WPF attachment source is
        // registered just before it so those services can find it.
        GarvaRio.Core.Support.SupportServiceCollectionExtensions.AddChatSupport(
            services, SupportUi.Device);

        services.AddSingleton<IChatService, SignalRChatService>();
        services.AddSingleton<ILocalDatabaseService, LocalDatabaseService>();
        services.AddSingleton<IConnectivityService, WpfConnectivityService>();
        services.AddSingleton<Core.Services.IUserDialogService, UserDialogService>();
        services.AddSingleton<IAppLifecycleService, WpfAppLifecycleService>();
        services.AddSingleton<GarvaRio.Core.Interfaces.ILocalDataEraser, WpfLocalDataEraser>();

        // --- 3. ViewModels and state ---
        services.AddTransient<LoginViewModel>(sp => new LoginViewModel(
            sp.GetRequiredService<Telnotor.Identity.Client.TelnotorAuthClient>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<LoginViewModel>>(),
            sp.GetService<ILocalDatabaseService>(),
            Configuration,
            sp.GetService<IDispatcherService>()));
        // The outbox path is under local app data in a Telnotor folder, separate from the local
        // chat database.
        services.AddSingleton<IOutboxStore>(_ => new OutboxStore(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Telnotor", "outbox.db")));

        // App updater.
        services.AddSingleton<IUpdatePlatform, DesktopUpdatePlatform>();
        services.AddSingleton<UpdateCheckService>(sp => new UpdateCheckService(
            sp.GetRequiredService<IUpdatePlatform>(),
            sp.GetRequiredService<ILoggerService>()));
        // Singleton, so the update banner state is shared by every window that shows it.
        services.AddSingleton<UpdateBannerViewModel>();

        // Chat Vm
        services.AddSingleton<ChatViewModel>();
        // Transient, so each search window starts with its own empty state; the chat and call
        // view-models around it are shared singletons.
        services.AddTransient<MessageSearchViewModel>();
        services.AddSingleton<CallViewModel>();
        

        // --- Voice Assistant Platform wiring ---


        // 1. Mic & Context Adapters
        services.AddSingleton<GarvaRio.Core.Voice.IVoiceAudioCapture, WpfVoiceAudioCapture>();
        // These adapters are singletons, so every voice session shares one speech, preference and
        // call-state instance.
        services.AddSingleton<GarvaRio.Core.Voice.ITextToSpeechService, WpfTextToSpeechService>();
        services.AddSingleton<GarvaRio.Core.Voice.IVoicePreferences, WpfVoicePreferences>();
        services.AddSingleton<GarvaRio.Core.Voice.ICallStateService, WpfCallStateService>();

        // Voice actions against chat, session and dialogs
        services.AddSingleton<GarvaRio.Core.Voice.IChatVoiceActionService>(sp => new GarvaRio.Core.Voice.ChatVoiceActionService(
            sp.GetRequiredService<GarvaRio.Core.Interfaces.IChatService>(),
            sp.GetRequiredService<GarvaRio.Core.Interfaces.IUserSession>(),
            sp.GetRequiredService<GarvaRio.Core.Interfaces.IDialogService>(),




            // create-event looks up services at call time
            resolve: type => AppServices.Services.GetService(type),
            openCalendar: () => new GarvaRio.WPF.Views.CalendarWindow
            {
                Owner = System.Windows.Application.Current.MainWindow
            }.Show()));

        // 2. STT Provider via the AI gateway: audio goes to the server, which responds with text.
        services.AddSingleton<GarvaRio.Core.Voice.ISpeechToTextProvider>(sp =>
            new GarvaRio.Core.Voice.GatewaySpeechToTextProvider(
                sp.GetRequiredService<GarvaRio.Core.Auth.IAccessTokenProvider>(),
                Configuration["AiGatewayUrl"] ?? "https://ai.telnotor.example"));

        // 3. Voice activity detection (loaded lazily)
        services.AddSingleton<GarvaRio.Core.Voice.IVoiceActivityDetector>(_ =>
            new GarvaRio.Core.Voice.LazyVoiceActivityDetector(
                msg => Serilog.Log.Warning("[Voice] {Msg}", msg)));


        // 4. Session manager + wake word monitor
        services.AddSingleton<GarvaRio.Core.Voice.VoiceSessionManager>();

        // The warning logger goes through the constructor, while info is an optional property
        // set right after it is built.
        services.AddSingleton<GarvaRio.Core.Voice.WakeWordMonitor>(sp => new GarvaRio.Core.Voice.WakeWordMonitor(
            sp.GetRequiredService<GarvaRio.Core.Voice.IVoiceAudioCapture>(),
            msg => Serilog.Log.Warning("[Wake] {Msg}", msg))
        {
            LogInfo = msg => Serilog.Log.Information("[Wake] {Msg}", msg)
        });

        // 5. VoiceAssistantViewModel (Singleton so it survives across windows)
        services.AddSingleton<VoiceAssistantViewModel>();

        // Active calls store
        services.AddSingleton<GarvaRio.Core.Services.ActiveCallsStore>(sp =>
            GarvaRio.Core.Services.ActiveCallsStore.For(
                sp.GetRequiredService<GarvaRio.Core.Interfaces.IChatService>()));

        // The main window view-model is a singleton that pulls in the shared chat, call and voice
        // view-models, so every window sees the same state.
        services.AddSingleton<MainWindowViewModel>(sp => new MainWindowViewModel(
            sp.GetRequiredService<ChatViewModel>(),
            sp.GetRequiredService<CallViewModel>(),
            sp.GetRequiredService<ILiveKitCallService>(),
            sp.GetRequiredService<ILiveKitCallLauncher>(),
            sp.GetRequiredService<ILiveKitService>(),
            sp.GetRequiredService<IUserSession>(),
            sp.GetRequiredService<Core.Services.IUserDialogService>(),
            sp.GetRequiredService<IAudioService>(),
            sp.GetRequiredService<IDispatcherService>(),
            sp.GetRequiredService<IConnectivityService>(),
            sp.GetRequiredService<VoiceAssistantViewModel>(),
            sp.GetRequiredService<Core.Services.ActiveCallsStore>(),
            sp.GetRequiredService<IMeetingService>()));

        // Runs after every default registration, so a later AddSingleton in the hook wins when a
        // single instance is resolved; GetServices still returns both registrations.
        overrides?.Invoke(services);
        // Services stays unset until this line, so anything that reads AppServices.Services while
        // Configure is still running gets the default placeholder, not a provider.
        Services = services.BuildServiceProvider();
    }
}
