using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using GarvaRio.Core.Auth;

namespace GarvaRio.Core.Services;

/// <summary>
/// Live captions for a call: requests a transcription session via
/// <c>GET /api/LiveKit/transcribe/session</c>, then streams the call's audio over a
/// WebSocket. The site answers <c>wsUrl</c> together with either a session <c>apiKey</c>
/// (direct connection, audio sent as JSON frames) or none (relay, where this client
/// authenticates with its own token and sends raw PCM as binary frames).
///
/// Only final transcripts are surfaced, and they are display-only: they are never
/// persisted as messages and never reach the send/chat surface.
/// </summary>
public sealed class LiveCaptionClient : IAsyncDisposable
{
    private readonly string _apiRoot;
    private readonly IAccessTokenProvider _tokens;
    private readonly Action<string>? _log;

    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private string? _sessionId;
    private DateTimeOffset? _startedUtc;
    private double _sentSeconds;
    private bool _viaRelay;

    public LiveCaptionClient(string apiBaseUrl, IAccessTokenProvider tokens, Action<string>? log = null)
    {
        _apiRoot = apiBaseUrl.TrimEnd('/');
        _tokens = tokens;
        _log = log;
    }

    /// <summary>A finalized utterance to show. Display-only — unsaved, never sent.</summary>
    public event Action<string>? TranscriptReceived;

    /// <summary>Refused or unreachable, with a user-facing message.</summary>
    public event Action<string>? Failed;

    /// <summary>Raised when the session request is refused with 403, so the UI can explain
    /// and offer the upgrade. <see cref="Failed"/> still carries the message.</summary>
    public event Action? NotEntitled;

    /// <summary>The site's two distinct refusals, so the copy says which is true: a plan
    /// that lacks captions (403) versus a plan check that could not be made
    /// (403 + reason entitlement_unverified).</summary>
    public static async Task<string> DescribeRefusalAsync(HttpResponseMessage resp)
    {
        if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            string? reason = null;
            try
            {
                // An unreadable or non-JSON body, or a non-string reason, is ignored. The refusal
                // is then described as a plan that lacks captions.
                using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                if (doc.RootElement.TryGetProperty("reason", out var r))
                    reason = r.GetString();
            }
            catch
            {
            }
            return reason == "entitlement_unverified"
                ? "Live captions could not check your company's plan just now. Please try again in a minute."
                : "Live captions are not available: your company's plan does not include them right now (the plan may have ended). Ask your company admin to renew it in the Telnotor Portal.";
        }
        return $"Could not start live captions (error {(int)resp.StatusCode}). Please try again.";
    }

    public bool IsRunning => _ws?.State == WebSocketState.Open;
    public string? SessionId => _sessionId;
    public bool ViaRelay => _viaRelay;

    public async Task<bool> StartAsync(string language, CancellationToken ct = default)
    {
        // Any earlier session is stopped first, which also reports that session's minutes.
        await StopAsync();
        try
        {
            using var http = new HttpClient(new BearerTokenHandler(_tokens)) { Timeout = TimeSpan.FromSeconds(10) };
            var lang = string.IsNullOrWhiteSpace(language) ? "unknown" : language;
            var resp = await http.GetAsync(
                _apiRoot + "/api/LiveKit/transcribe/session?language=" + Uri.EscapeDataString(lang), ct);
            if (!resp.IsSuccessStatusCode)
            {
                var why = await DescribeRefusalAsync(resp);
                _log?.Invoke($"[LiveCaptions] session refused: {(int)resp.StatusCode}");
                Failed?.Invoke(why);
                // Failed always fires before NotEntitled for the same 403.
                if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    NotEntitled?.Invoke();
                return false;
            }
            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            _sessionId = root.TryGetProperty("sessionId", out var sid) ? sid.GetString() : null;
            // A missing wsUrl throws here, and an empty one throws in new Uri. Both end in the
            // catch: Failed is raised and StopAsync runs.
            var wsUrl = root.GetProperty("wsUrl").GetString() ?? "";
            var key = root.TryGetProperty("apiKey", out var k) ? k.GetString() : null;
            // A missing, null or empty apiKey selects the relay.
            _viaRelay = string.IsNullOrEmpty(key);
            // The counters are reset before connecting. If the connect fails, StopAsync still
            // reports this session, with 0 minutes.
            _startedUtc = DateTimeOffset.UtcNow;
            _sentSeconds = 0;
            _cts = new CancellationTokenSource();
            _ws = new ClientWebSocket();
            if (_viaRelay)
            {
                // Relay authenticates the signed-in user with their own token.
                var bearer = await _tokens.GetAccessTokenAsync(ct);
                // With no token, the relay is contacted without an Authorization header.
                if (!string.IsNullOrEmpty(bearer))
                    _ws.Options.SetRequestHeader("Authorization", "Bearer " + bearer);
            }
            else
            {
                // DIRECT: the header carries the session key issued by the site.
                _ws.Options.SetRequestHeader("api-subscription-key", key!);
            }
            await _ws.ConnectAsync(new Uri(wsUrl), ct);
            _log?.Invoke("[LiveCaptions] connected via " + (_viaRelay ? "relay" : "direct") + " session=" + _sessionId);
            // The loop gets this socket and token rather than the fields, so StopAsync nulling the
            // fields does not disturb it. Transcript events are raised on a pool thread.
            _ = Task.Run(() => ReadLoopAsync(_ws, _cts.Token));
            return true;
        }
        catch (Exception ex)
        {
            _log?.Invoke("[LiveCaptions] start failed: " + ex.Message);
            Failed?.Invoke("Could not start live captions.");
            await StopAsync();
            return false;
        }
    }

    /// <summary>Sends one raw 16k mono 16-bit PCM chunk. Dropped silently when not
    /// connected or when a send fails — captioning is never the
    /// reason a call does anything else.</summary>
    public async Task SendPcmAsync(byte[] pcm, int count)
    {
        var ws = _ws;
        var ct = _cts?.Token ?? CancellationToken.None;
        // Calls with count <= 0 or no open socket are dropped before anything is counted.
        if (ws == null || ws.State != WebSocketState.Open || count <= 0)
            return;
        try
        {
            // 32000 bytes make one second, so a 3200-byte chunk adds 0.1 s. The count is taken
            // before sending, so failed sends still count; StopAsync caps the total by wall-clock
            // time.
            _sentSeconds += count / 32000.0; // 16000 Hz * 2 bytes
            if (_viaRelay)
            {
                // Relay takes raw PCM as binary frames.
                await ws.SendAsync(new ArraySegment<byte>(pcm, 0, count), WebSocketMessageType.Binary, true, ct);
            }
            else
            {
                // DIRECT: base64 audio wrapped in a JSON text frame.
                var json = JsonSerializer.Serialize(new { audio = new { data = Convert.ToBase64String(pcm, 0, count), encoding = "audio/wav", sample_rate = 16000 } });
                await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, ct);
            }
        }
        catch (Exception ex)
        {
            _log?.Invoke("[LiveCaptions] send failed: " + ex.Message);
        }
    }

    public Task SendPcmBase64Async(string? base64)
    {
        if (string.IsNullOrEmpty(base64))
            return Task.CompletedTask;
        byte[] pcm;
        try
        {
            pcm = Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            // Text that is not base64 is dropped silently, like any other unsendable chunk.
            return Task.CompletedTask;
        }
        return SendPcmAsync(pcm, pcm.Length);
    }

    private async Task ReadLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        // Outside the try so the finally releases it even when the loop is cancelled
        // while awaiting ReceiveAsync (the catch returns from inside try).
        var message = new MemoryStream();
        try
        {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                try
                {
                    // Frames are NOT messages: one JSON transcript can be split
                    // across frames, so frames are collected until the end of message.
                    message.SetLength(0);
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                        if (result.MessageType == WebSocketMessageType.Close)
                            return;
                        message.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);
                    // GetBuffer avoids a copy. Its array can be longer than the data, so only
                    // Length bytes are decoded.
                    var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    using var doc = JsonDocument.Parse(text);
                    var root = doc.RootElement;
                    var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
                    // Only "data" messages with a non-blank transcript reach listeners, trimmed.
                    // Other types are ignored, except "error", which is only logged.
                    if (type == "data" && root.TryGetProperty("data", out var data) && data.TryGetProperty("transcript", out var tr))
                    {
                        var final = tr.GetString();
                        if (!string.IsNullOrWhiteSpace(final))
                            TranscriptReceived?.Invoke(final.Trim());
                    }
                    else if (type == "error")
                    {
                        _log?.Invoke("[LiveCaptions] upstream error: " + text);
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (WebSocketException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _log?.Invoke("[LiveCaptions] read loop: " + ex.Message);
                }
            }
        }
        finally
        {
            message.Dispose();
        }
    }

    public async Task StopAsync()
    {
        // The fields are cleared first, so concurrent SendPcmAsync calls see no socket and drop
        // their audio.
        var ws = _ws;
        var cts = _cts;
        _ws = null;
        _cts = null;
        try { cts?.Cancel(); } catch { }
        if (ws != null)
        {
            try
            {
                if (ws.State == WebSocketState.Open)
                {
                    // The close handshake is given at most 3 seconds before the socket is disposed
                    // anyway.
                    using var close = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", close.Token);
                }
            }
            catch
            {
            }
            ws.Dispose();
        }
        cts?.Dispose();
        // Reports the session's used time so the server can close it.
        var sessionId = _sessionId;
        var started = _startedUtc;
        var sent = _sentSeconds;
        _sessionId = null;
        _startedUtc = null;
        // Without a session id or start time there is nothing to report. This holds for a session
        // that was never started and for a second StopAsync.
        if (string.IsNullOrEmpty(sessionId) || started == null)
            return;
        try
        {
            using var http = new HttpClient(new BearerTokenHandler(_tokens)) { Timeout = TimeSpan.FromSeconds(10) };
            // The minutes reported never exceed the wall-clock time since the session started.
            var elapsedMin = (DateTimeOffset.UtcNow - started.Value).TotalMinutes;
            // Example: 90 s of audio sent within one minute of wall-clock time reports 1 minute.
            // 30 s sent over 2 minutes reports 0.5.
            var groundedMin = Math.Min(sent / 60.0, elapsedMin);
            var body = new StringContent(JsonSerializer.Serialize(new { sessionId, minutes = groundedMin }), Encoding.UTF8, "application/json");
            // Limited only by the 10-second timeout. The response status is not checked, and
            // failures are only logged.
            await http.PostAsync(_apiRoot + "/api/LiveKit/transcribe/session/end", body);
        }
        catch (Exception ex)
        {
            _log?.Invoke("[LiveCaptions] session end not reported: " + ex.Message);
        }
    }

    /// <summary>
    /// Disposal is StopAsync, so it also reports the session's minutes.
    /// </summary>
    public ValueTask DisposeAsync() => new(StopAsync());
}
