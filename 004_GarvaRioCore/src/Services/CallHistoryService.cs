using System.Net.Http.Json;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;
using Telnotor.Common.Models;

namespace GarvaRio.Core.Services;

/// <summary>
/// Reads the user's call history from the chat server with the bearer token:
/// <c>GET api/calls/history?userId={userId}</c> → <c>List&lt;CallHistoryEntry&gt;</c>, newest first.
/// </summary>
public sealed class CallHistoryService : ICallHistoryService
{
    private readonly HttpClient _httpClient;

    public CallHistoryService(IAccessTokenProvider? tokenProvider = null)
    {
        _httpClient = ChatApiHttpClient.Create(tokenProvider);
    }

    /// <summary>A failed request throws, so the window shows why the list is empty.</summary>
    public async Task<List<CallHistoryEntry>> GetCallHistoryAsync(string userId)
    {
        using var response = await _httpClient.GetAsync($"api/calls/history?userId={Uri.EscapeDataString(userId)}");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<CallHistoryEntry>>() ?? new List<CallHistoryEntry>();
    }
}
