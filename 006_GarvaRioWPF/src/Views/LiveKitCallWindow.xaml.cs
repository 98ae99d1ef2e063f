/*
 * Runs one call in a WPF window whose user interface is an HTML page hosted in WebView2. On load
 * the page is written to a local folder and served through a virtual host; only that origin may
 * post messages, receive media permissions or stay navigated. The page sends JSON messages
 * carrying an "action" field, and each is routed to a handler that calls the chat service, the
 * call service or the server's HTTP API, then answers through PostToJs. Chat-service events travel
 * the other way into the page. A Breakout swaps the session and reloads the page, and OnClosed
 * removes every subscription and reports leaving at most once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Telnotor.Common.enums;
using Telnotor.Common.Models;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Calls;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Services;
using GarvaRio.Core.ViewModels;
using GarvaRio.WPF.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace GarvaRio.WPF.Views;

/// <summary>
/// Call window. The call page is hosted in a WebView2; this side grants the media permissions
/// and bridges the page's messages to the native services.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763.0")]
public partial class LiveKitCallWindow : Window
{
    // Current call session. A Breakout swaps this (and the page) to the helper room.
    private LiveKitSessionResponse _session;
    // Room registered with ThisDeviceCalls while this window is open.
    private string? _thisDeviceRoom;
    /// <summary>
    /// Makes sure leaving the room is reported only once. CALL_ENDED and OnClosed both check and
    /// set it, and MoveToRoom clears it for the new room.
    /// </summary>
    private bool _leaveReported;
    /// <summary>
    /// Chat service used to send messages from the call and to receive chat, recording, MoM and
    /// reconnect events. The handlers are attached in the constructor and removed in OnClosed.
    /// </summary>
    private readonly IChatService _chatService;
    /// <summary>
    /// Stays null when no IDispatcherService is registered, so every use is null-conditional.
    /// </summary>
    private readonly MeetingLobbyViewModel? _lobby;
    private readonly IUserSession _userSession;
    private readonly ILiveKitCallService _callService;
    private readonly IAccessTokenProvider _tokenProvider;
    /// <summary>
    /// Resolved from the global service provider and may be null. When null, no feature flags are
    /// pushed and remote control reports that it cannot be given.
    /// </summary>
    private readonly FeatureAccessService? _features;
    /// <summary>
    /// Replaced on each Breakout because the host is bound to one room name. It gets the first
    /// chance to handle every page message.
    /// </summary>
    private Services.RemoteControl.RemoteControlHost? _remoteControl;
    /// <summary>Presentation isolation - makes this window the only one visible on the whole screen; released in OnClosed.</summary>
    private Services.RemoteControl.WindowFullScreen? _fullScreen;
    /// <summary>
    /// Egress id of the recording this window started. It is non-null only between a successful
    /// start and a stop, and OnClosed stops the recording when it is still set.
    /// </summary>
    private string? _currentEgressId;
    /// <summary>
    /// File name of the last recording this window started. It is kept after the recording stops,
    /// so the call report can still link to it.
    /// </summary>
    private string? _lastFileName;
    private string? _meetingId; // Results Center meeting linked for meeting intelligence
    /// <summary>
    /// Set once in the constructor by ParseRoomName from the first session's room name. It decides
    /// whether chat goes to a group or to a direct conversation.
    /// </summary>
    private readonly bool _isGroup;
    private readonly string? _groupId;
    private readonly string? _conversationId; // DM conversation key
    private readonly string? _otherUserId;    // DM counter-party for SendDirectMessage

    // Live (mid-call) transcript over a transcription WebSocket. Separate from recording.
    private ClientWebSocket? _liveTranscriptWs;
    /// <summary>
    /// Cleared together with _sttStartedUtc by EndSttSessionAsync. Its presence means a billed
    /// session is still open.
    /// </summary>
    private string? _sttSessionId;          // STT billing session (Transcribe page)
    private DateTimeOffset? _sttStartedUtc;
    /// <summary>
    /// Cancels the read loop and any pending send. It is created per transcription session and
    /// disposed by StopLiveTranscriptAsync.
    /// </summary>
    private CancellationTokenSource? _liveTranscriptCts;
    // Only one send may be pending on the live transcript socket at a time.
    private readonly SemaphoreSlim _liveTranscriptSendLock = new SemaphoreSlim(1, 1);
    // ----------------------------------------------------------
    // Page origin: the call page is a real file in a folder served through a virtual host
    // (app.telnotor.local) rather than a data: URL, which gives the page a normal origin.
    private const string CallPageOrigin = "https://app.telnotor.local/";
    // Path of call.html on disk; removed once the page has loaded.
    private string? _callPagePath;

    /// <summary>
    /// The room is registered with ThisDeviceCalls before anything else. OnClosed later unregisters
    /// that same initial room name, even after a Breakout.
    /// </summary>
    public LiveKitCallWindow(LiveKitSessionResponse session, IChatService chatService, IUserSession userSession, ILiveKitCallService callService, IAccessTokenProvider tokenProvider)
    {
        _session = session;
        _thisDeviceRoom = session.RoomName;
        ThisDeviceCalls.Opened(_thisDeviceRoom);
        _chatService = chatService;
        _userSession = userSession;
        _callService = callService;
        _tokenProvider = tokenProvider;
        // Null when the service provider is not built or has no FeatureAccessService. The later
        // code checks for null before every use.
        _features = AppServices.Services?.GetService(typeof(FeatureAccessService)) as FeatureAccessService;

        // Parse room name to determine call type and IDs
        ParseRoomName(session.RoomName, userSession.CurrentUserId, out _isGroup, out _groupId, out _conversationId, out _otherUserId);
        
        InitializeComponent();
        
        Loaded += OnLoaded;
        Closed += OnClosed;

        if (AppServices.Services?.GetService(typeof(IDispatcherService)) is IDispatcherService dispatcher)
        {
            // The lobby bar gets a view model only when a dispatcher service is available.
            // Otherwise the bar keeps no DataContext.
            _lobby = new MeetingLobbyViewModel(chatService, dispatcher, session.RoomName);
            LobbyBar.DataContext = _lobby;
            // Not awaited, so the constructor does not wait for the first lobby refresh to finish.
            _ = _lobby.RefreshAsync();
        }

        _chatService.GroupMessageReceived += OnGroupMessageReceived;
        _chatService.MessageReceived += OnDirectMessageReceived;
        _chatService.RecordingStatusChanged += OnRemoteRecordingStatusChanged;

        // MoM runs server-side, so a result can arrive at any time while this window is open.
        _chatService.MomResultReceived += OnMomResult;

        // A hub reconnect could have missed the all-clear, leaving the banner up across a finished recording.
        _chatService.Reconnected += OnHubReconnectedSyncRecordingState;

        // Group calls: subscribe to acceptance events. Flips this window from ringing to active when
        // any group member accepts. Unsubscribed in OnClosed to avoid leaking into later calls.
        if (_isGroup)
        {
            // Only group calls listen for acceptance. A direct call has no other members to flip
            // it from ringing to active.
            _callService.CallAccepted += OnCallAccepted;
        }
    }
    /// <summary>
    /// Splits a room name into the call type and the chat routing keys. Every output starts at
    /// false or null, and a name that matches neither prefix leaves them that way. The method only
    /// recognizes the "rnchat-group-" and "rnchat-dm-" prefixes.
    /// </summary>
    private static void ParseRoomName(string roomName, string currentUserId, out bool isGroup, out string? groupId, out string? conversationId, out string? otherUserId)
    {
        isGroup = false;
        groupId = null;
        conversationId = null;
        otherUserId = null;

        if (string.IsNullOrEmpty(roomName)) return;

        // The group prefix is 13 characters long. Everything after it is taken as the group id
        // without any validation, and an empty remainder gives an empty group id.
        if (roomName.StartsWith("rnchat-group-", StringComparison.Ordinal))
        {
            isGroup = true;
            // rnchat-group-{GUID}
            groupId = roomName.Substring("rnchat-group-".Length);
        }
        else if (roomName.StartsWith("rnchat-dm-", StringComparison.Ordinal))
        {
            // rnchat-dm-{USER1_GUID}-{USER2_GUID}
            // GUIDs are 36 chars each (standard format with hyphens), separated by a single "-".
            const int GuidLen = 36;
            const int SepLen = 1; // literal "-"
            var prefixLen = "rnchat-dm-".Length;
            // With a 10-character prefix, a valid direct-message name is exactly 10 + 36 + 1 + 36
            // = 83 characters long. Any other length leaves conversationId and otherUserId null,
            // which turns off chat for the call.
            if (roomName.Length != prefixLen + GuidLen + SepLen + GuidLen) return;

            var u1 = roomName.Substring(prefixLen, GuidLen);
            var u2 = roomName.Substring(prefixLen + GuidLen + SepLen, GuidLen);

            // The conversation key joins the two ids in room-name order with "_". It must match
            // ChatMessage.ConversationId, because OnDirectMessageReceived compares the two.
            conversationId = u1 + "_" + u2;
            // If the current user is the first id, the counterpart is the second id; otherwise it
            // is the first. The comparison ignores case. If the current user is neither id, u1 is
            // picked.
            otherUserId = string.Equals(u1, currentUserId, StringComparison.OrdinalIgnoreCase) ? u2 : u1;
        }
    }

    /// <summary>
    /// async void: every failure is caught below, shown in an error dialog, and ends with the
    /// window closing.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Serilog.Log.Information("[LiveKit] Call window opened: room={RoomName} identity={Identity} name={Name} isGroup={IsGroup} callId={CallId}",
            _session.RoomName, _session.ParticipantIdentity, _session.ParticipantName, _isGroup, _session.CallId);
        try
        {
            // Serve the Call page from a real file in a folder mapped to a virtual host. See CallPageOrigin.
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Telnotor", "WebAssets");
            // CreateDirectory already succeeds when the folder exists, so this check only skips a
            // call that would do nothing.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            var path = Path.Combine(folder, "call.html");
            // The path is remembered so DeleteCallPage can remove the file after load, and
            // MoveToRoom can write it again for a Breakout.
            _callPagePath = path;
            // The whole page, with this session's connection details, is written to disk on every
            // open and overwrites any earlier call.html.
            File.WriteAllText(path, BuildHtml(_session), Encoding.UTF8);

            // Browser switches for the call: local candidate IPs are not hidden behind mDNS,
            // WebRTC uses only the default public interface, media may autoplay without a gesture,
            // and timers and rendering are not throttled while the window is hidden or in the
            // background.
            var options = new CoreWebView2EnvironmentOptions(
                "--disable-features=WebRtcHideLocalIpsWithMdns "
                + "--autoplay-policy=no-user-gesture-required "
                + "--force-webrtc-ip-handling-policy=default_public_interface_only "
                + "--disable-background-timer-throttling "
                + "--disable-backgrounding-occluded-windows "
                + "--disable-renderer-backgrounding");

            // Dedicated user data folder for the call browser.
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Telnotor", "WebView2");
            // The environment and user data folder must be fixed before EnsureCoreWebView2Async.
            // Once a control is initialized, it cannot switch to another environment.
            var browserEnv = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
            await CallBrowser.EnsureCoreWebView2Async(browserEnv);

            // The mapping serves every file in the WebAssets folder, including custom-bg.jpg saved
            // by SAVE_CUSTOM_BG, under the call page origin.
            CallBrowser.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "app.telnotor.local", folder, CoreWebView2HostResourceAccessKind.Allow);

            // Media permissions for the page; denied for any other page.
            CallBrowser.CoreWebView2.PermissionRequested += OnPermissionRequested;
            // The page closes itself via window.close() (Leave button).
            CallBrowser.CoreWebView2.WindowCloseRequested += OnWindowCloseRequested;
            // Developer tools are turned off, so the page's script and messages cannot be
            // inspected from inside the window.
            CallBrowser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            CallBrowser.CoreWebView2.Settings.IsStatusBarEnabled = true;

            // Nothing off the call page may navigate anywhere or open as a second window.
            CallBrowser.CoreWebView2.NavigationStarting += OnNavigationStarting;
            // Popups are cancelled and handed to OpenInBrowser, which only ever opens http and
            // https links externally.
            CallBrowser.CoreWebView2.NewWindowRequested += OnNewWindowRequested;

            // Data message bridge: page → native events.
            CallBrowser.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            // The remote control host is created after the message handler is attached but before
            // the page loads, so it exists before the first page message can arrive.
            _remoteControl = NewRemoteControl();

            // NavigationCompleted deletes call.html, pushes the feature flags and syncs the
            // recording state after each page load, including the reload caused by a Breakout.
            CallBrowser.CoreWebView2.NavigationCompleted += OnNavigationCompleted;

            // Capability changes push a fresh payload, so an open window reflects a new purchase
            // without being rebuilt.
            if (_features != null)
            {
                _features.FeaturesChanged += PushFeatureFlags;
            }

            // Setting Source starts the load of call.html. Message handling only matters from then
            // on, and the page's messages must pass IsCallPage.
            CallBrowser.Source = new Uri($"{CallPageOrigin}call.html");
            Activate();
        }
        catch (Exception ex)
        {
            // Any failure in environment creation, file writes or navigation ends up here. Closing
            // afterwards runs OnClosed, which deletes call.html and removes this room from
            // ThisDeviceCalls.
            Serilog.Log.Error(ex, "[LiveKit] OnLoaded failed for room {RoomName}", _session.RoomName);
            var dialog = new RichDialogWindow(
                "RNChat Call",
                "Failed to start call window:\n" + ex.Message,
                DialogType.Error)
            { Owner = this };
            dialog.ShowDialog();
            // Close raises Closed, so OnClosed's cleanup runs even though the page never loaded.
            Close();
        }
    }
    // ----------------------------------------------------------
    // Page messages
    // ----------------------------------------------------------
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // The origin is checked before anything is parsed. A message from any page other than the
        // call page is logged and dropped.
        if (!IsCallPage(args.Source))
        {
            Serilog.Log.Warning("[LiveKit] ignored a message from an unexpected page");
            return;
        }
        // TryGetWebMessageAsString returns null for non-string messages. Anything that throws
        // before the try block escapes this async void handler.
        var msg = args.TryGetWebMessageAsString();

        // Plain strings that do not start with "{" are the page's log lines. They are written to
        // the app log and never acted on.
        if (!msg.StartsWith("{"))
        {
            Serilog.Log.Information("[LiveKit JS] room={RoomName} identity={Identity} msg={Msg}",
                _session.RoomName, _session.ParticipantIdentity, msg);
            return;
        }

        try
        {
            // JSON that does not parse, or that lacks "action" or an expected property, throws
            // inside this try. It is logged as a failed page message, and the page gets no reply.
            using var doc = JsonDocument.Parse(msg);
            var root = doc.RootElement;
            var action = root.GetProperty("action").GetString() ?? "";

            // Remote control messages are handled by the host, and a true return ends the routing.
            // Every other action falls through to the chain below.
            if (_remoteControl?.HandlePageMessage(action, root) == true)
            {
                return;
            }
            if (action == "BREAKOUT")
            {
                await HandleBreakoutAsync(root);
            }
            else if (action == "TOGGLE_RECORDING")
            {
                // GetBoolean throws when requestedState is missing or not a boolean, and the outer
                // catch only logs it.
                var requestedState = root.GetProperty("requestedState").GetBoolean();
                await HandleRecordingLifecycleAsync(requestedState);
            }
            else if (action == "SEND_CHAT_MESSAGE")
            {
                var chatContent = root.GetProperty("text").GetString() ?? "";
                if (!string.IsNullOrWhiteSpace(chatContent))
                {
                    // Text that is empty or only whitespace is dropped; anything else is trimmed
                    // before sending.
                    await SendChatMessageAsync(chatContent.Trim());
                }
            }
            else if (action == "MOVED_AWAY")
            {
                // The call moved to another device: mark the room so leaving here does not end it there.
                _callService.MarkMovedAway(_session.RoomName);

                // Close the window after a short delay.
                _ = System.Threading.Tasks.Task.Delay(3500).ContinueWith(_ => Dispatcher.BeginInvoke(Close));
            }
            else if (action == "CALL_ENDED")
            {
                // The report is sent before Close, and it also sets _leaveReported, so OnClosed
                // does not report the leave a second time.
                await HandleCallEndedAsync(root);
                Close();
            }
            else if (action == "WINDOW_FULLSCREEN")
            {
                // Presentation isolation: this window covers the whole screen, including the taskbar area.
                _fullScreen ??= new Services.RemoteControl.WindowFullScreen(this);
                // Only a JSON true turns full screen on. A missing "on", false or any other value
                // turns it off, and the helper is created lazily on first use.
                _fullScreen.Set(root.TryGetProperty("on", out var fsOn) && fsOn.ValueKind == JsonValueKind.True);
            }
            else if (action == "OPEN_ADD_PEOPLE")
            {
                // The candidate list comes back to the page asynchronously as a CANDIDATE_USERS
                // message.
                await HandleOpenAddPeopleAsync();
            }
            else if (action == "INVITE_USER")
            {
                var targetUserId = root.GetProperty("userId").GetString() ?? "";
                if (!string.IsNullOrWhiteSpace(targetUserId))
                {
                    await HandleInviteUserAsync(targetUserId);
                }
            }
            else if (action == "REMOVE_PARTICIPANT")
            {
                var identity = root.GetProperty("identity").GetString() ?? "";
                if (!string.IsNullOrWhiteSpace(identity))
                {
                    await HandleRemoveParticipantAsync(identity);
                }
            }
            else if (action == "GENERATE_MOM")
            {
                var fileName = root.GetProperty("fileName").GetString() ?? "";
                // A missing language is sent as "unknown". A present but null value also becomes
                // "unknown".
                var language = root.TryGetProperty("language", out var lg) ? lg.GetString() ?? "unknown" : "unknown";
                await HandleGenerateMomAsync(fileName, language);
            }
            else if (action == "MI_LOAD")
            {
                await HandleMeetingIntelligenceLoadAsync();
            }
            else if (action == "MI_ASK")
            {
                var question = root.TryGetProperty("question", out var q) ? q.GetString() ?? "" : "";
                if (!string.IsNullOrWhiteSpace(question))
                    await HandleMeetingIntelligenceAskAsync(question);
            }
            else if (action == "START_LIVE_TRANSCRIPT")
            {
                var language = root.TryGetProperty("language", out var lang) ? lang.GetString() ?? "unknown" : "unknown";
                // Starting always tears down any existing transcription first (see
                // HandleStartLiveTranscriptAsync), so repeated starts never leave two sockets
                // open.
                await HandleStartLiveTranscriptAsync(language);
            }
            else if (action == "AUDIO_CHUNK")
            {
                var base64Audio = root.TryGetProperty("base64", out var b64) ? b64.GetString() ?? "" : "";
                if (!string.IsNullOrEmpty(base64Audio))
                    await HandleAudioChunkAsync(base64Audio);
            }
            else if (action == "STOP_LIVE_TRANSCRIPT")
            {
                // Stopping also reports the billed duration to the server through
                // EndSttSessionAsync.
                await StopLiveTranscriptAsync();
            }
            else if (action == "SAVE_CUSTOM_BG")
            {
                // Persist the picked background next to call.html so the page can load it again.
                var data = root.TryGetProperty("base64", out var b64) ? b64.GetString() ?? "" : "";
                // Each save overwrites the same custom-bg.jpg, so only the most recent background
                // is kept.
                if (!string.IsNullOrEmpty(data))
                {
                    // Own folder under %LOCALAPPDATA%, same as call.html.
                    try
                    {
                        var folder = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Telnotor", "WebAssets");
                        Directory.CreateDirectory(folder);
                        // Invalid base64 throws FormatException here, and the inner catch logs it
                        // without failing the rest of the message.
                        File.WriteAllBytes(Path.Combine(folder, "custom-bg.jpg"), Convert.FromBase64String(data));
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning(ex, "[LiveKit] Custom background save failed");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[LiveKit] page message handling failed");
        }
    }

    /// <summary>
    /// Builds the list the page uses to add people: every user except the current one, each marked
    /// as already in the group or not. For a direct call the member set stays empty, so every
    /// candidate has inGroup false.
    /// </summary>
    private async Task HandleOpenAddPeopleAsync()
    {
        try
        {
            var allUsers = await _chatService.GetAllUsersAsync(_userSession.CurrentUserId);
            var groupMemberIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_isGroup && _groupId != null)
            {
                var members = await _chatService.GetGroupMembersAsync(_groupId);
                foreach (var m in members)
                {
                    // Ids go into the set as strings, and the set ignores case when Contains
                    // checks the string form of each user id.
                    groupMemberIds.Add(m.Id.ToString());
                }
            }

            // The current user is removed by case-insensitive id comparison. A user without a
            // display name is shown by id.
            var candidates = allUsers
                .Where(u => !string.Equals(
                    u.Id.ToString(), _userSession.CurrentUserId, StringComparison.OrdinalIgnoreCase))
                .Select(u => new
                {
                    userId = u.Id.ToString(),
                    displayName = u.DisplayName ?? u.Id.ToString(),
                    inGroup = groupMemberIds.Contains(u.Id.ToString())
                })
                .ToList();

            var json = JsonSerializer.Serialize(new { action = "CANDIDATE_USERS", users = candidates });
            // The post is made on the UI thread, and it does nothing if the browser core is gone
            // by then.
            Dispatcher.Invoke(() =>
            {
                CallBrowser.CoreWebView2?.PostWebMessageAsString(json);
            });
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[AddPeople] failed to load users");
        }
    }

    /// <summary>
    /// Invites need the id of the ringing call. Calls opened without one report a failure to the
    /// page at once, and the server is never contacted.
    /// </summary>
    private async Task HandleInviteUserAsync(string targetUserId)
    {
        if (string.IsNullOrEmpty(_session.CallId))
        {
            PostToJs(new
            {
                action = "INVITE_RESULT",
                ok = false,
                message = "This call cannot add people (no call id)."
            });
            return;
        }

        var inviteStatus = await _callService.InviteToExistingCallAsync(
            _session.CallId,
            targetUserId,
            _session.RoomName,
            _session.StartWithVideo);

        var ok = inviteStatus == "ok";
        // Maps the server status to a message for the page. Only "ok" counts as success, and any
        // status not listed, including null, reads as "call info not found".
        var message = inviteStatus switch
        {
            "ok" => "Ringing...",
            "offline" => "Could not invite: user is offline.",
            "already_in_call" => "Could not invite: user is already in this call.",
            _ => "Could not invite: call info not found."
        };

        PostToJs(new
        {
            action = "INVITE_RESULT",
            ok,
            message
        });
    }

    /// <summary>
    /// Only failure is reported to the page. A successful removal posts nothing here.
    /// </summary>
    private async Task HandleRemoveParticipantAsync(string identity)
    {
        // No client-side pre-check: the server authorizes the removal.
        var removed = await _callService.RemoveParticipantAsync(_session.RoomName, identity);
        if (!removed)
        {
            PostToJs(new
            {
                action = "REMOVE_RESULT",
                ok = false,
                identity,
                message = "Could not remove participant."
            });
        }
    }

    /// <summary>
    /// Pushes the account's current capability levels into the page. Re-run whenever they
    /// change, so the page follows without the window being rebuilt.
    /// </summary>
    private void PushFeatureFlags()
    {
        // With no feature service the page never gets a FEATURES message and keeps whatever
        // defaults it has.
        if (_features == null)
        {
            return;
        }
        // Each capability goes to the page as its ToString name, together with an upgrade hint
        // computed from the same level.
        PostToJs(new
        {
            action = "FEATURES",
            capability = _features.Recording.ToString(),
            transcription = _features.Transcription.ToString(),
            mom = _features.Mom.ToString(),
            hint = GarvaRio.Core.Services.FeatureAccessService.UpgradeHint(_features.Recording),
            transcriptionHint = GarvaRio.Core.Services.FeatureAccessService.UpgradeHint(_features.Transcription),
            momHint = GarvaRio.Core.Services.FeatureAccessService.UpgradeHint(_features.Mom),
            captions = _features.LiveCaptions.ToString(),
            captionsHint = GarvaRio.Core.Services.FeatureAccessService.UpgradeHint(_features.LiveCaptions)
        });
    }

    /// <summary>Both the initial build and a Breakout move create one; only the room differs.</summary>
    private Services.RemoteControl.RemoteControlHost NewRemoteControl()
    {
        // The capability check and the HttpClient factory are passed as delegates, so each use
        // reads the current feature state and builds a new authorized client with a 10-second
        // timeout.
        return new Services.RemoteControl.RemoteControlHost(
            _session.RoomName,
            () => _features?.CanGiveRemoteControl == true,
            () => new System.Net.Http.HttpClient(new BearerTokenHandler(_tokenProvider, new System.Net.Http.HttpClientHandler())) { Timeout = TimeSpan.FromSeconds(10) },
            GarvaRio.Core.Services.SignalRChatService.ApiBaseUrl,
            PostToJs,
            null); // Windows has no native frame capturer
    }

    // ----------------------------------------------------------
    // Breakout rooms. The native side owns the tokens and the disconnect/reconnect — the page
    // only ever sees finished sessions.
    // ----------------------------------------------------------
    private async Task HandleBreakoutAsync(System.Text.Json.JsonElement root)
    {
        // BreakoutBridge returns either a new session to move to or a reply for the page. When it
        // returns neither, nothing is posted.
        var outcome = await GarvaRio.Core.Calls.BreakoutBridge.HandleAsync(
            _callService, _session, root);
        if (outcome.NewSession is { } next)
        {
            MoveToRoom(next);
        }
        else if (outcome.Reply is { } reply)
        {
            PostToJs(reply);
        }
    }

    /// <summary>
    /// Leaves the current room and joins the given session. Recording is room-egress-bound,
    /// so it stays where it is; the banner/chat/captions follow the new room.
    /// </summary>
    private void MoveToRoom(LiveKitSessionResponse next)
    {
        // Navigate the page too, not just the session: the embedded page's connection and UI
        // are otherwise bound to the room it loaded with.
        Dispatcher.Invoke(() =>
        {
            // Runs on the UI thread, so swapping the session, the remote control host and the page
            // cannot interleave with UI-thread message handling.
            Serilog.Log.Information("[Breakout] moving from {From} to {To}", _session.RoomName, next.RoomName);
            _session = next;
            // The new room has not been left yet.
            _leaveReported = false;

            // New session ⇒ new remote control host for the new room.
            try
            {
                // Disposal errors from the old host are ignored, so the move to the new room
                // always goes ahead.
                _remoteControl?.Dispose();
            }
            catch
            {
            }
            _remoteControl = NewRemoteControl();

            // The page is rewritten with the new session and reloaded. DeleteCallPage removed the
            // file but left _callPagePath set, which is what allows the rewrite here.
            if (_callPagePath != null && CallBrowser.CoreWebView2 != null)
            {
                File.WriteAllText(_callPagePath, BuildHtml(next), Encoding.UTF8);
                // The tick count makes the query string differ on every move, so the URL never
                // equals the one loaded now. It still starts with CallPageOrigin, so IsCallPage
                // accepts it.
                CallBrowser.CoreWebView2.Navigate(CallPageOrigin + "call.html?room=" + DateTime.UtcNow.Ticks);
            }
        });
    }

    /// <summary>
    /// Sends any payload to the page as a JSON string on the UI thread. It does nothing when the
    /// browser core is gone, and every exception, including serialization errors, is swallowed.
    /// </summary>
    private void PostToJs(object payload)
    {
        try
        {
            var json = JsonSerializer.Serialize(payload);
            Dispatcher.Invoke(() => CallBrowser.CoreWebView2?.PostWebMessageAsString(json));
        }
        catch
        {
        }
    }

    /// <summary>Triggers server-side MoM. Result arrives later as a MomResult event.</summary>
    private async Task HandleGenerateMomAsync(string fileName, string language)
    {
        try
        {
            var apiRoot = GarvaRio.Core.Services.SignalRChatService.ApiBaseUrl.TrimEnd('/');
            // A short-lived client per request, with the bearer token added by BearerTokenHandler.
            using var http = new HttpClient(new BearerTokenHandler(_tokenProvider))
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            var body = new StringContent(
                JsonSerializer.Serialize(new { fileName, language, recorderUserId = _session.ParticipantIdentity }),
                Encoding.UTF8,
                "application/json");

            // Only the request is made here. A successful generation is later delivered by the
            // MomResult hub event to OnMomResult.
            var resp = await http.PostAsync(apiRoot + "/api/LiveKit/recording/generate-mom", body);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync();
                // The server body is cut to its first 200 characters. For example, a 500 with a
                // 350-character body shows "Server 500:" followed by 200 characters.
                PostToJs(new
                {
                    action = "MOM_RESULT",
                    ok = false,
                    error = $"Server {(int)resp.StatusCode}: {(err.Length < 200 ? err : err[..200])}",
                });
            }
            // Success comes from the MomResult event.
        }
        catch (Exception ex)
        {
            PostToJs(new { action = "MOM_RESULT", ok = false, error = ex.Message });
        }
    }

    /// <summary>Loads the call's meeting intelligence (meetingId resolved from roomName). Read-only.</summary>
    private async Task HandleMeetingIntelligenceLoadAsync()
    {
        try
        {
            var apiRoot = GarvaRio.Core.Services.SignalRChatService.ApiBaseUrl.TrimEnd('/');
            using var http = new HttpClient(new BearerTokenHandler(_tokenProvider))
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            // Step one maps the room name to a saved meeting. A 404 is reported as noMeeting, so
            // the page can tell "not saved" apart from other failures, which report noMeeting
            // false.
            var byRoom = await http.GetAsync(
                apiRoot + "/api/meetings/by-room/" + Uri.EscapeDataString(_session.RoomName));
            if (!byRoom.IsSuccessStatusCode)
            {
                PostToJs(new { action = "MI_VIEW", ok = false, noMeeting = byRoom.StatusCode == System.Net.HttpStatusCode.NotFound });
                return;
            }

            string meetingId;
            using (var doc = JsonDocument.Parse(await byRoom.Content.ReadAsStringAsync()))
            {
                // GetProperty throws when meetingId is missing, and the catch reports the
                // exception message as the error.
                meetingId = doc.RootElement.GetProperty("meetingId").GetString();
            }
            if (string.IsNullOrWhiteSpace(meetingId))
            {
                PostToJs(new { action = "MI_VIEW", ok = false, noMeeting = true });
                return;
            }

            var view = await http.GetAsync(apiRoot + "/api/meetings/" + meetingId + "/intelligence");
            if (!view.IsSuccessStatusCode)
            {
                PostToJs(new { action = "MI_VIEW", ok = false, error = $"Server {(int)view.StatusCode}" });
                return;
            }

            // The meeting id is stored only after the intelligence view loads.
            // HandleMeetingIntelligenceAskAsync refuses to ask until then.
            _meetingId = meetingId;
            var json = await view.Content.ReadAsStringAsync();
            // The parsed JSON is embedded as-is under "data". The serializer writes a JsonElement
            // back out as its raw JSON.
            PostToJs(new { action = "MI_VIEW", ok = true, data = JsonDocument.Parse(json).RootElement });
        }
        catch (Exception ex)
        {
            PostToJs(new { action = "MI_VIEW", ok = false, error = ex.Message });
        }
    }

    /// <summary>Asks a question about the saved meeting.</summary>
    private async Task HandleMeetingIntelligenceAskAsync(string question)
    {
        // Questions need the meeting id resolved by an earlier MI_LOAD. Without it, an error is
        // posted and no request is made.
        if (string.IsNullOrWhiteSpace(_meetingId))
        {
            PostToJs(new { action = "MI_ANSWER", ok = false, error = "This meeting has not been saved yet." });
            return;
        }
        try
        {
            var apiRoot = GarvaRio.Core.Services.SignalRChatService.ApiBaseUrl.TrimEnd('/');
            // A two-minute timeout, longer than the other calls here, because answering a question
            // waits on the server.
            using var http = new HttpClient(new BearerTokenHandler(_tokenProvider))
            {
                Timeout = TimeSpan.FromMinutes(2)
            };

            var body = new StringContent(
                JsonSerializer.Serialize(new { question }),
                Encoding.UTF8,
                "application/json");

            var resp = await http.PostAsync(apiRoot + "/api/meetings/" + _meetingId + "/intelligence/ask", body);
            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                PostToJs(new
                {
                    action = "MI_ANSWER",
                    ok = false,
                    error = json.Length > 0 && json.Length < 300 ? json : $"Server {(int)resp.StatusCode}",
                });
                return;
            }

            PostToJs(new { action = "MI_ANSWER", ok = true, data = JsonDocument.Parse(json).RootElement });
        }
        catch (Exception ex)
        {
            PostToJs(new { action = "MI_ANSWER", ok = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Opens a transcription session on the server, connects its WebSocket and starts reading
    /// transcripts for the audio chunks sent by the page.
    /// </summary>
    private async Task HandleStartLiveTranscriptAsync(string language)
    {
        // Any previous socket is closed and its session billed before a new one starts, so only
        // one transcription session exists per window.
        await StopLiveTranscriptAsync();
        try
        {
            var apiRoot = GarvaRio.Core.Services.SignalRChatService.ApiBaseUrl.TrimEnd('/');
            // Access check and session open in one call; the connection details come from the server.
            using var http = new HttpClient(new BearerTokenHandler(_tokenProvider))
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
            var cfgResp = await http.GetAsync($"{apiRoot}/api/LiveKit/transcribe/session?language={Uri.EscapeDataString(language)}");
            if (!cfgResp.IsSuccessStatusCode)
            {
                // The refusal text shown to the page comes from LiveCaptionClient, and only the
                // status code is logged.
                var error = await LiveCaptionClient.DescribeRefusalAsync(cfgResp);
                Serilog.Log.Warning("[LiveTranscript] session refused: {Status}", (int)cfgResp.StatusCode);
                PostToJs(new { action = "LIVE_TRANSCRIPT_ERROR", message = error });

                // A 403 means this device no longer agrees with the server about the account's level,
                // so the features are read again.
                if (cfgResp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    _features?.RefreshAsync();
                }
                return;
            }

            string apiKey;
            string wsUrl;
            // No API key ⇒ relay path authenticated with the user's bearer token.
            bool viaRelay;
            using (var cfgDoc = JsonDocument.Parse(await cfgResp.Content.ReadAsStringAsync()))
            {
                // A missing or null apiKey becomes "", which chooses the relay path below. wsUrl
                // is required, and GetProperty throws if it is missing.
                apiKey = cfgDoc.RootElement.TryGetProperty("apiKey", out var ak) ? ak.GetString() ?? "" : "";
                wsUrl = cfgDoc.RootElement.GetProperty("wsUrl").GetString() ?? "";
                viaRelay = string.IsNullOrEmpty(apiKey);
                // "sessionId" is the STT billing id.
                _sttSessionId = cfgDoc.RootElement.TryGetProperty("sessionId", out var sid) ? sid.GetString() : null;
                // The start time is recorded once the session is open, and EndSttSessionAsync
                // bills the minutes from this point.
                _sttStartedUtc = DateTimeOffset.UtcNow;
            }

            _liveTranscriptCts = new CancellationTokenSource();
            _liveTranscriptWs = new ClientWebSocket();
            if (viaRelay)
            {
                // The relay authenticates with the user's access token. If no token is returned,
                // the socket connects with no Authorization header at all.
                var bearer = await _tokenProvider.GetAccessTokenAsync(_liveTranscriptCts.Token);
                if (!string.IsNullOrEmpty(bearer))
                {
                    _liveTranscriptWs.Options.SetRequestHeader("Authorization", "Bearer " + bearer);
                }
            }
            else
            {
                // The direct path sends the server-issued key as a request header instead of a
                // bearer token.
                _liveTranscriptWs.Options.SetRequestHeader("api-subscription-key", apiKey);
            }

            await _liveTranscriptWs.ConnectAsync(new Uri(wsUrl), _liveTranscriptCts.Token);

            Serilog.Log.Information("[LiveTranscript] connected via {Path} session={SessionId}",
                viaRelay ? "relay" : "direct", _sttSessionId);

            // Start listening to messages in a background task
            _ = Task.Run(() => LiveTranscriptReadLoopAsync(_liveTranscriptCts.Token));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("[LiveTranscript] connect failed: {Error}", ex.Message);
            PostToJs(new { action = "LIVE_TRANSCRIPT_ERROR", message = "Could not start live transcription." });
        }
    }

    private async Task HandleAudioChunkAsync(string base64Audio)
    {
        // Chunks are dropped unless the socket is open, including while a session is starting or
        // after StopLiveTranscriptAsync has cleared the field.
        if (_liveTranscriptWs?.State != WebSocketState.Open) return;

        try
        {
            // Each chunk goes as one text frame: a JSON object whose "audio" field holds the
            // page's base64 data, labelled as WAV at 16000 Hz.
            var payload = JsonSerializer.Serialize(new
            {
                audio = new
                {
                    data = base64Audio,
                    encoding = "audio/wav",
                    sample_rate = 16000
                }
            });

            var bytes = Encoding.UTF8.GetBytes(payload);
            // The lock holds each send until the previous one finishes, because a WebSocket allows
            // only one pending send at a time.
            await _liveTranscriptSendLock.WaitAsync();
            try
            {
                await _liveTranscriptWs.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _liveTranscriptCts?.Token ?? CancellationToken.None);
            }
            finally
            {
                _liveTranscriptSendLock.Release();
            }
        }
        catch
        {
            // Silently swallow so page loop doesn't stall
        }
    }

    private async Task LiveTranscriptReadLoopAsync(CancellationToken ct)
    {
        // Messages larger than the 16 KiB buffer are put together over several receives. For
        // example, a 40 KiB message takes three reads, of 16, 16 and 8 KiB, before EndOfMessage.
        var buffer = new byte[1024 * 16];
        var messageBytes = new System.IO.MemoryStream();

        // The loop reads the field each time round. Once StopLiveTranscriptAsync sets it to null,
        // the state check fails and the loop exits.
        while (!ct.IsCancellationRequested && _liveTranscriptWs?.State == WebSocketState.Open)
        {
            try
            {
                // The stream is reused across messages and truncated before each one, so leftover
                // bytes from a longer earlier message are never decoded.
                messageBytes.SetLength(0);
                WebSocketReceiveResult result;

                do
                {
                    result = await _liveTranscriptWs.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    // A close frame ends the loop at once, without posting anything to the page.
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;

                    messageBytes.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                // GetBuffer may be larger than the written data, so only the first Length bytes
                // are decoded.
                var json = Encoding.UTF8.GetString(messageBytes.GetBuffer(), 0, (int)messageBytes.Length);

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;

                // Only "data" messages with a transcript reach the page. Any other type except
                // "error" is ignored.
                if (type == "data" && root.TryGetProperty("data", out var payload) &&
                    payload.TryGetProperty("transcript", out var transcriptEl))
                {
                    var text = transcriptEl.GetString() ?? "";
                    // Empty transcripts are skipped with continue, which moves on to the next
                    // message instead of ending the loop.
                    if (string.IsNullOrWhiteSpace(text)) continue;

                    // Speaker = this call session's participant name.
                    var speakerName = _session.ParticipantName ?? "You";
                    Dispatcher.Invoke(() =>
                    {
                        PostToJs(new { action = "LIVE_TRANSCRIPT", text, speakerName, isLive = true });
                    });
                }
                else if (type == "error")
                {
                    var reason = root.TryGetProperty("error", out var e) ? e.GetString() : null;
                    // Server-side errors are logged and the loop keeps reading. Only transport or
                    // parse exceptions end it.
                    Serilog.Log.Warning("[LiveTranscript] Sarvam error: {Error}", reason ?? json);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
                // Any other failure, such as bad JSON, ends the loop quietly. After that no more
                // transcripts reach the page until transcription is started again.
                return;
            }
        }
    }

    private async Task StopLiveTranscriptAsync()
    {
        // The fields are taken and cleared before any await, so a concurrent chunk send or a
        // second stop sees null and does nothing.
        var cts = _liveTranscriptCts;
        var ws = _liveTranscriptWs;
        _liveTranscriptCts = null;
        _liveTranscriptWs = null;

        cts?.Cancel();
        if (ws != null)
        {
            try
            {
                // The close handshake has no cancellation token, and its failures are ignored. The
                // socket is disposed whatever happens.
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch { }
            ws.Dispose();
        }
        cts?.Dispose();

        // Billing is reported even when no socket existed. EndSttSessionAsync returns early when
        // no session id was recorded.
        await EndSttSessionAsync();
    }

    /// <summary>
    /// Tells the server the STT session closed so the account is billed the duration.
    /// Idempotent: the session can close again when the window shuts down.
    /// </summary>
    private async Task EndSttSessionAsync()
    {
        // Reading and clearing the fields before the request means a second call, for example from
        // OnClosed after a page STOP, finds nothing and sends nothing.
        var sessionId = _sttSessionId;
        var started = _sttStartedUtc;
        _sttSessionId = null;
        _sttStartedUtc = null;

        if (string.IsNullOrWhiteSpace(sessionId) || started == null)
        {
            return;
        }

        try
        {
            var apiRoot = GarvaRio.Core.Services.SignalRChatService.ApiBaseUrl.TrimEnd('/');
            using var http = new HttpClient(new BearerTokenHandler(_tokenProvider))
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
            // Fractional minutes are sent, so a 90-second session reports 1.5 minutes.
            var elapsed = DateTimeOffset.UtcNow - started.Value;
            var body = new StringContent(
                JsonSerializer.Serialize(new { sessionId, minutes = elapsed.TotalMinutes }),
                Encoding.UTF8,
                "application/json");
            // The response status is not checked; only exceptions are logged.
            await http.PostAsync(apiRoot + "/api/LiveKit/transcribe/session/end", body);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[LiveTranscript] session end not reported");
        }
    }

    /// <summary>
    /// Starts or stops the room's recording through the server API. A start stores the egress id
    /// and file name; a stop only happens when this window holds an egress id, and clears it.
    /// </summary>
    private async Task HandleRecordingLifecycleAsync(bool startRecording)
    {
        using var handler = new HttpClientHandler();
        using var http = new HttpClient(new BearerTokenHandler(_tokenProvider, handler)) { Timeout = TimeSpan.FromSeconds(30) };

        try
        {
            var apiRoot = GarvaRio.Core.Services.SignalRChatService.ApiBaseUrl.TrimEnd('/');
            var endpoint = $"{apiRoot}/api/LiveKit";

            // The server decides whether this room may start a recording.
            if (startRecording)
            {
                var recorderUserId = Uri.EscapeDataString(_userSession.CurrentUserId ?? "");
                // The current user is sent as the recorder. Null user ids or room names are sent
                // as empty strings.
                var response = await http.PostAsync($"{endpoint}/recording/start?roomName={Uri.EscapeDataString(_session.RoomName ?? "")}&recorderUserId={recorderUserId}", null);
                if (response.IsSuccessStatusCode)
                {
                    using var jsonDoc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                    var root = jsonDoc.RootElement;
                    // The egress id is needed for a later stop, and the file name for the
                    // recording link in the call-ended report.
                    _currentEgressId = root.GetProperty("egressId").GetString();
                    _lastFileName = root.GetProperty("fileName").GetString();

                    var successPayload = JsonSerializer.Serialize(
                        new { action = "RECORDING_INITIALIZED_EVENT", fileName = _lastFileName });
                    CallBrowser.CoreWebView2.PostWebMessageAsString(successPayload);
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    // Conflict ⇒ this room is already being recorded.
                    PostToJs(new { action = "RECORDING_ERROR", message = "This call is already being recorded." });
                }
                else
                {
                    // Status/body are logged so the cause of the failure is visible.
                    var body = await response.Content.ReadAsStringAsync();
                    Serilog.Log.Warning("[Recording] Start failed for room {Room}: {Status} {Body}", _session.RoomName, (int)response.StatusCode, body.Length > 200 ? body[..200] : body);
                    PostToJs(new { action = "RECORDING_ERROR", message = "Recording unavailable. The recorder service may be offline." });
                }
            }
            else
            {
                // Stop the recording this window started.
                if (!string.IsNullOrEmpty(_currentEgressId))
                {
                    // The room name is sent along with the egress id.
                    await http.PostAsync($"{endpoint}/recording/stop?egressId={Uri.EscapeDataString(_currentEgressId)}&roomName={Uri.EscapeDataString(_session.RoomName ?? "")}", null);
                    // The id is cleared after the stop request returns, whatever its status, so a
                    // second stop or the stop in OnClosed does not send it again.
                    _currentEgressId = null;
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Recording] API call failed");
            PostToJs(new { action = "RECORDING_ERROR", message = "Recording could not start (network/API error)." });
        }
    }

    private async Task SendChatMessageAsync(string text)
    {
        try
        {
            // Chat goes to the group for group calls and to the counterpart for direct calls. When
            // the room name did not parse, neither branch runs and the text is dropped.
            if (_isGroup && _groupId != null)
            {
                await _chatService.SendGroupMessageAsync(_userSession.CurrentUserId, _groupId, text);
            }
            else if (!_isGroup && _otherUserId != null)
            {
                await _chatService.SendDirectMessageAsync(_userSession.CurrentUserId, _otherUserId, text);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[LiveKit Chat] send failed");
        }
    }

    // CALL ENDED: post a call report into the call's chat.
    private async Task HandleCallEndedAsync(System.Text.Json.JsonElement root)
    {
        try
        {
            // Cancel the ringing for this call explicitly.
            if (!string.IsNullOrEmpty(_session.CallId))
            {
                // Not awaited, so sending the report does not wait on the cancel request.
                _ = _callService.CancelAsync(_session.CallId);
            }

            // Release the active-call claim before the messages below.
            if (!_leaveReported)
            {
                _leaveReported = true;
                // The leave call is not awaited. Setting the flag first keeps OnClosed from
                // reporting the same leave again.
                _callService.LeaveCallOnDeviceAsync(
                    _isGroup ? _groupId : null,
                    _session.RoomName,
                    _session.ParticipantIdentity);
            }

            // A missing duration counts as 0 seconds. GetInt32 throws if the value is not an
            // integer, and the catch then skips the report.
            var durationSec = root.TryGetProperty("durationSeconds", out var d) ? d.GetInt32() : 0;
            var participantNames = new List<string>();
            if (root.TryGetProperty("participantNames", out var pn) && pn.ValueKind == JsonValueKind.Array)
            {
                foreach (var n in pn.EnumerateArray())
                {
                    var s = n.GetString();
                    // Null or blank names are left out. An empty list drops the Participants
                    // clause entirely.
                    if (!string.IsNullOrWhiteSpace(s)) participantNames.Add(s);
                }
            }
            var notes = root.TryGetProperty("notes", out var nt) ? nt.GetString() ?? string.Empty : string.Empty;

            var duration = TimeSpan.FromSeconds(durationSec);

            // Compact call report; the recording link is raw text.
            var sb = new System.Text.StringBuilder();
            // Minutes are the truncated total and do not roll over into hours. 125 seconds reads
            // "02:05", and 3725 seconds reads "62:05".
            sb.Append($"[Call] Call ended - Duration {(int)duration.TotalMinutes:D2}:{duration.Seconds:D2}.");
            if (participantNames.Count > 0)
                sb.Append($" Participants: {string.Join(", ", participantNames)}.");
            if (!string.IsNullOrWhiteSpace(notes))
                sb.Append($"\n[Notes]\n{notes.Trim()}");
            if (!string.IsNullOrEmpty(_lastFileName))
                sb.Append($"\n[Recording] {GarvaRio.Core.Services.SignalRChatService.ApiBaseUrl.TrimEnd('/')}/api/LiveKit/recording/download?fileName={Uri.EscapeDataString(_lastFileName ?? "")}");

            var content = sb.ToString();

            // System report message type.
            const MessageType SystemType = MessageType.System;
            if (_isGroup && _groupId != null)
            {
                await _chatService.SendGroupMessageAsync(_userSession.CurrentUserId, _groupId, content, SystemType);
            }
            else if (!_isGroup && _otherUserId != null)
            {
                await _chatService.SendDirectMessageAsync(_userSession.CurrentUserId, _otherUserId, content, SystemType);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[LiveKit] CALL_ENDED handling failed");
        }
    }

    private void OnGroupMessageReceived(string groupId, ChatMessage message)
    {
        // Only messages for this window's group pass. Direct calls and other groups are ignored.
        if (!_isGroup || _groupId == null || !string.Equals(groupId, _groupId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // The current user's own messages are not echoed back into the page.
        if (string.Equals(message.SenderId.ToString(), _userSession.CurrentUserId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        PostChatMessageToJs(message);
    }

    private void OnDirectMessageReceived(ChatMessage message)
    {
        // Direct calls use the conversation key built by ParseRoomName. If it could not be built,
        // incoming messages are ignored.
        if (_isGroup || _conversationId == null)
        {
            return;
        }
        // The key comparison ignores case, matching how the GUID halves were compared when the key
        // was built.
        if (!string.Equals(message.ConversationId, _conversationId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        if (string.Equals(message.SenderId.ToString(), _userSession.CurrentUserId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        PostChatMessageToJs(message);
    }

    private void OnRemoteRecordingStatusChanged(bool isRecording, string egressId, string recorderUserId)
    {
        // isRemote lets the page tell its own recording apart from one started by another
        // participant. The comparison ignores case.
        var isRemote = !string.Equals(recorderUserId, _userSession.CurrentUserId, StringComparison.OrdinalIgnoreCase);
        _ = Dispatcher.InvokeAsync(() =>
        {
            PostToJs(new { action = "REMOTE_REC_STATE", isRecording, egressId, isRemote });
        });
    }

    /// <summary>Rejoining after an outage: pull the true room state, since all-clears sent meanwhile are lost.</summary>
    private void OnHubReconnectedSyncRecordingState() => _ = SyncRecordingStateAsync();

    /// <summary>
    /// Asks the chat service for the room's real recording state and posts it to the page as if it
    /// were a status event. It runs after a hub reconnect and after each page load.
    /// </summary>
    private async Task SyncRecordingStateAsync()
    {
        if (string.IsNullOrWhiteSpace(_session.RoomName))
        {
            return;
        }
        var status = await _chatService.GetRoomRecordingStatusAsync(_session.RoomName);
        // A null status, for example when the room cannot be queried, leaves the banner as it is.
        if (status is null)
        {
            return;
        }
        OnRemoteRecordingStatusChanged(status.IsRecording, status.EgressId, status.RecorderUserId);
    }

    private void OnMomResult(string userId, bool ok, string? mom, string? error)
    {
        // Only results for this call's participant identity.
        if (!string.Equals(userId, _session.ParticipantIdentity, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        if (ok)
        {
            // A null MoM is sent as an empty string. A failure without text is sent as "Generation
            // failed."
            _ = Dispatcher.InvokeAsync(() => PostToJs(new { action = "MOM_RESULT", ok = true, mom = mom ?? "" }));
            return;
        }
        _ = Dispatcher.InvokeAsync(() => PostToJs(new { action = "MOM_RESULT", ok = false, error = error ?? "Generation failed." }));
    }

    /// <summary>Posts a chat message to the call page.</summary>
    private void PostChatMessageToJs(ChatMessage message)
    {
        try
        {
            Dispatcher.Invoke(() =>
            {
                // Runs on the UI thread and does nothing once the browser core is gone, for
                // example during teardown.
                if (CallBrowser.CoreWebView2 == null) return;
                // The display name is preferred and the sender name is the fallback.
                var senderName = !string.IsNullOrEmpty(message.SenderDisplayName)
                    ? message.SenderDisplayName
                    : message.SenderName;
                var json = JsonSerializer.Serialize(new
                {
                    action = "CHAT_MESSAGE_EVENT",
                    senderName,
                    message = message.Content,
                    timestamp = message.Timestamp
                });
                CallBrowser.CoreWebView2.PostWebMessageAsString(json);
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fires when any group member accepts our ringing call. Posts PARTICIPANT_JOINING_EVENT to the
    /// page, which flips the call from ringing to active.
    /// </summary>
    private void OnCallAccepted(string callId, string userId, string displayName)
    {
        // Only acceptances of this window's own group call are passed on. Calls without an id
        // never match.
        if (!_isGroup || string.IsNullOrEmpty(_session.CallId) || callId != _session.CallId)
        {
            return;
        }

        Dispatcher.Invoke(() =>
        {
            if (CallBrowser.CoreWebView2 == null) return;
            var json = JsonSerializer.Serialize(new
            {
                action = "PARTICIPANT_JOINING_EVENT",
                name = displayName
            });
            CallBrowser.CoreWebView2.PostWebMessageAsString(json);
        });
    }

    /// <summary>
    /// A prefix match on the virtual-host origin, ignoring case. Any path or query under it, such
    /// as the Breakout reload URL, counts as the call page.
    /// </summary>
    private static bool IsCallPage(string? uri)
        => uri != null && uri.StartsWith(CallPageOrigin, StringComparison.OrdinalIgnoreCase);

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // about:blank is allowed because OnClosed navigates there to tear the session down.
        if (IsCallPage(e.Uri) || e.Uri == "about:blank") return; // our page, reload or teardown
        // A link clicked inside the call opens in the default browser; the navigation itself
        // always stays cancelled.
        e.Cancel = true;
        // The navigation is cancelled before the link is handed to the system browser, so the call
        // page stays loaded.
        OpenInBrowser(e.Uri);
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Handled without supplying a new window, so no second WebView window is created.
        e.Handled = true;
        OpenInBrowser(e.Uri);
    }

    private static void OpenInBrowser(string? uri)
    {
        // Only http(s) - never hand a file:/custom-protocol/script URL to the shell.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
            || parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp)
        {
            return;
        }
        try
        {
            // UseShellExecute opens the link with the user's default handler for http(s).
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(parsed.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[LiveKit] could not open a link in the default browser");
        }
    }

    private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Only the call page itself gets these permissions.
        if (!IsCallPage(e.Uri))
        {
            // Requests from any other origin are denied outright, whatever the kind.
            e.State = CoreWebView2PermissionState.Deny;
            return;
        }

        // Camera / mic / window management.
        if (e.PermissionKind == CoreWebView2PermissionKind.Camera ||
            e.PermissionKind == CoreWebView2PermissionKind.Microphone ||
            e.PermissionKind == CoreWebView2PermissionKind.WindowManagement)
        {
            // Only camera, microphone and window management are allowed. Every other permission
            // kind on the call page keeps the state WebView2 gives it.
            e.State = CoreWebView2PermissionState.Allow;
        }
    }

    // window.close() from the page (Leave button) → tear the host down natively.
    private void OnWindowCloseRequested(object? sender, object e) => Close();

    /// <summary>
    /// Tears down in order: removes call.html and the device registration, drops every event
    /// subscription, reports leaving if nothing has yet, stops recording and transcription,
    /// releases remote control and full screen, then blanks the page and detaches its handlers
    /// before disposing the control.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        // The file is removed first, outside the try, so it is deleted even if later cleanup
        // throws.
        DeleteCallPage();
        ThisDeviceCalls.Closed(_thisDeviceRoom);
        _thisDeviceRoom = null;
        _lobby?.Dispose();
        try
        {
            _chatService.GroupMessageReceived -= OnGroupMessageReceived;
            _chatService.MessageReceived -= OnDirectMessageReceived;
            _chatService.RecordingStatusChanged -= OnRemoteRecordingStatusChanged;
            _chatService.MomResultReceived -= OnMomResult;
            _chatService.Reconnected -= OnHubReconnectedSyncRecordingState;
            if (_isGroup)
            {
                _callService.CallAccepted -= OnCallAccepted;
            }

            // Covers closing without a CALL_ENDED message, such as the window being closed
            // directly or the page calling window.close().
            if (!_leaveReported)
            {
                _leaveReported = true;
                _callService.LeaveCallOnDeviceAsync(
                    _isGroup ? _groupId : null,
                    _session.RoomName,
                    _session.ParticipantIdentity);
            }

            if (!string.IsNullOrEmpty(_currentEgressId))
            {
                // Fire-and-forget stop of the recording this window started. The window does not
                // wait for the server.
                _ = HandleRecordingLifecycleAsync(false);
            }

            // Closes any live socket and reports the transcription minutes. It does nothing when
            // transcription was never started.
            _ = StopLiveTranscriptAsync();

            if (_features != null)
            {
                _features.FeaturesChanged -= PushFeatureFlags;
            }

            try
            {
                _remoteControl?.Dispose();
            }
            catch
            {
            }
            _remoteControl = null;
            // Restore the taskbar & release Topmost before the window disappears.
            try
            {
                // Turning full screen off here restores the rest of the screen, which the window
                // covered while presenting.
                _fullScreen?.Set(false);
            }
            catch
            {
            }

            if (CallBrowser.CoreWebView2 != null)
            {
                // Stop the LiveKit session cleanly, then detach the handlers.
                CallBrowser.CoreWebView2.Navigate("about:blank");
                CallBrowser.CoreWebView2.PermissionRequested -= OnPermissionRequested;
                CallBrowser.CoreWebView2.WindowCloseRequested -= OnWindowCloseRequested;
                CallBrowser.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                CallBrowser.CoreWebView2.NavigationStarting -= OnNavigationStarting;
                CallBrowser.CoreWebView2.NewWindowRequested -= OnNewWindowRequested;
                CallBrowser.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                // The folder mapping is removed so the closed control no longer serves the call
                // assets.
                CallBrowser.CoreWebView2.ClearVirtualHostNameToFolderMapping("app.telnotor.local");
            }
        }
        catch
        {
        }

        // Release the WebView2 host.
        try { CallBrowser.Dispose(); } catch { }
    }

    /// <summary>Removes call.html from disk.</summary>
    private void DeleteCallPage()
    {
        // Nothing is done before OnLoaded has set the path. Delete failures are logged by
        // exception type only.
        if (_callPagePath == null)
        {
            return;
        }
        try
        {
            if (File.Exists(_callPagePath))
            {
                File.Delete(_callPagePath);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("[LiveKit] could not delete call page: {Type}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Runs after every navigation, including Breakout reloads and the final about:blank. It
    /// deletes call.html each time and refreshes page state only after a successful load.
    /// </summary>
    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        if (!args.IsSuccess)
        {
            Serilog.Log.Warning("[LiveKit] call page failed to load: {Status}", args.WebErrorStatus);
        }

        // The file is deleted whether or not the load succeeded, because the page is only read
        // from disk while loading.
        DeleteCallPage();

        if (args.IsSuccess)
        {
            // Flags are pushed after each load, because a reloaded page starts over and knows none
            // of them.
            PushFeatureFlags();
        }

        // Sync the recording state once the page has loaded.
        if (args.IsSuccess)
            _ = SyncRecordingStateAsync();
    }

    private static string BuildHtml(LiveKitSessionResponse session)
    {
        var videoMirrored = true;
        try
        {
            // Mirroring defaults to true when no preferences service is available or reading it
            // throws.
            videoMirrored = AppServices.Services?.GetService<IDesktopPreferences>()?.MirrorMyVideo ?? true;
        }
        catch
        {
        }
        // The page is built for the "windows" platform with this session's details.
        return CallPageHtml.Build(session, videoMirrored, "windows");
    }
}
