using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Threading;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.RemoteControl;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.WPF.Services.RemoteControl;

/// <summary>
/// The sharer's half of remote control for one call window (<see cref="RemoteControlScript"/> is the
/// page's half). The control messages ride the call's data channel between the pages; this side gets
/// the page's RC_* actions, decides, and answers with RC_* messages the page relays:
/// <list type="bullet">
///   <item>a share of a whole monitor (RC_SHARE_STARTED) is matched to a monitor of this PC
///         (<see cref="SharedMonitorResolver"/>; several alike are told apart by coloured markers and
///         the colour the share shows, <see cref="MonitorProbe"/>) and offered (RC_AVAILABLE);</item>
///   <item>a request (RC_REQUESTED) asks the sharer (<see cref="RemoteControlConsentPrompt"/>); an
///         offer (RC_GIVE) waits for the viewer's accept (RC_ACCEPTED);</item>
///   <item>a granted session is registered with the chat server, shows the red bar
///         (<see cref="RemoteControlBanner"/>) and replays the controller's input on the shared
///         monitor (<see cref="IRemoteInputService"/>);</item>
///   <item>it ends on Stop, release, the controller leaving, the share stopping, two minutes
///         without input unless the sharer keeps it on, or after two hours.</item>
/// </list>
/// Chat server routes (bearer): <c>POST api/remote-control/sessions</c> with
/// <c>{roomName, controllerIdentity}</c> → <c>{sessionId}</c> (403 when the account may not give
/// control); <c>POST api/remote-control/sessions/{sessionId}/end</c> with <c>{reason}</c>.
/// </summary>
public sealed class RemoteControlHost : IDisposable
{
    private static readonly TimeSpan Silence = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Grace = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Cap = TimeSpan.FromHours(2);

    private readonly string _room;
    private readonly Func<bool> _canGive;
    private readonly Func<HttpClient> _http;
    private readonly string _apiBase;
    private readonly Action<object> _post;
    private readonly Func<double, double, Task<(int R, int G, int B)?>>? _sampleShare;
    private readonly IRemoteInputService? _input;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };

    private MonitorInfo? _monitor;
    private List<MonitorInfo> _candidates = new();
    private readonly List<RemoteControlProbeMarker> _markers = new();
    private bool _asking;
    private (string To, string Name, string OfferId)? _offer;
    private Session? _session;
    private readonly Dictionary<string, DateTime> _deniedAt = new();

    private sealed class Session
    {
        public required string Id { get; init; }
        public required string Controller { get; init; }
        public required string Name { get; init; }
        public required RemoteControlBanner Banner { get; init; }
        public DateTime StartedUtc { get; } = DateTime.UtcNow;
        public DateTime LastInputUtc { get; set; } = DateTime.UtcNow;
        public bool AskedToRenew { get; set; }
    }

    /// <param name="room">The call's room.</param>
    /// <param name="canGive">Whether the account may give remote control now (the plan's feature).</param>
    /// <param name="http">A bearer-authenticated client for the chat server.</param>
    /// <param name="apiBase">The chat server's base URL.</param>
    /// <param name="post">Sends a message to the call page.</param>
    /// <param name="sampleShare">Reads the colour at a point (fractions) of the outgoing share natively;
    /// null asks the page to read it (RC_PROBE).</param>
    public RemoteControlHost(string room, Func<bool> canGive, Func<HttpClient> http, string apiBase, Action<object> post,
        Func<double, double, Task<(int R, int G, int B)?>>? sampleShare)
    {
        _room = room;
        _canGive = canGive;
        _http = http;
        _apiBase = apiBase.TrimEnd('/');
        _post = post;
        _sampleShare = sampleShare;
        _input = AppServices.Services?.GetService<IRemoteInputService>();
        _timer.Tick += (_, _) => CheckTimers();
    }

    /// <summary>Handles a page action; true when it was a remote-control one.</summary>
    public bool HandlePageMessage(string action, JsonElement root)
    {
        if (!action.StartsWith("RC_", StringComparison.Ordinal)) return false;
        switch (action)
        {
            case "RC_SHARE_STARTED": _ = OnShareStartedAsync(Str(root, "surface"), Int(root, "width"), Int(root, "height")); break;
            case "RC_SHARE_STOPPED": ClearProbe(); _monitor = null; _ = EndAsync(RemoteControlEndReason.ShareStopped); break;
            case "RC_PROBE_RESULT": OnProbeResult(Int(root, "r"), Int(root, "g"), Int(root, "b")); break;
            case "RC_REQUESTED": _ = OnRequestedAsync(Str(root, "from"), Str(root, "name")); break;
            case "RC_GIVE": Offer(Str(root, "to"), Str(root, "name")); break;
            case "RC_ACCEPTED":
                if (_offer is { } offer && offer.To == Str(root, "from") && offer.OfferId == Str(root, "offerId"))
                {
                    _offer = null;
                    _ = GrantAsync(offer.To, offer.Name);
                }
                break;
            case "RC_DECLINED": if (_offer?.To == Str(root, "from")) _offer = null; break;
            case "RC_INPUT": OnInput(Str(root, "from"), Str(root, "sessionId"), root); break;
            case "RC_RELEASED": if (_session?.Controller == Str(root, "from")) _ = EndAsync(RemoteControlEndReason.ReleasedByController); break;
            case "RC_PEER_LEFT": if (_session?.Controller == Str(root, "identity")) _ = EndAsync(RemoteControlEndReason.ControllerLeft); break;
            case "RC_STOP": _ = EndAsync(RemoteControlEndReason.StoppedBySharer); break;
        }
        return true;
    }

    private async Task OnShareStartedAsync(string surface, int width, int height)
    {
        ClearProbe();
        _monitor = null;
        if (!_canGive() || _input is null)
        {
            Available(false, "unavailable");
            return;
        }
        _candidates = SharedMonitorResolver.Candidates(_input.GetMonitors(), surface, width, height).ToList();
        if (_candidates.Count == 0)
        {
            Available(false, string.Equals(surface, "monitor", StringComparison.OrdinalIgnoreCase) ? "unknown-monitor" : "not-entire-screen");
            return;
        }
        if (_candidates.Count == 1)
        {
            _monitor = _candidates[0];
            Available(true, null);
            return;
        }

        // Several monitors of the same shape: each gets its own colour, and the share shows which.
        _candidates = _candidates.Take(MonitorProbe.MaxCandidates).ToList();
        for (int i = 0; i < _candidates.Count; i++)
        {
            var marker = new RemoteControlProbeMarker(_candidates[i], MonitorProbe.Colours[i]);
            RemoteControlProtectedWindows.Protect(marker);
            marker.Show();
            _markers.Add(marker);
        }
        if (_sampleShare is null)
        {
            _post(new { type = "RC_PROBE", x = MonitorProbe.CentreX, y = MonitorProbe.CentreY });
            return;
        }
        var colour = await _sampleShare(MonitorProbe.CentreX, MonitorProbe.CentreY);
        OnProbeResult(colour?.R ?? -1, colour?.G ?? -1, colour?.B ?? -1);
    }

    private void OnProbeResult(int r, int g, int b)
    {
        if (_markers.Count == 0) return;
        var index = MonitorProbe.Match(r, g, b, _candidates.Count);
        ClearProbe();
        _monitor = index >= 0 ? _candidates[index] : null;
        Available(_monitor is not null, _monitor is null ? "unknown-monitor" : null);
    }

    private async Task OnRequestedAsync(string from, string name)
    {
        if (_monitor is null || !_canGive()) { Deny(from, "unavailable"); return; }
        if (_asking || _session?.Controller == from) { Deny(from, "busy"); return; }
        if (_deniedAt.TryGetValue(from, out var at) && DateTime.UtcNow - at < TimeSpan.FromMinutes(1)) { Deny(from, "cooldown"); return; }

        _asking = true;
        try
        {
            if (await RemoteControlConsentPrompt.AskAsync(name, theyAsked: true)) await GrantAsync(from, name);
            else
            {
                _deniedAt[from] = DateTime.UtcNow;
                Deny(from, "denied");
            }
        }
        finally
        {
            _asking = false;
        }
    }

    private void Offer(string to, string name)
    {
        if (_monitor is null || !_canGive()) return;
        _offer = (to, name, Guid.NewGuid().ToString("N"));
        _post(new { type = "RC_OFFERED", to, name, offerId = _offer.Value.OfferId });
    }

    /// <summary>Registers the session with the server, then hands control over. A second controller replaces the first.</summary>
    private async Task GrantAsync(string to, string name)
    {
        if (_monitor is not { } monitor) { Deny(to, "unavailable"); return; }
        if (_session is not null) await EndAsync(RemoteControlEndReason.Replaced);

        string? sessionId = null;
        try
        {
            using var http = _http();
            using var response = await http.PostAsJsonAsync(_apiBase + "/api/remote-control/sessions", new { roomName = _room, controllerIdentity = to });
            if (response.IsSuccessStatusCode)
                sessionId = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sessionId").GetString();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException)
        {
            Serilog.Log.Warning(ex, "[RemoteControl] session start failed");
        }
        if (string.IsNullOrEmpty(sessionId)) { Deny(to, "unavailable"); return; }

        var banner = new RemoteControlBanner(name, monitor);
        RemoteControlProtectedWindows.Protect(banner);
        banner.StopClicked += () => _ = EndAsync(RemoteControlEndReason.StoppedBySharer);
        banner.KeepClicked += () =>
        {
            if (_session is null) return;
            _session.LastInputUtc = DateTime.UtcNow;
            _session.AskedToRenew = false;
            _session.Banner.Renewed(_session.Name);
        };
        banner.Show();
        _session = new Session { Id = sessionId, Controller = to, Name = name, Banner = banner };
        _timer.Start();
        _post(new { type = "RC_GRANTED", to, name, sessionId });
    }

    private void OnInput(string from, string sessionId, JsonElement root)
    {
        if (_session is not { } session || session.Controller != from || session.Id != sessionId || _monitor is not { } monitor || _input is null) return;
        session.LastInputUtc = DateTime.UtcNow;
        if (session.AskedToRenew)
        {
            session.AskedToRenew = false;
            session.Banner.Renewed(session.Name);
        }
        if (!root.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array) return;
        foreach (var e in events.EnumerateArray())
        {
            if (ToInput(e) is { } input)
                _input.Replay(input, monitor);
        }
        session.Banner.KeepOnTop();
    }

    /// <summary>An RC_INPUT event (t: m, d, u, w, kd, ku, s) as the input service takes it; unknown kinds are dropped.</summary>
    private static RemoteInputEvent? ToInput(JsonElement e)
    {
        double D(string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
        RemoteInputKind? kind = Str(e, "t") switch
        {
            "m" => RemoteInputKind.Move, "d" => RemoteInputKind.ButtonDown, "u" => RemoteInputKind.ButtonUp,
            "w" => RemoteInputKind.Wheel, "kd" => RemoteInputKind.KeyDown, "ku" => RemoteInputKind.KeyUp,
            "s" => RemoteInputKind.Text, _ => null,
        };
        if (kind is null) return null;
        return new RemoteInputEvent(kind.Value, Math.Clamp(D("x"), 0, 1), Math.Clamp(D("y"), 0, 1), (int)D("b"),
            D("dx"), D("dy"), e.TryGetProperty("c", out _) ? Str(e, "c") : null, e.TryGetProperty("text", out _) ? Str(e, "text") : null);
    }

    private void CheckTimers()
    {
        if (_session is not { } session) { _timer.Stop(); return; }
        var now = DateTime.UtcNow;
        if (now - session.StartedUtc >= Cap) { _ = EndAsync(RemoteControlEndReason.TimeLimit); return; }
        var quiet = now - session.LastInputUtc;
        if (quiet >= Silence + Grace) { _ = EndAsync(RemoteControlEndReason.ControllerSilent); return; }
        if (quiet >= Silence && !session.AskedToRenew)
        {
            session.AskedToRenew = true;
            session.Banner.AskToRenew();
        }
    }

    private async Task EndAsync(RemoteControlEndReason reason)
    {
        if (_session is not { } session) return;
        _session = null;
        _timer.Stop();
        session.Banner.CloseForReal();
        _post(new { type = "RC_ENDED", to = session.Controller, sessionId = session.Id, reason = reason.ToString() });
        try
        {
            using var http = _http();
            using var _ = await http.PostAsJsonAsync($"{_apiBase}/api/remote-control/sessions/{Uri.EscapeDataString(session.Id)}/end",
                new { reason = reason.ToString() });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Serilog.Log.Warning(ex, "[RemoteControl] session end not reported");
        }
    }

    private void Available(bool available, string? reason) => _post(new { type = "RC_AVAILABLE", available, reason });

    private void Deny(string to, string reason) => _post(new { type = "RC_DENIED", to, reason });

    private void ClearProbe()
    {
        foreach (var marker in _markers) marker.Close();
        _markers.Clear();
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;

    private static int Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

    /// <summary>The call window closed: any session ends, the markers go.</summary>
    public void Dispose()
    {
        ClearProbe();
        _ = EndAsync(RemoteControlEndReason.CallEnded);
        _timer.Stop();
    }
}
