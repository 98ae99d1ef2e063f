/*
 * Wraps the server's filing endpoints for recorded calls and chats in one HttpClient, whose
 * BearerTokenHandler adds the access token to each request. Each method sends one request to a
 * path relative to the API base. Failures come back as values instead of exceptions: lookups
 * return null or an empty list, and the two filing calls return a (filing, error) pair whose error
 * text is ready to show. Failures are logged when a logger was given. The only state shared
 * between methods is the client, so they can be called in any order.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Services;

namespace GarvaRio.Core.Records;

/// <summary>
/// Talks to the server's Recorded Calls filing endpoints through the
/// token-injected <see cref="BearerTokenHandler"/> pipeline.
/// Filing is server-authoritative: refusals come back as a calm message
/// instead of an exception.
/// </summary>
public sealed class MeetingFilingClient
{
    private readonly HttpClient _http;
    private readonly ILoggerService? _logger;

    public MeetingFilingClient(IAccessTokenProvider tokenProvider, ILoggerService? logger = null)
    {
        // The base must end in a slash so relative paths append to it: with a base ending in /v1,
        // "api/meetings" would otherwise replace the v1 segment instead of following it.
        var baseUri = new Uri(SignalRChatService.ApiBaseUrl.EndsWith("/", StringComparison.Ordinal)
            ? SignalRChatService.ApiBaseUrl
            : SignalRChatService.ApiBaseUrl + "/");
        // HttpClient cancels requests that run past 30 seconds, and they land in each method's
        // catch block like any other failure.
        _http = new HttpClient(new BearerTokenHandler(tokenProvider, null))
        {
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromSeconds(30)
        };
        _logger = logger;
    }

    public async Task<FilingContextDto?> GetContextAsync(CancellationToken ct = default)
    {
        try
        {
            // A non-success status, a thrown exception and unreadable JSON all yield null, so
            // callers cannot tell a refusal from an outage.
            using var resp = await _http.GetAsync("api/meetings/filing/context", ct);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<FilingContextDto>(ct);
        }
        catch (Exception ex) { _logger?.LogWarning("[Filing] context failed: " + ex.Message); return null; }
    }

    /// <summary>
    /// File a call into the vault. Returns a calm error message on refusal —
    /// the server is authoritative on the grant gate.
    /// </summary>
    public async Task<(MeetingFilingDto? Filing, string? Error)> FileAsync(
        Guid meetingId, Guid workspaceId, Guid? folderId, Guid? documentTypeId,
        string sensitivity, CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync(
                $"api/meetings/{meetingId}/file",
                new { workspaceId, folderId, documentTypeId, sensitivity }, ct);
            // The body is read before the status check because refusals carry their reason in it:
            // a 403 whose body is {"error":"..."} returns that text, and one with no usable body
            // returns "Filing was refused (403)."
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return (null, ErrorOf(body) ?? $"Filing was refused ({(int)resp.StatusCode}).");

            // The Web options read camelCase property names case-insensitively.
            return (JsonSerializer.Deserialize<MeetingFilingDto>(body, JsonSerializerOptions.Web), null);
        }
        catch (Exception ex)
        {
            // Any exception here, cancellation included, reaches the caller as a connection
            // message; the real message goes only to the log.
            _logger?.LogWarning($"[Filing] file failed for meeting {meetingId}: {ex.Message}");
            return (null, "Couldn't reach the server — check the connection and try again.");
        }
    }

    public async Task<FilingHintsDto?> GetHintsAsync(Guid meetingId, CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync($"api/meetings/{meetingId}/filing/hints", ct);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<FilingHintsDto>(ct);
        }
        catch (Exception ex) { _logger?.LogWarning("[Filing] hints failed: " + ex.Message); return null; }
    }

    /// <summary>Server-side filing recommendation.
    /// Returns the raw text for <see cref="MeetingRecommendation.TryParseAi"/>.</summary>
    public async Task<string?> RecommendAiAsync(string prompt, CancellationToken ct = default)
    {
        try
        {
            // The prompt is sent as {"prompt": ...}, and the reply's text property holds the
            // model's raw answer; a reply without that property yields null.
            using var resp = await _http.PostAsJsonAsync("api/meetings/filing/recommend-ai", new { prompt }, ct);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            return doc.RootElement.TryGetProperty("text", out var t) ? t.GetString() : null;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex) { _logger?.LogWarning("[Filing] AI recommend failed: " + ex.Message); return null; }
    }

    public async Task<List<MeetingFilingDto>> GetStatusAsync(Guid meetingId, CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync($"api/meetings/{meetingId}/filing", ct);
            // An empty list stands for both "no filings" and a failed request.
            if (!resp.IsSuccessStatusCode) return [];
            return await resp.Content.ReadFromJsonAsync<List<MeetingFilingDto>>(ct) ?? [];
        }
        catch (Exception ex) { _logger?.LogWarning("[Filing] status failed: " + ex.Message); return []; }
    }

    /// <summary>Re-attach the saved MOM to this call's vault file — the fix
    /// when the MOM was generated after the call was filed.</summary>
    public async Task<int?> AttachMomAsync(Guid meetingId, CancellationToken ct = default)
    {
        try
        {
            // Posts with no content; the meeting id in the path is the only input.
            using var resp = await _http.PostAsync($"api/meetings/{meetingId}/filing/attach-mom", null, ct);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // Null means the request failed, and 0 means success with no added property. A
            // non-numeric added value throws, is caught below and also gives null.
            return doc.RootElement.TryGetProperty("added", out var a) ? a.GetInt32() : 0;
        }
        catch (Exception ex) { _logger?.LogWarning("[Filing] attach-mom failed: " + ex.Message); return null; }
    }

    /// <summary>File a chat time-window into the vault.</summary>
    public async Task<(MeetingFilingDto? Filing, string? Error)> FileChatAsync(
        string conversationId, DateTime fromUtc, DateTime toUtc,
        Guid workspaceId, Guid? folderId, Guid? documentTypeId, string sensitivity,
        CancellationToken ct = default)
    {
        try
        {
            // The conversation id is escaped so that characters such as '/' or '?' stay inside one
            // path segment instead of changing the route.
            using var resp = await _http.PostAsJsonAsync(
                "api/chats/" + Uri.EscapeDataString(conversationId) + "/file",
                new { fromUtc, toUtc, workspaceId, folderId, documentTypeId, sensitivity }, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return (null, ErrorOf(body) ?? $"Filing was refused ({(int)resp.StatusCode}).");
            return (JsonSerializer.Deserialize<MeetingFilingDto>(body, JsonSerializerOptions.Web), null);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("[Filing] chat file failed: " + ex.Message);
            return (null, "Couldn't reach the server — check the connection and try again.");
        }
    }

    /// <summary>A chat's filing rows.</summary>
    public async Task<List<MeetingFilingDto>> GetChatStatusAsync(string conversationId, CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync("api/chats/" + Uri.EscapeDataString(conversationId) + "/filing", ct);
            if (!resp.IsSuccessStatusCode) return [];
            return await resp.Content.ReadFromJsonAsync<List<MeetingFilingDto>>(ct) ?? [];
        }
        catch (Exception ex) { _logger?.LogWarning("[Filing] chat status failed: " + ex.Message); return []; }
    }

    /// <summary>
    /// Pulls the error string from a JSON body; an empty or non-JSON body gives null, so the caller
    /// falls back to the status-code message.
    /// </summary>
    private static string? ErrorOf(string body)
    {
        try { using var doc = JsonDocument.Parse(body); return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null; }
        catch (JsonException) { return null; }
    }
}
