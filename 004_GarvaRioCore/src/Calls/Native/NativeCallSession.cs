using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telnotor.Common.Models;

namespace GarvaRio.Core.Calls.Native;

/// <summary>The native call's brain, shared by the Windows and macOS windows. It owns the media
/// engine, turns engine events into the observable state the window binds to, and routes
/// ExtensionV2 data traffic. Nothing in it knows a UI framework.</summary>
public sealed partial class NativeCallSession : ObservableObject
{
    public ObservableCollection<NativeCallTile> Tiles { get; } = new();

    [ObservableProperty] private string _statusText = "Connecting…";
    [ObservableProperty] private bool _micOn = true;
    [ObservableProperty] private bool _camOn;
    [ObservableProperty] private string _elapsedText = "00:00";
    [ObservableProperty] private bool _isRecording;
    [ObservableProperty] private bool _handUp;
    [ObservableProperty] private bool _isCallOwner;
    [ObservableProperty] private int _unreadChat;
    [ObservableProperty] private string _audioDevice = "";
    [ObservableProperty] private string? _captionText;
    [ObservableProperty] private NativeCallTile? _stageTile;
    [ObservableProperty] private string? _otherDeviceNotice;
    public string LocalIdentity { get; private set; } = "";

    // Who is here right now, tracked from participant events alone: the reconnect notice and the
    // "joined" activity entry need it, and it must not be a side effect of building tiles.
    private readonly HashSet<string> _present = new(StringComparer.Ordinal);
    private readonly ICallMediaEngine _engine;
    private readonly LiveKitSessionResponse _session;
    private readonly Action<string, string> _postToHost;
    private readonly Func<TimeSpan, Task> _delay;
    private readonly Func<DateTime> _clock;
    private DateTime? _connectedAtUtc;
    private DateTime? _myHandAtUtc;
    private bool _ending;
    private bool _toldAboutClassicFeatures;
    private bool _connectedOnce;
    private string? _movedTo;

    /// <summary>How long the survivor sees the notice before the call ends. Long enough to
    /// register, short enough that nobody stares at a dead call.</summary>
    public static readonly TimeSpan OneToOneEndNotice = TimeSpan.FromSeconds(2);

    public event Action<string>? ToastRequested;
    /// <summary>The connect failed before we ever got in: the service asks the host to have the
    /// browser open the call instead of leaving the conversation stranded (Feature 10).</summary>
    public event Action<string>? FallbackRequested;

    public bool Ended { get; private set; }

    public NativeCallSession(
        ICallMediaEngine engine,
        LiveKitSessionResponse session,
        Action<string, string> postToHost,
        Func<DateTime>? clock = null,
        Func<TimeSpan, Task>? delay = null)
    {
        _engine = engine;
        _session = session;
        _postToHost = postToHost;
        // The clock and delay can be replaced, so elapsed time and the one-to-one grace wait need
        // not follow real time.
        _clock = clock ?? (() => DateTime.UtcNow);
        _delay = delay ?? (t => Task.Delay(t));
        IsCallOwner = session.IsCallOwner;
        CamOn = session.StartWithVideo;
        Subscribe();
    }

    public void Start()
    {
        StatusText = "Connecting…";
        // From a device this one has been moved away from, the join is a preview: the microphone
        // stays shut until the person asks to unmute. Asking permission here would hijack the new
        // device for nothing.
        MicOn = !CallIdentity.IsAddedDevice(_session.ParticipantIdentity);
        _engine.Connect(_session.Url, _session.Token, MicOn, _session.StartWithVideo);
    }

    /// <summary>Called by the window about once a second.</summary>
    public void Tick()
    {
        if (_connectedAtUtc is not { } start) return;
        // Negative spans, e.g. when the clock steps backwards, are clamped to 0. Examples: 125 s
        // shows "02:05" and 3725 s shows "1:02:05". Minutes are zero-padded only below an hour.
        var seconds = (int)Math.Max(0, (_clock() - start).TotalSeconds);
        ElapsedText = seconds >= 3600
            ? $"{seconds / 3600}:{seconds % 3600 / 60:00}:{seconds % 60:00}"
            : $"{seconds / 60:00}:{seconds % 60:00}";
    }

    [RelayCommand]
    public void ToggleMic()
    {
        MicOn = !MicOn;
        _engine.SetMicrophoneEnabled(MicOn);
        Local?.SetMuted(!MicOn);
    }

    [RelayCommand]
    public void ToggleCamera()
    {
        CamOn = !CamOn;
        _engine.SetCameraEnabled(CamOn);
        if (Local is not null) Local.HasVideo = CamOn;
    }

    [RelayCommand]
    public void SwitchCamera() => _engine.SwitchCamera();

    [RelayCommand]
    public void ToggleHand()
    {
        HandUp = !HandUp;
        // Kept so the raised hand can be replayed to anyone who arrives later.
        _myHandAtUtc = HandUp ? _clock() : null;
        if (Local is not null) Local.HandRaised = HandUp;
        // A live toggle sends ts 0. Replays send the milliseconds since the hand went up, so
        // receivers can place it in time.
        Send(new { type = "EX_HAND", up = HandUp, ts = 0, name = _session.ParticipantName });
    }

    public void LowerHandOf(NativeCallTile tile)
    {
        // Non-owners get no effect at all. Receivers also honour a lower only when owner is set.
        if (!IsCallOwner) return;
        tile.HandRaised = false;
        Send(new { type = "EX_HAND_LOWER", who = tile.Identity, owner = true });
    }

    /// <summary>
    /// Asks the host for the opposite state. IsRecording itself changes only when the host answers
    /// with RECORDING_STATE.
    /// </summary>
    [RelayCommand] public void ToggleRecording() => Post("toggle_recording", new { action = !IsRecording });
    [RelayCommand] public void OpenChat() { UnreadChat = 0; Post("open_chat", new { }); }
    [RelayCommand] public void InviteParticipant() => Post("invite_participant", new { });
    public void RemoveParticipant(NativeCallTile tile) => Post("remove_participant", new { identity = tile.Identity, name = tile.Name });

    [RelayCommand]
    public void NextAudioDevice()
    {
        var devices = _engine.GetAudioDevices();
        if (devices.Count == 0) return;
        // If the selected device is not in the list, IndexOf gives -1 and the step below wraps to
        // the first device. With three devices and index 2 selected, the next is (2+1)%3 = 0.
        var index = devices.ToList().IndexOf(_engine.GetSelectedAudioDevice());
        var next = devices[(index + 1) % devices.Count];
        _engine.SelectAudioDevice(next);
        AudioDevice = next;
    }

    [RelayCommand]
    public void EndCall()
    {
        // Repeat calls do nothing, so end_call is posted once.
        if (Ended) return;
        _ending = true;
        Ended = true;
        // 0 when the call never connected.
        var seconds = _connectedAtUtc is { } start ? (int)Math.Max(0, (_clock() - start).TotalSeconds) : 0;
        _engine.Disconnect();
        Post("end_call", new { durationSeconds = seconds });
    }

    /// <summary>The window is going away for a reason that is not "end call" – switch, logout.</summary>
    public void Teardown()
    {
        _ending = true;
        Ended = true;
        // Unsubscribed before Disconnect, so the engine's own disconnect events do not reach the
        // handlers. No end_call or call_disconnected is posted for a teardown.
        Unsubscribe();
        _engine.Disconnect();
    }

    public void HandleHostEvent(string json)
    {
        JsonDocument doc;
        // Malformed JSON from the host is dropped silently.
        try { doc = JsonDocument.Parse(json); } catch { return; }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var typeEl))
                return;
            switch (typeEl.GetString())
            {
                case "RECORDING_STATE":
                    // The host's state is re-broadcast to the room, so everyone sees who is
                    // recording.
                    IsRecording = Bool(root, "isRecording");
                    Send(new { type = "REC_STATE", isRecording = IsRecording, name = _session.ParticipantName });
                    break;
                case "RECORDING_ERROR":
                    IsRecording = false;
                    Toast("⏺ " + (Str(root, "message") ?? "Recording could not start."));
                    break;
                case "CHAT_MESSAGE":
                    // Cleared again by OpenChat.
                    UnreadChat++;
                    Toast("💬 " + Str(root, "senderName") + ": " + Str(root, "content"));
                    break;
                case "PARTICIPANT_REMOVED":
                    // The tile simply stops existing here.
                    if (Str(root, "identity") is { } removed && Find(removed) is { } gone)
                    {
                        Tiles.Remove(gone);
                        UpdateStage();
                        Toast("Participant removed");
                    }
                    break;
                case "CALL_EVENT":
                    // Already a finished sentence on the service.
                    Toast(Str(root, "message") ?? "Call status updated");
                    break;
                default:
                    break;
            }
        }
    }

    // ---- engine -> state ---------------------------------------------------------------------

    private void Subscribe()
    {
        _engine.Connected += OnConnected;
        _engine.ConnectFailed += OnConnectFailed;
        _engine.Disconnected += OnDisconnected;
        _engine.Reconnecting += OnReconnecting;
        _engine.Reconnected += OnReconnected;
        _engine.ParticipantJoined += OnParticipantJoined;
        _engine.ParticipantLeft += OnParticipantLeft;
        _engine.TrackSubscribed += OnTrackSubscribed;
        _engine.TrackUnsubscribed += OnTrackUnsubscribed;
        _engine.TrackMuted += OnTrackMuted;
        _engine.ActiveSpeakers += OnActiveSpeakers;
        _engine.ConnectionQuality += OnConnectionQuality;
        _engine.DataReceived += OnData;
        _engine.Error += OnError;
    }

    private void Unsubscribe()
    {
        _engine.Connected -= OnConnected;
        _engine.ConnectFailed -= OnConnectFailed;
        _engine.Disconnected -= OnDisconnected;
        _engine.Reconnecting -= OnReconnecting;
        _engine.Reconnected -= OnReconnected;
        _engine.ParticipantJoined -= OnParticipantJoined;
        _engine.ParticipantLeft -= OnParticipantLeft;
        _engine.TrackSubscribed -= OnTrackSubscribed;
        _engine.TrackUnsubscribed -= OnTrackUnsubscribed;
        _engine.TrackMuted -= OnTrackMuted;
        _engine.ActiveSpeakers -= OnActiveSpeakers;
        _engine.ConnectionQuality -= OnConnectionQuality;
        _engine.DataReceived -= OnData;
        _engine.Error -= OnError;
    }

    private void OnConnected(string identity)
    {
        LocalIdentity = identity;
        _connectedOnce = true;
        // Only the first connect sets the start time. A later Connected does not reset the elapsed
        // timer.
        _connectedAtUtc ??= _clock();
        StatusText = "";
        // The local tile is created once and kept at index 0.
        if (Local is null)
            Tiles.Insert(0, new NativeCallTile(identity, string.IsNullOrWhiteSpace(_session.ParticipantName) ? "You" : _session.ParticipantName, isLocal: true) { HasVideo = CamOn });
        AudioDevice = _engine.GetSelectedAudioDevice();
        // A participant already in the room (a returning camera, a polite reconnect) must learn
        // our hand without waiting for us to toggle it.
        Send(new { type = "EX_SYNC" });
        UpdateStage();
    }

    private void OnConnectFailed(string reason)
    {
        // If the call was already ended on purpose, do not overwrite that with a fallback open,
        // which would only confuse.
        if (_ending) return;
        // Set before unsubscribing so the host sees Ended even though no further engine events
        // arrive.
        Ended = true;
        Unsubscribe();
        // "Could not connect" after we had joined is just a drop mid-call; the host shows the
        // end screen with the reason. Only the first attempt earns the browser.
        if (!_connectedOnce) FallbackRequested?.Invoke(reason);
        else Post("call_disconnected", new { });
    }

    private void OnDisconnected(string reason)
    {
        // A second Disconnected, or one after EndCall or Teardown, does nothing, so the host hears
        // about the end once.
        if (_ending) return;
        _ending = true;
        Ended = true;
        // Being claimed elsewhere gets its own screen and no redial.
        if (MovedText(reason, _movedTo) is { } movedText)
        {
            // The "other device" notice would contradict the move screen, so it is cleared.
            OtherDeviceNotice = null;
            StatusText = movedText;
            Post("moved_away", new { });
            return;
        }
        StatusText = "Call ended";
        Post("call_disconnected", new { });
    }

    private void OnReconnecting() => StatusText = "Reconnecting…";
    private void OnReconnected() => StatusText = "";

    private void OnParticipantJoined(string identity, string name)
    {
        // Events for our own identity, or with no identity, are ignored. The local tile is created
        // only in OnConnected.
        if (string.IsNullOrEmpty(identity) || identity == LocalIdentity) return;
        // Recorded before the other-device check, so the notice and same-user checks see every
        // device.
        _present.Add(identity);
        if (IsMyOtherDevice(identity))
        {
            UpdateOtherDeviceNotice();
            return;
        }
        // Find also matches by user, so a new identity for someone already shown reuses their
        // tile.
        if (Find(identity) is null)
            Tiles.Add(new NativeCallTile(identity, string.IsNullOrWhiteSpace(name) ? identity : name, isLocal: false));
        // "joined" needs the name the caller typed, with the device suffix stripped (Fix 9).
        Post("participant_joined", new { name, userIdentity = CallIdentity.UserOf(identity) });
        // A late arrival missed our hand raise; the extension protocol replays state from us.
        if (_myHandAtUtc is { } raisedAt)
            Send(new { type = "EX_HAND", up = true, sync = true, ts = (long)(_clock() - raisedAt).TotalMilliseconds, name = _session.ParticipantName });
        // Runs after the tile is added, so a single new remote can take the stage at once.
        UpdateStage();
    }

    /// <summary>A 1:1 call whose other person has left is over, for real, in a moment (Feature 5).
    /// A group call keeps running - only DMs are 1:1.</summary>
    private bool IsOneToOne => (_session.RoomName ?? "").StartsWith("rnchat-dm-", StringComparison.Ordinal);

    private async void EndIfOneToOneEmptied(string leaverName)
    {
        // "Left the call" has to be said first: a call window that just vanishes tells the user
        // nothing. The engine is still connected, so the poll and timer stay alive through the
        // wait. If the other person dials back in during the grace, they are still here and the
        // guard below keeps it that way.
        if (!IsOneToOne || Ended || Tiles.Any(t => !t.IsLocal)) return;
        Toast($"{leaverName} left the call");
        // Ended stays false while waiting, so the call keeps running and events still arrive.
        await _delay(OneToOneEndNotice);
        // Checked again after the wait. An EndCall or disconnect during the grace period, or a
        // remote tile that came back, cancels the automatic end.
        if (!Ended && !Tiles.Any(t => !t.IsLocal))
            EndCall();
    }

    private void OnParticipantLeft(string identity)
    {
        // Removed first so the same-user check below sees only the identities that remain.
        _present.Remove(identity);
        if (IsMyOtherDevice(identity))
        {
            UpdateOtherDeviceNotice();
            return;
        }
        // A camera change can look like a leave followed by a rejoin under the same user, so the
        // tile goes only when that user has no identity left in the room.
        if (_present.Any(i => CallIdentity.IsUser(i, CallIdentity.UserOf(identity))))
            return;
        // Reached only when no identity of this user is left. Until then, a rejoin under the same
        // user keeps the tile through Find's user match.
        var tile = Find(identity);
        if (tile is not null) Tiles.Remove(tile);
        Post("participant_left", new { identity });
        UpdateStage();
        // Only runs when a real tile went away. Leaves by unknown identities never trigger the
        // one-to-one end.
        if (tile is not null) EndIfOneToOneEmptied(tile.Name);
    }

    private void OnTrackSubscribed(CallTrackInfo track)
    {
        // The other camera is the OTHER device's video. It must not become a tile here, or the
        // org sees one person's device twice and the count stops matching who is in the room.
        if (IsMyOtherDevice(track.Identity)) return;
        // Only video tracks create or update tiles. Audio mute state arrives through OnTrackMuted
        // instead.
        if (track.Kind != "video") return;                // mic never reaches here
        var tile = Find(track.Identity);
        // A tile created here has no display name yet, so it shows the identity.
        if (tile is null) { tile = new NativeCallTile(track.Identity, track.Identity, false); Tiles.Add(tile); }
        // A screen share sets only ScreenTrackSid. HasVideo tracks the camera alone.
        if (track.Source == "screen_share") tile.ScreenTrackSid = track.TrackSid;
        else { tile.VideoTrackSid = track.TrackSid; tile.HasVideo = true; }
        UpdateStage();
    }

    private void OnTrackUnsubscribed(string identity, string trackSid)
    {
        var tile = Find(identity);
        if (tile is null) return;
        if (tile.ScreenTrackSid == trackSid) tile.ScreenTrackSid = null;
        if (tile.VideoTrackSid == trackSid) { tile.VideoTrackSid = null; tile.HasVideo = false; }
        UpdateStage();
    }

    private void OnTrackMuted(string identity, string trackSid, bool muted)
    {
        var tile = Find(identity);
        if (tile is null) return;
        // A mute on any track that is neither the video nor the screen share is taken as the audio
        // mute.
        if (tile.VideoTrackSid == trackSid) tile.HasVideo = !muted;
        else if (tile.ScreenTrackSid != trackSid) tile.SetMuted(muted);
    }

    private void OnActiveSpeakers(IReadOnlyList<string> identities)
    {
        // Every tile is recomputed, so anyone absent from the list stops speaking.
        foreach (var tile in Tiles)
            tile.IsSpeaking = identities.Contains(tile.Identity);
    }

    private void OnConnectionQuality(string identity, string quality)
    {
        var tile = Find(identity);
        if (tile is not null) tile.Quality = quality;
    }

    private void OnError(string where, string message)
    {
        // Permission questions are the host's to answer: one request, native chrome, granted
        // once. Drawing our own modal would ask a second time here and a third when the screen
        // share asks again, for exactly the same operating-system access.
        if (where is "camera" or "microphone")
            Post("media_error", new { kind = where, name = "NativeError", message });
    }

    // ---- ExtensionV2 data traffic ------------------------------------------------------------

    private void OnData(string sender, byte[] payload)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(payload); } catch { return; }
        using (doc)
        {
            var root = doc.RootElement;
            // Payloads that are not a JSON object with a string type are ignored, and so is
            // malformed JSON.
            if (root.ValueKind != JsonValueKind.Object || Str(root, "type") is not { } type)
                return;
            // "moved" carries no sender. Whoever is tapping away has already left by the time
            // this lands, so waiting for a sender would mean saying nothing at all.
            if (type == "moved" && string.IsNullOrEmpty(sender))
            {
                // Remembered for OnDisconnected, which passes it to MovedText. A message without a
                // device falls back to "other".
                _movedTo = Str(root, "device") ?? "other";
                return;
            }
            var tile = Find(sender);
            // The name in the message wins, then the tile's name, then a generic label. Tile may
            // be null here for senders not shown as tiles.
            var name = Str(root, "name") ?? tile?.Name ?? "Participant";
            switch (type)
            {
                case "REC_STATE":
                    IsRecording = Bool(root, "isRecording");
                    Toast(IsRecording ? $"🔴 {name} started recording" : $"⏹ {name} stopped recording");
                    break;
                case "CAPTION":
                    if (Str(root, "text") is { Length: > 0 } caption)
                        CaptionText = $"{name}: {caption}";
                    break;
                case "EX_HAND":
                    if (tile is null) break;
                    var raised = Bool(root, "up");
                    // Toasts only on the change from lowered to raised, never for a sync replay,
                    // and only for the call owner. Everyone else still gets the tile updated
                    // silently.
                    if (raised && !tile.HandRaised && !Bool(root, "sync") && IsCallOwner)
                        Toast($"✋ {name} raised a hand");
                    tile.HandRaised = raised;
                    break;
                case "EX_HAND_LOWER":
                    // The lower is honoured only if the message carries owner:true. The sender's
                    // role is not checked beyond that flag.
                    if (!Bool(root, "owner")) break; // only the organiser may lower (Fix 14)
                    var who = Str(root, "who");
                    // "*" lowers every hand, including ours.
                    if (who == "*" || who == LocalIdentity)
                    {
                        // No toast if our hand was already down, so a broadcast lower does not
                        // nag.
                        if (HandUp) Toast((tile?.Name ?? "The organiser") + " lowered your hand");
                        HandUp = false;
                        _myHandAtUtc = null;
                    }
                    // The local tile must clear too: when the ORGANISER is the one who lowers
                    // their own hand, no tile can tell them it happened otherwise.
                    foreach (var t in Tiles)
                        if (who == "*" || t.Identity == who) t.HandRaised = false;
                    break;
                case "EX_SYNC":
                    // Someone joined and asked for everyone's state: repeat ours.
                    if (_myHandAtUtc is { } at)
                        Send(new { type = "EX_HAND", up = true, sync = true, ts = (long)(_clock() - at).TotalMilliseconds, name = _session.ParticipantName });
                    break;
                default:
                    // Shown at most once per session, however many whiteboard or remote-control
                    // messages arrive.
                    if (!_toldAboutClassicFeatures && (type.StartsWith("EX_WB_", StringComparison.Ordinal) || type.StartsWith("RC_", StringComparison.Ordinal)))
                    {
                        _toldAboutClassicFeatures = true;
                        Toast("Whiteboard and remote control are on the classic call screen (Settings › New call screen).");
                    }
                    break;
            }
        }
    }

    private NativeCallTile? Local => Tiles.FirstOrDefault(t => t.IsLocal);

    /// <summary>The same user joined from another device of theirs (Fix 12). These identities
    /// are deliberately never added to the tile list.</summary>
    public bool IsMyOtherDevice(string identity) =>
        !string.IsNullOrEmpty(LocalIdentity)
        && identity != LocalIdentity
        && CallIdentity.IsUser(identity, CallIdentity.UserOf(LocalIdentity));

    private void UpdateOtherDeviceNotice() =>
        OtherDeviceNotice = _present.Any(IsMyOtherDevice) ? "Also in this call on another device" : null;

    /// <summary>The screen this call's end should show, or null when it was no move. The
    /// two-device course ends identically for the device that taps and the one that is moved;
    /// the service's MOVED data message settles which one this is.</summary>
    public static string? MovedText(string? reason, string? movedTo)
    {
        var upper = (reason ?? string.Empty).ToUpperInvariant();
        // "DUPLICATE" alone counts as a move. "REMOVED" counts only after a "moved" data message
        // has set movedTo. So reason "participant_removed" with movedTo null gives null and a
        // plain "Call ended".
        var like = upper.Contains("DUPLICATE") || (movedTo is not null && upper.Contains("REMOVED"));
        return like ? "Moved to " + CallDeviceKind.Label(movedTo) + "." : null;
    }

    /// <summary>Found by exact identity first, then by user. A device change inside the grace
    /// window arrives as a new identity for the same person; the tile stays and follows.</summary>
    private NativeCallTile? Find(string identity) =>
        Tiles.FirstOrDefault(t => t.Identity == identity)
        ?? Tiles.FirstOrDefault(t => !t.IsLocal && string.Equals(CallIdentity.UserOf(t.Identity), CallIdentity.UserOf(identity), StringComparison.OrdinalIgnoreCase));

    /// <summary>Spotlight: someone's screen share if anyone in the call is sharing one,
    /// otherwise a lone remote participant on their own screen, otherwise the grid.</summary>
    private void UpdateStage()
    {
        // A remote screen share takes the stage before a lone participant. Our own share never
        // takes it.
        var sharing = Tiles.FirstOrDefault(t => !t.IsLocal && t.ScreenTrackSid != null);
        var remotes = Tiles.Where(t => !t.IsLocal).ToList();
        // With two or more remotes and no share, StageTile is null and the grid shows.
        StageTile = sharing ?? (remotes.Count == 1 ? remotes[0] : null);
    }

    private void Post(string action, object data) =>
        _postToHost(action, JsonSerializer.Serialize(data));

    private void Send(object message)
    {
        // Publishing failures are swallowed, so a send during or after disconnect never throws
        // into callers.
        try { _engine.PublishData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message)), true); }
        catch { /* the room may already be gone */ }
    }

    private void Toast(string message) => ToastRequested?.Invoke(message);

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only a JSON true counts. A missing field, a string "true" or a number gives false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
