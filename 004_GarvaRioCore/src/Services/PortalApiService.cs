using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.Core.Services;

/// <summary>
/// Client of the Telnotor Portal (<c>PortalApiUrl</c>): the signed-in user's seat, plan features,
/// subscription and billing, and the team inbox notice feed. Every request carries the user's
/// bearer token (<see cref="BearerTokenHandler"/>), and the support client sends through it too.
/// <para>Routes, relative to the portal URL (JSON in camelCase, enums as camelCase names such as
/// <c>"enabled"</c> or <c>"readOnly"</c>):</para>
/// <list type="bullet">
/// <item><c>GET api/me/registration</c> → <see cref="PortalRegistrationStatus"/></item>
/// <item><c>GET api/me/features</c> → <see cref="PortalFeatureFlags"/></item>
/// <item><c>GET api/me/subscription</c> → <see cref="PortalSubscriptionStatus"/></item>
/// <item><c>GET api/me/billing-summary</c> → <see cref="PortalBillingSummary"/></item>
/// <item><c>GET api/team-inbox/notices?since={ISO 8601 instant}</c> → <see cref="TeamInboxFeed"/>;
/// 404 on a deployment without the team inbox</item>
/// <item><c>POST api/records/ask</c> with <c>{question}</c> → <see cref="Records.AskAnswerDto"/></item>
/// <item><c>GET api/records/search?q=</c> → a list of <see cref="Records.RecordSearchHitDto"/></item>
/// <item><c>POST api/records/{recordId}/links</c> with <c>{meetingId, conversationId}</c>: links a
/// call or a chat to a record</item>
/// <item>the support routes listed on <see cref="Support.SupportClient"/></item>
/// </list>
/// </summary>
public sealed class PortalApiService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly HttpClient _httpClient;
    private readonly ILoggerService? _logger;
    private readonly string _baseUrl;

    /// <param name="portalApiUrl">
    /// Portal base URL. An empty one sends nothing: every read returns null.
    /// </param>
    public PortalApiService(string portalApiUrl, IAccessTokenProvider tokenProvider, ILoggerService? logger = null)
    {
        // Every path starts with '/', so a trailing '/' on the base is trimmed.
        _baseUrl = (portalApiUrl ?? string.Empty).TrimEnd('/');
        _logger = logger;
        _httpClient = new HttpClient(new BearerTokenHandler(tokenProvider)) { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>The seat behind the current token; null when it cannot be checked.</summary>
    public Task<PortalRegistrationStatus?> GetRegistrationStatusAsync(CancellationToken cancellationToken = default) =>
        GetAsync<PortalRegistrationStatus>("/api/me/registration", cancellationToken);

    /// <summary>The plan's feature flags; null on a failed read.</summary>
    public Task<PortalFeatureFlags?> GetMyFeaturesAsync(CancellationToken cancellationToken = default) =>
        GetAsync<PortalFeatureFlags>("/api/me/features", cancellationToken);

    /// <summary>The workspace's plan; null on a failed read.</summary>
    public Task<PortalSubscriptionStatus?> GetMySubscriptionAsync(CancellationToken cancellationToken = default) =>
        GetAsync<PortalSubscriptionStatus>("/api/me/subscription", cancellationToken);

    /// <summary>This month's billing; null on a failed read.</summary>
    public Task<PortalBillingSummary?> GetMyBillingSummaryAsync(CancellationToken cancellationToken = default) =>
        GetAsync<PortalBillingSummary>("/api/me/billing-summary", cancellationToken);

    /// <summary>
    /// Team inbox notices after <paramref name="since"/>. Status is the HTTP status, 0 when no
    /// answer came; the feed is null unless the answer was a success that could be read.
    /// </summary>
    public async Task<(int Status, TeamInboxFeed? Feed)> GetTeamInboxNoticesAsync(DateTimeOffset since, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(_baseUrl))
            return (0, null);
        int status = 0;
        try
        {
            using var response = await _httpClient.GetAsync(
                _baseUrl + "/api/team-inbox/notices?since=" + Uri.EscapeDataString(since.ToString("o")), cancellationToken);
            status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
                return (status, null);
            return (status, await response.Content.ReadFromJsonAsync<TeamInboxFeed>(Json, cancellationToken));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning($"[Portal] team inbox read failed ({ex.GetType().Name})");
            return (status, null);
        }
    }

    /// <summary>Asks the records vault a question; null when it cannot answer.</summary>
    public async Task<Records.AskAnswerDto?> AskRecordsAsync(string question, CancellationToken cancellationToken = default)
    {
        using var response = await PostAsync("/api/records/ask", new { question }, cancellationToken);
        return response is { IsSuccessStatusCode: true }
            ? await response.Content.ReadFromJsonAsync<Records.AskAnswerDto>(Json, cancellationToken)
            : null;
    }

    /// <summary>Vault records matching <paramref name="query"/>; null on a failed read.</summary>
    public Task<List<Records.RecordSearchHitDto>?> SearchRecordsAsync(string query, CancellationToken cancellationToken = default) =>
        GetAsync<List<Records.RecordSearchHitDto>>("/api/records/search?q=" + Uri.EscapeDataString(query), cancellationToken);

    /// <summary>Links a call (<paramref name="meetingId"/>) or a chat (<paramref name="conversationId"/>) to a record.</summary>
    public async Task<bool> LinkRecordAsync(Guid recordId, Guid? meetingId, string? conversationId, CancellationToken cancellationToken = default)
    {
        using var response = await PostAsync($"/api/records/{recordId}/links", new { meetingId, conversationId }, cancellationToken);
        return response is { IsSuccessStatusCode: true };
    }

    /// <summary>False when no portal URL is configured.</summary>
    internal bool IsConfigured => _baseUrl.Length > 0;

    /// <summary>
    /// Sends one request to <paramref name="relativePath"/> (starting with '/') with the user's
    /// token, for the support client, which reads the answer itself. A network failure throws as
    /// <see cref="HttpClient"/> does.
    /// </summary>
    internal Task<HttpResponseMessage> SendAsync(HttpMethod method, string relativePath, HttpContent? content, CancellationToken cancellationToken) =>
        _httpClient.SendAsync(new HttpRequestMessage(method, _baseUrl + relativePath) { Content = content }, cancellationToken);

    /// <summary>Posts <paramref name="body"/> as JSON; null when nothing could be sent or no answer came.</summary>
    private async Task<HttpResponseMessage?> PostAsync(string relativePath, object body, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(_baseUrl))
            return null;
        try
        {
            var response = await _httpClient.PostAsJsonAsync(_baseUrl + relativePath, body, Json, cancellationToken);
            if (!response.IsSuccessStatusCode)
                _logger?.LogWarning($"[Portal] {relativePath} failed: HTTP {(int)response.StatusCode}");
            return response;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger?.LogWarning($"[Portal] {relativePath} failed ({ex.GetType().Name})");
            return null;
        }
    }

    private async Task<T?> GetAsync<T>(string relativePath, CancellationToken cancellationToken) where T : class
    {
        if (string.IsNullOrEmpty(_baseUrl))
            return null;
        try
        {
            using var response = await _httpClient.GetAsync(_baseUrl + relativePath, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning($"[Portal] {relativePath} failed: HTTP {(int)response.StatusCode}");
                return null;
            }
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken);
        }
        catch (Exception ex)
        {
            // Network, timeout, cancellation and an unreadable body all count as a failed read.
            _logger?.LogWarning($"[Portal] {relativePath} failed ({ex.GetType().Name})");
            return null;
        }
    }
}
