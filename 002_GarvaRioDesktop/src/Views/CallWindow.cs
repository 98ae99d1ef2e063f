using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Telnotor.Common.enums;
using Telnotor.Common.Models;
using GarvaRio.Core.Calls;
using GarvaRio.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using GarvaRio.Core.Services;
using GarvaRio.Core.ViewModels;
using GarvaRio.Desktop.Services;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// The native window the call page runs in.
/// The call page talks to Windows through <c>window.chrome.webview</c> — a Chromium object that
/// does not exist here. This window solves that with a shim that forwards onto the bridge
/// Avalonia's <c>NativeWebView</c> exposes (<c>window.invokeCSharpAction</c>), so the page itself
/// is unchanged and its Windows behaviour is unaffected.
/// </summary>
public sealed class CallWindow : Window
{
    /// <summary>Injected before any page script runs.</summary>
    internal const string BridgeShim = """
        <script>
        (function () {
          if (window.chrome && window.chrome.webview) return;
          var listeners = [];
          // Avalonia adds invokeCSharpAction only after the page has loaded (and that can fail), while the
          // call page talks from its first line. Anything that cannot go straight through waits in an
          // outbox the host collects with InvokeScript, so no message is lost either way.
          window.__mxOutbox = [];
          function send(m) {
            var s = (typeof m === 'string') ? m : JSON.stringify(m);
            try {
              if (typeof window.invokeCSharpAction === 'function') { window.invokeCSharpAction(s); return; }
              if (window.external && typeof window.external.invokeCSharpAction === 'function') { window.external.invokeCSharpAction(s); return; }
            } catch (e) { }
            window.__mxOutbox.push(s);
          }
          // WKWebView ignores window.close(); the page calls it after hanging up — tell the host instead.
          window.close = function () { send('{"action":"__WINDOW_CLOSE"}'); };
          window.chrome = window.chrome || {};
          window.chrome.webview = {
            postMessage: send,
            addEventListener: function (type, cb) { if (type === 'message') listeners.push(cb); },
            removeEventListener: function (type, cb) { listeners = listeners.filter(function (x) { return x !== cb; }); }
          };
          window.__mxHostMessage = function (data) {
            listeners.forEach(function (cb) { try { cb({ data: data }); } catch (e) { send('[shim] listener error ' + e); } });
          };
        })();
        </script>
        """;

    private LiveKitSessionResponse _session;
    private readonly IChatService _chat;
    private readonly IUserSession _user;
    private readonly ILiveKitCallService _calls;
    private readonly FeatureAccessService _features;
    private const string CallPageHost = "app.telnotor.local";

    private readonly NativeWebView _web;
    private readonly bool _isGroup;
    private readonly string? _groupId;
    private readonly string? _otherUserId;
    private bool _ended;

    private readonly DispatcherTimer _outboxTimer;
    private bool _draining;

    public CallWindow(LiveKitSessionResponse session, IChatService chat, IUserSession user,
        ILiveKitCallService calls, FeatureAccessService features)
    {
        _session = session;
        _chat = chat;
        _user = user;
        _calls = calls;
        _features = features;
        ParseRoomName(session.RoomName, user.CurrentUserId, out _isGroup, out _groupId, out _otherUserId);

        Title = _isGroup ? "Group call — GarvaRio" : "Call — GarvaRio";
        Width = 1100;
        Height = 760;
        MinWidth = 640;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _web = new NativeWebView();
        WebBridge.UseInstalledEngine(_web);
        _outboxTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };

        // A waiting room's owner sees who is waiting and can admit them — a banner above the call.
        _lobbyBar = new Border
        {
            IsVisible = false,
            Padding = new Avalonia.Thickness(14, 8),
            Background = new SolidColorBrush(Color.Parse("#FFF4E5")),
            BorderBrush = new SolidColorBrush(Color.Parse("#F0C27A")),
            BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
        };

        var stack = new DockPanel();
        DockPanel.SetDock(_lobbyBar, Dock.Top);
        stack.Children.Add(_lobbyBar);
        stack.Children.Add(_web);
        Content = stack;

        StartLobby();
        Closed += (_, _) => _lobby?.Dispose();

        _web.NavigationStarted += (_, e) =>
        {
            var target = e.Request;
            // Only the page's own host and about:blank may load; a null request is let through.
            if (target is null
                || target.Host.Equals(CallPageHost, StringComparison.OrdinalIgnoreCase)
                || (target.Scheme == "about" && target.AbsoluteUri.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase)))
                return;

            e.Cancel = true;
            Program.Log($"[Call] blocked a navigation away from the call page ({target.Scheme})");
            // Other schemes are only blocked; just web links are handed to the system browser.
            if (target.Scheme is "http" or "https")
            {
                // A failure to launch a browser is logged by type name only, so the URL is not
                // written to the log.
                try { Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); }
                catch (Exception ex) { Program.Log($"[Call] could not open a link: {ex.GetType().Name}"); }
            }
        };

        _web.WebMessageReceived += (_, e) => HandleMessage(e.Body ?? string.Empty);

        _web.NavigationCompleted += async (_, _) =>
        {
            // The page may already be up when state changes; push the current flags each load.
            PushFeatureFlags();

            try
            {
                var detail = await _web.InvokeScript(
                    "typeof window.invokeCSharpAction + '/' + typeof (window.external && window.external.invokeCSharpAction)");
                Program.Log($"[Call] page loaded; direct bridge = {detail}");
            }
            catch (Exception ex)
            {
                Program.Log($"[Call] bridge check failed: {ex.Message}");
            }
        };

        _outboxTimer.Tick += async (_, _) => await DrainOutboxAsync();
        Opened += (_, _) => _outboxTimer.Start();
        Closed += (_, _) => _outboxTimer.Stop();

        Opened += (_, _) =>
        {
            LoadCallPage();
            Program.Log($"[Call] window opened room={_session.RoomName} group={_isGroup}");
        };

        // Mark a call as open while this window is up.
        Opened += (_, _) => MacCallState.CallOpened();

        _chat.GroupMessageReceived += OnGroupChatMessage;
        _chat.MessageReceived += OnDirectChatMessage;
        Closed += (_, _) =>
        {
            _chat.GroupMessageReceived -= OnGroupChatMessage;
            _chat.MessageReceived -= OnDirectChatMessage;
        };

        Closed += (_, _) => MacCallState.CallClosed();

        Closed += (_, _) =>
        {
            // Closing the window any other way than through CALL_ENDED or __WINDOW_CLOSE still
            // leaves the call on the server.
            if (!_ended)
            {
                _calls.LeaveCallAsync(_isGroup ? _groupId : null, _session.RoomName);
            }
        };
    }

    /// Reads the page's queued messages with one InvokeScript per poll.
    private async Task DrainOutboxAsync()
    {
        // The timer fires every 200 ms while InvokeScript may still be pending; this flag keeps
        // two reads from overlapping.
        if (_draining) return;
        _draining = true;
        try
        {
            var raw = await _web.InvokeScript(
                "JSON.stringify((window.__mxOutbox || []).splice(0))");
            // splice(0) empties the page's outbox in the same script that reads it, so each
            // message is handed over once; "[]" or "null" means nothing was queued.
            if (string.IsNullOrEmpty(raw) || raw == "[]" || raw == "null") return;
            // WKWebView returns InvokeScript results JSON-encoded as a string again.
            if (raw.StartsWith('"')) raw = JsonSerializer.Deserialize<string>(raw) ?? "[]";
            // Each queued entry is the string the shim built, so it goes through the same path as
            // a message that arrived directly.
            foreach (var item in JsonSerializer.Deserialize<string[]>(raw) ?? Array.Empty<string>())
                HandleMessage(item);
        }
        catch (Exception ex)
        {
            Program.Log("[Call] outbox read failed: " + ex.Message);
        }
        finally
        {
            // Reset in finally so a failed read does not stop later polls.
            _draining = false;
        }
    }

    /// <summary>
    /// Receives messages from the page: CALL_ENDED, SEND_CHAT_MESSAGE, BREAKOUT, __WINDOW_CLOSE
    /// and WINDOW_FULLSCREEN are handled; anything else is logged.
    /// </summary>
    private async void HandleMessage(string raw)
    {
        // Anything that is not a JSON object, such as the shim's listener error text, is treated
        // as a log line.
        if (!raw.StartsWith('{'))
        {
            Program.Log($"[Call JS] {raw}");
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // A missing or null action becomes an empty string and falls through to the default
            // branch.
            var action = root.TryGetProperty("action", out var a) ? a.GetString() ?? "" : "";

            switch (action)
            {
                case "CALL_ENDED":
                    await HandleCallEndedAsync(root);
                    // Close is posted only after the summary send has been awaited, so the record
                    // goes out before the window shuts.
                    Dispatcher.UIThread.Post(Close);
                    break;

                case "SEND_CHAT_MESSAGE":
                {
                    var text = root.TryGetProperty("text", out var t) ? t.GetString() : null;
                    // Blank or missing text is dropped rather than sent as an empty message.
                    if (string.IsNullOrWhiteSpace(text)) break;
                    await SendAsync(text.Trim(), MessageType.Text);
                    break;
                }

                case "BREAKOUT":
                {
                    var outcome = await BreakoutBridge.HandleAsync(_calls, _session, root);

                    // The call moved into a breakout room: a fresh page on the new session.
                    if (outcome.NewSession is { } next)
                    {
                        Program.Log($"[Breakout] moving from {_session.RoomName} to {next.RoomName}");
                        // The session is swapped before the lobby and page restart, because both
                        // read _session when they run.
                        _session = next;
                        // Both are posted in order, so the lobby watches the new room before the
                        // new page loads.
                        Dispatcher.UIThread.Post(StartLobby);
                        Dispatcher.UIThread.Post(LoadCallPage);
                    }
                    else if (outcome.Reply is { } reply)
                    {
                        PostToPage(reply);
                    }
                    break;
                }

                case "__WINDOW_CLOSE":
                    // WKWebView's window.close() does nothing; the shim reports it here.
                    if (!_ended)
                        _calls.LeaveCallAsync(_isGroup ? _groupId : null, _session.RoomName);
                    // Set before Close so the Closed handler does not leave the call again.
                    _ended = true;
                    Dispatcher.UIThread.Post(Close);
                    break;

                case "WINDOW_FULLSCREEN":
                    Dispatcher.UIThread.Post(() =>
                        WindowState = WindowState == WindowState.FullScreen
                            ? WindowState.Normal
                            : WindowState.FullScreen);
                    break;

                default:
                    // Actions this host does not handle yet are logged.
                    Program.Log($"[Call] '{action}' is not wired in the Mac trial yet");
                    break;
            }
        }
        catch (Exception ex)
        {
            // async void has no caller to catch for it, so every failure has to be caught and
            // logged here.
            Program.Log($"[Call] message handling failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs when the page announces it is closing: tell the server, drop the LiveKit room and
    /// journal the break like Windows does when its call window closes.
    /// </summary>
    private async Task HandleCallEndedAsync(JsonElement root)
    {
        // Set first so the Closed handler that follows does not leave the call a second time.
        _ended = true;

        try
        {
            // A call with an id is cancelled on the server.
            if (!string.IsNullOrEmpty(_session.CallId))
                _calls.CancelAsync(_session.CallId);

            _calls.LeaveCallAsync(_isGroup ? _groupId : null, _session.RoomName);

            // Duration, participant names and notes go into the journal record.
            var seconds = root.TryGetProperty("durationSeconds", out var d) ? d.GetInt32() : 0;
            var participants = new List<string>();
            if (root.TryGetProperty("participantNames", out var p) && p.ValueKind == JsonValueKind.Array)
                foreach (var name in p.EnumerateArray())
                {
                    var n = name.GetString();
                    if (!string.IsNullOrEmpty(n)) participants.Add(n);
                }
            var notes = root.TryGetProperty("notes", out var notesValue) ? notesValue.GetString() ?? "" : "";

            var ts = TimeSpan.FromSeconds(seconds);
            // Minutes are total minutes, not wrapped at an hour: 3725 seconds gives "62:05".
            var dur = $"{(int)ts.TotalMinutes:D2}:{ts.Seconds:D2}";
            var record = $"[Call] Call ended - Duration {dur}.";
            if (participants.Count > 0) record += $" Participants: {string.Join(", ", participants)}.";
            if (!string.IsNullOrWhiteSpace(notes)) record += $"\n[Notes]\n{notes.Trim()}";

            await SendAsync(record, MessageType.System);
        }
        catch (Exception ex)
        {
            Program.Log($"[Call] CALL_ENDED handling failed: {ex.Message}");
        }
    }

    private Task SendAsync(string content, MessageType type)
    {
        // A group call with no group id falls through to the direct branch, and sends nothing if
        // there is no other user either.
        if (_isGroup && _groupId is not null)
            return _chat.SendGroupMessageAsync(_user.CurrentUserId, _groupId, content, type);
        if (_otherUserId is not null)
            return _chat.SendDirectMessageAsync(_user.CurrentUserId, _otherUserId, content, type);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tells the page which call features this plan includes — the same atomic flags the Windows
    /// host sends — so the page greys out locked controls and shows the hints.
    /// </summary>
    private void PushFeatureFlags()
    {
        // Flags are sent only when a feature service was given; otherwise the page keeps its own
        // defaults.
        if (_features is null) return;
        PostToPage(new
        {
            action = "FEATURES",
            recording = _features.Recording.ToString(),
            transcription = _features.Transcription.ToString(),
            mom = _features.Mom.ToString(),
            recordingHint = FeatureAccessService.UpgradeHint(_features.Recording),
            transcriptionHint = FeatureAccessService.UpgradeHint(_features.Transcription),
            momHint = FeatureAccessService.UpgradeHint(_features.Mom),
            liveCaptions = _features.LiveCaptions.ToString(),
            liveCaptionsHint = FeatureAccessService.UpgradeHint(_features.LiveCaptions),
        });
    }

    /// The waiting-room banner and the model behind it.
    private MeetingLobbyViewModel? _lobby;
    private readonly Border _lobbyBar;

    /// Starts watching the current room's waiting room.
    private void StartLobby()
    {
        // The previous room's model is disposed first, so a breakout move does not leave two
        // watchers rendering into one banner.
        _lobby?.Dispose();
        _lobby = null;
        _lobbyBar.IsVisible = false;
        // Without a room name there is no waiting room to watch, and the banner stays hidden.
        if (string.IsNullOrWhiteSpace(_session.RoomName)) return;

        var dispatcher = DesktopServices.Services.GetService<IDispatcherService>();
        // Without a dispatcher service the banner is not shown at all.
        if (dispatcher is null) return;

        _lobby = new MeetingLobbyViewModel(_chat, dispatcher, _session.RoomName);
        // Both the list and the model's properties can change the banner, so either one triggers a
        // full repaint.
        _lobby.Waiting.CollectionChanged += (_, _) => RenderLobby();
        _lobby.PropertyChanged += (_, _) => RenderLobby();
        // Started without awaiting; the handlers above repaint when the results arrive.
        _lobby.RefreshAsync();
    }

    /// Paints the banner from the view model: one card per waiting guest.
    private void RenderLobby()
    {
        // Captured locally so the click handlers keep acting on this model even if a breakout
        // replaces _lobby.
        var lobby = _lobby;
        if (lobby is null)
        {
            _lobbyBar.IsVisible = false;
            return;
        }

        // The banner also shows with no guests waiting when there is an error to report.
        _lobbyBar.IsVisible = lobby.HasWaiting || lobby.HasError;
        var ink = new SolidColorBrush(Color.Parse("#3B2A0A"));

        var stack = new StackPanel { Spacing = 4 };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var headline = new TextBlock
        {
            Text = lobby.Headline,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Foreground = ink,
            VerticalAlignment = VerticalAlignment.Center,
        };
        header.Children.Add(headline);

        // The bulk button appears only when more than one guest is waiting.
        if (lobby.HasSeveral)
        {
            var admitAll = new Button { Content = "Admit all", Padding = new Avalonia.Thickness(10, 3) };
            admitAll.Click += (_, _) => lobby.AdmitAllCommand.ExecuteAsync(null);
            Grid.SetColumn(admitAll, 1);
            header.Children.Add(admitAll);
        }
        stack.Children.Add(header);

        foreach (var guest in lobby.Waiting)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var name = new TextBlock
            {
                Text = guest.Name,
                Foreground = ink,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 160,
            };
            var admit = new Button { Content = "Admit", Padding = new Avalonia.Thickness(10, 3) };
            var deny = new Button { Content = "Deny", Padding = new Avalonia.Thickness(10, 3) };
            admit.Click += (_, _) => lobby.AdmitCommand.ExecuteAsync(guest);
            deny.Click += (_, _) => lobby.DenyCommand.ExecuteAsync(guest);

            row.Children.Add(name);
            row.Children.Add(admit);
            row.Children.Add(deny);
            stack.Children.Add(row);
        }

        if (lobby.HasError)
            stack.Children.Add(new TextBlock
            {
                Text = lobby.Error,
                Foreground = new SolidColorBrush(Color.Parse("#B71C1C")),
            });

        // The whole banner is rebuilt on every change rather than updated in place.
        _lobbyBar.Child = stack;
    }

    private void LoadCallPage()
    {
        var html = CallPageHtml.Build(_session);
        // The shim goes right after the opening head tag so it runs before any page script; a page
        // without a head tag gets it prepended instead.
        var headEnd = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
        html = headEnd >= 0
            ? html.Insert(headEnd + "<head>".Length, BridgeShim)
            : BridgeShim + html;

        // A secure context is the one the Web platform expects; the URL itself never loads
        // and is blocked if it tries to.
        _web.NavigateToString(html, new Uri($"https://{CallPageHost}/call.html"));
    }

    /// <summary>Posts a payload to the page's message listeners.</summary>
    private void PostToPage(object payload)
    {
        var json = JsonSerializer.Serialize(payload);
        // InvokeScript hands argument lists as arrays, not as a call — route through JS.
        var script = "window.__mxHostMessage && window.__mxHostMessage(" +
                     JsonSerializer.Serialize(json) + ");";
        // InvokeScript must run on the UI thread, and callers include chat events raised off it.
        Dispatcher.UIThread.Post(() => { _ = _web.InvokeScript(script); });
    }

    // Chat messages for this call's group or direct conversation are forwarded to the call page.

    private void OnGroupChatMessage(string groupId, ChatMessage message)
    {
        if (!_isGroup || _groupId is null) return;
        if (!string.Equals(groupId, _groupId, StringComparison.OrdinalIgnoreCase)) return;
        // The local user's own sends come back on this event too; skipping them stops a
        // double entry in the panel for whoever typed the message.
        if (string.Equals(message.SenderId.ToString(), _user.CurrentUserId, StringComparison.OrdinalIgnoreCase)) return;
        PostChatToPage(message);
    }

    private void OnDirectChatMessage(ChatMessage message)
    {
        if (_isGroup || _otherUserId is null) return;
        // In a direct call only the other party's messages are forwarded, so the local user's own
        // sends never echo into the panel.
        if (!string.Equals(message.SenderId.ToString(), _otherUserId, StringComparison.OrdinalIgnoreCase)) return;
        PostChatToPage(message);
    }

    private void PostChatToPage(ChatMessage message) => PostToPage(new
    {
        action = "CHAT_MESSAGE_EVENT",
        senderName = string.IsNullOrEmpty(message.SenderDisplayName)
            ? message.SenderName
            : message.SenderDisplayName,
        text = message.Content,
        sentAt = message.Timestamp,
    });

    /// <summary>Works out the room kind and the other party from the room name.</summary>
    private static void ParseRoomName(string roomName, string currentUserId, out bool isGroup, out string? groupId, out string? otherUserId)
    {
        isGroup = false;
        groupId = null;
        otherUserId = null;
        if (string.IsNullOrEmpty(roomName)) return;

        const string groupPrefix = "rnchat-group-";
        const string dmPrefix = "rnchat-dm-";

        // Anything after the group prefix is taken as the group id without further checks.
        if (roomName.StartsWith(groupPrefix, StringComparison.Ordinal))
        {
            isGroup = true;
            groupId = roomName.Substring(groupPrefix.Length);
            return;
        }

        if (roomName.StartsWith(dmPrefix, StringComparison.Ordinal))
        {
            var body = roomName.Substring(dmPrefix.Length);
            // A direct room name carries two 36-character ids joined by one separator, e.g.
            // "rnchat-dm-" + 36 chars + "-" + 36 chars, so the body is 73 characters; any other
            // length leaves otherUserId null and SendAsync then sends nothing.
            if (body.Length == 36 + 1 + 36)
            {
                var u1 = body.Substring(0, 36);
                var u2 = body.Substring(36 + 1);
                // Whichever id is not the current user's is the other party; if neither matches,
                // the first id is taken.
                otherUserId = string.Equals(u1, currentUserId, StringComparison.OrdinalIgnoreCase) ? u2 : u1;
            }
        }
    }
}
