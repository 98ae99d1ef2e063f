using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.Core.Services;

/// <summary>
/// Profile photos from the identity service. Identical in-flight requests are coalesced,
/// and a "no photo" answer is remembered for a while.
/// </summary>
public class IdentityPhotoApiService
{
    private readonly HttpClient _httpClient;
    private readonly ILoggerService? _logger;
    private readonly string _baseUrl;

    /// <summary>
    /// Process-wide "no photo" memory, shared across instances: a bubble avatar, the
    /// conversation header and an own-profile refresh must not each re-ask about a user
    /// who has no photo.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> _noPhotoUntilUtc = new();

    /// <summary>How long "this user has no photo" is remembered.</summary>
    internal static readonly TimeSpan NoPhotoMemory = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Lazily started fetches by request path, so concurrent callers share ONE request instead of
    /// each issuing their own. Entry is removed when the fetch completes.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<(PhotoLookupStatus Status, byte[]? Bytes)>>> _inFlight = new();

    /// <param name="identityAuthority">Identity (and photo) base URL.</param>
    /// <param name="tokenProvider">
    /// When given, attaches <c>Authorization: Bearer</c> on every request. Optional.
    /// </param>
    public IdentityPhotoApiService(
        string identityAuthority,
        IAccessTokenProvider? tokenProvider = null,
        ILoggerService? logger = null)
    {
        // The trailing '/' is trimmed because every path starts with '/'. A base ending in '/'
        // would otherwise produce "//connect/...". A null or empty authority leaves _baseUrl
        // empty, and every call then returns Unavailable or false without sending a request.
        _baseUrl = (identityAuthority ?? string.Empty).TrimEnd('/');
        _logger = logger;
        _httpClient = tokenProvider != null
            ? new HttpClient(new BearerTokenHandler(tokenProvider)) { Timeout = TimeSpan.FromSeconds(30) }
            : new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>Test seam with a custom handler and no token.</summary>
    internal IdentityPhotoApiService(string identityAuthority, HttpMessageHandler handler)
    {
        _baseUrl = (identityAuthority ?? string.Empty).TrimEnd('/');
        _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>Downloads the signed-in user's own profile photo.</summary>
    public Task<(PhotoLookupStatus Status, byte[]? Bytes)> DownloadSelfAsync(CancellationToken cancellationToken = default) =>
        DownloadAsync("/connect/profile/photo", cancellationToken);

    /// <summary>Downloads another user's photo (contact list / directory avatars).</summary>
    public Task<(PhotoLookupStatus Status, byte[]? Bytes)> DownloadForUserAsync(Guid userId, CancellationToken cancellationToken = default) =>
        DownloadAsync($"/connect/profile/photo/{userId}", cancellationToken);

    /// <summary>Forgets every "user has no photo" belief, so the next request re-asks the server.</summary>
    public static void ForgetMissingPhotos()
    {
        _noPhotoUntilUtc.Clear();
    }

    /// <summary>Number of distinct requests currently in flight — exposed for tests.</summary>
    internal int InFlightCount => _inFlight.Count;

    /// <summary>
    /// One request per distinct path at a time. Concurrent callers share the in-flight attempt's
    /// RESULT, never its lifetime:
    /// <list type="bullet">
    /// <item>The request itself runs detached — bound to <c>CancellationToken.None</c>, so a page
    /// unloading mid-flight cannot abort the shared attempt.</item>
    /// <item>Each caller waits on its OWN token (<c>WaitAsync</c>), so cancelling one caller's
    /// wait never cancels a task another caller is awaiting.</item>
    /// </list>
    /// </summary>
    private async Task<(PhotoLookupStatus Status, byte[]? Bytes)> DownloadAsync(string relativePath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(_baseUrl))
            return (PhotoLookupStatus.Unavailable, null);

        // The key is the relative path, so the own photo and each user id are remembered
        // separately. Expired entries are not removed, only ignored, until a new 404 overwrites
        // them or ForgetMissingPhotos clears them all.
        if (_noPhotoUntilUtc.TryGetValue(relativePath, out var until) && until > DateTime.UtcNow)
            return (PhotoLookupStatus.NotFound, null);

        // Wrapped in Lazy so that when callers race in GetOrAdd, only the stored Lazy's Value is
        // ever read. A losing caller's Lazy is dropped without starting a second request.
        var mine = new Lazy<Task<(PhotoLookupStatus Status, byte[]? Bytes)>>(() => FetchAsync(relativePath, CancellationToken.None));
        var shared = _inFlight.GetOrAdd(relativePath, mine);
        try
        {
            // The caller's token cancels only this wait. An exception from the fetch itself cannot
            // reach here, because FetchAsync catches everything and returns Unavailable.
            return await shared.Value.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // This caller stopped waiting. The shared attempt keeps running for everyone else.
            return (PhotoLookupStatus.Unavailable, null);
        }
        finally
        {
            // Only the creator clears, and only its own entry, so the next caller starts fresh.
            if (ReferenceEquals(shared, mine))
                _inFlight.TryRemove(new KeyValuePair<string, Lazy<Task<(PhotoLookupStatus Status, byte[]? Bytes)>>>(relativePath, mine));
        }
    }

    private async Task<(PhotoLookupStatus Status, byte[]? Bytes)> FetchAsync(string relativePath, CancellationToken cancellationToken)
    {
        try
        {
            var response = await _httpClient.GetAsync(_baseUrl + relativePath, cancellationToken);
            // Only a 404 is remembered. Any other failure is retried on the next call.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _noPhotoUntilUtc[relativePath] = DateTime.UtcNow + NoPhotoMemory;
                return (PhotoLookupStatus.NotFound, null);
            }
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning($"[IdentityPhotoApi] Download failed: HTTP {response.StatusCode}");
                return (PhotoLookupStatus.Unavailable, null);
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            // A success body without a string photoBase64 is reported as NotFound but not
            // remembered, so it is asked again next time.
            if (!doc.RootElement.TryGetProperty("photoBase64", out var b64) || b64.ValueKind != JsonValueKind.String)
                return (PhotoLookupStatus.NotFound, null);
            // When the in-place decode fails, the string is decoded once more. Input that still is
            // not base64 throws and ends as Unavailable through the catch below.
            if (!b64.TryGetBytesFromBase64(out var bytes))
            {
                bytes = Convert.FromBase64String(b64.GetString() ?? string.Empty);
            }
            return (PhotoLookupStatus.Found, bytes);
        }
        catch (Exception ex)
        {
            _logger?.LogError("[IdentityPhotoApi] Download error: " + ex.Message, ex);
            return (PhotoLookupStatus.Unavailable, null);
        }
    }

    public async Task<bool> UploadSelfAsync(byte[] jpegBytes, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(_baseUrl))
            return false;
        try
        {
            // A successful upload leaves the no-photo memory untouched. A remembered 404 for the
            // own photo keeps answering NotFound until it expires or ForgetMissingPhotos runs.
            var body = new { photoBase64 = Convert.ToBase64String(jpegBytes) };
            var response = await _httpClient.PutAsJsonAsync(_baseUrl + "/connect/profile/photo", body, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning($"[IdentityPhotoApi] Upload failed: HTTP {response.StatusCode}");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError("[IdentityPhotoApi] Upload error: " + ex.Message, ex);
            return false;
        }
    }
}
