using System.Net.Http.Json;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;
using Telnotor.Common.Models;

namespace GarvaRio.Core.Services;

/// <summary>
/// Asks the chat server to open a LiveKit room and mint join tokens, over HTTP under the API base
/// URL with the bearer token:
/// <list type="bullet">
///   <item><c>POST api/LiveKit/session</c> with a <see cref="LiveKitSessionRequest"/> →
///         <see cref="LiveKitSessionResponse"/> (404 when the target is unknown);</item>
///   <item><c>POST api/LiveKit/self-test</c> (no body) → <see cref="LiveKitSelfTestResponse"/>:
///         one room, a publisher and a subscriber session.</item>
/// </list>
/// </summary>
public sealed class LiveKitService : ILiveKitService
{
    private readonly HttpClient _httpClient;

    public LiveKitService(IAccessTokenProvider? tokenProvider = null)
    {
        _httpClient = ChatApiHttpClient.Create(tokenProvider);
    }

    /// <summary>A target the server does not know (404) gives null; other failures throw.</summary>
    public async Task<LiveKitSessionResponse?> CreateSessionAsync(string currentUserId, string targetId, bool isGroup, bool startWithVideo)
    {
        using var response = await _httpClient.PostAsJsonAsync("api/LiveKit/session", new LiveKitSessionRequest
        {
            CurrentUserId = currentUserId,
            TargetId = targetId,
            IsGroup = isGroup,
            StartWithVideo = startWithVideo,
        });
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<LiveKitSessionResponse>();
    }

    public async Task<LiveKitSelfTestResponse> CreateSelfTestSessionAsync()
    {
        using var response = await _httpClient.PostAsync("api/LiveKit/self-test", null);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<LiveKitSelfTestResponse>()
               ?? throw new InvalidOperationException("Self-test session response was empty.");
    }
}
