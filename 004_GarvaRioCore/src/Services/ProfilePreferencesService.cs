/*
 * Reads and updates the account-wide send-read-receipts setting over HTTP, reducing each server
 * reply to a nullable boolean. The constructor sets the client's base address once, and both calls
 * then use relative paths under it. Both calls share ParseSendReadReceipts to pull the flag from
 * the response body. Null stands for every failure the code catches: a non-success status, a
 * request error, a timeout or cancellation, or a body without a boolean flag. Callers therefore
 * cannot tell those cases apart.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.Core.Services;

/// <summary>Global read-receipt privacy via the GarvaRioService.</summary>
public sealed class ProfilePreferencesService : IProfilePreferencesService
{
    private readonly HttpClient _httpClient;

    public ProfilePreferencesService(IAccessTokenProvider? tokenProvider = null)
    {
        // A trailing slash is needed because relative request paths resolve against BaseAddress.
        // Without it, a base ending in "/svc" would have "svc" replaced rather than extended by
        // "api/chat/profile".
        var baseUrl = SignalRChatService.ApiBaseUrl.EndsWith("/", StringComparison.Ordinal)
            ? SignalRChatService.ApiBaseUrl
            : SignalRChatService.ApiBaseUrl + "/";

        // Without a token provider, requests go out through a plain handler; with one, every
        // request first passes through BearerTokenHandler.
        if (tokenProvider is null)
        {
            _httpClient = new HttpClient { BaseAddress = new Uri(baseUrl) };
            return;
        }

        _httpClient = new HttpClient(new BearerTokenHandler(tokenProvider))
        {
            BaseAddress = new Uri(baseUrl),
        };
    }

    public async Task<bool?> GetReadReceiptsAsync()
    {
        try
        {
            using var response = await _httpClient.GetAsync("api/chat/profile");
            if (!response.IsSuccessStatusCode)
                return null;

            return ParseSendReadReceipts(await response.Content.ReadAsStringAsync());
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException)
        {
            return null;
        }
    }

    public async Task<bool?> SetReadReceiptsAsync(bool enabled)
    {
        try
        {
            // The anonymous object serialises as {"sendReadReceipts": true or false}. The returned
            // value is parsed from the response body, not copied from the argument.
            using var response = await _httpClient.PutAsJsonAsync(
                "api/chat/profile/read-receipts",
                new { sendReadReceipts = enabled });

            if (!response.IsSuccessStatusCode)
                return null;

            return ParseSendReadReceipts(await response.Content.ReadAsStringAsync());
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Scans only top-level properties for a case-insensitive name match whose value is a JSON true
    /// or false. A string "true", a number or a nested property does not count, and the first match
    /// wins. Malformed JSON is swallowed and yields null.
    /// </summary>
    public static bool? ParseSendReadReceipts(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (string.Equals(prop.Name, "sendReadReceipts", StringComparison.OrdinalIgnoreCase)
                    && (prop.Value.ValueKind == JsonValueKind.True || prop.Value.ValueKind == JsonValueKind.False))
                {
                    return prop.Value.GetBoolean();
                }
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }
}
