using System.Net.Http.Json;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;
using Telnotor.Common.Models;

namespace GarvaRio.Core.Services;

/// <summary>
/// Guest join links for a group, on the chat server with the bearer token:
/// <list type="bullet">
///   <item><c>POST api/groups/{groupId}/guest-invites</c> with a <see cref="CreateChatGuestInviteRequest"/>
///         → <see cref="ChatGuestInviteResult"/>;</item>
///   <item><c>GET api/groups/{groupId}/guest-invites?callerId=</c> → <c>List&lt;ChatGuestInviteRow&gt;</c>;</item>
///   <item><c>DELETE api/guest-invites/{inviteId}?callerId=</c>.</item>
/// </list>
/// A refusal carries its reason as the body, which becomes the exception message the dialog shows.
/// </summary>
public sealed class ChatGuestService : IChatGuestService
{
    private readonly HttpClient _httpClient;

    public ChatGuestService(IAccessTokenProvider? tokenProvider = null)
    {
        _httpClient = ChatApiHttpClient.Create(tokenProvider);
    }

    public async Task<ChatGuestInviteResult> CreateInviteAsync(string groupId, CreateChatGuestInviteRequest request)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/groups/{Uri.EscapeDataString(groupId)}/guest-invites", request);
        await ThrowIfRefusedAsync(response, "The invite could not be created");
        return await response.Content.ReadFromJsonAsync<ChatGuestInviteResult>()
               ?? throw new InvalidOperationException("The invite response was empty.");
    }

    public async Task<List<ChatGuestInviteRow>> ListInvitesAsync(string groupId, string callerId)
    {
        using var response = await _httpClient.GetAsync(
            $"api/groups/{Uri.EscapeDataString(groupId)}/guest-invites?callerId={Uri.EscapeDataString(callerId)}");
        await ThrowIfRefusedAsync(response, "The invites could not be loaded");
        return await response.Content.ReadFromJsonAsync<List<ChatGuestInviteRow>>() ?? new List<ChatGuestInviteRow>();
    }

    public async Task RevokeInviteAsync(Guid inviteId, string callerId)
    {
        using var response = await _httpClient.DeleteAsync(
            $"api/guest-invites/{inviteId}?callerId={Uri.EscapeDataString(callerId)}");
        await ThrowIfRefusedAsync(response, "The invite could not be revoked");
    }

    /// <summary>The server's text wins; an empty body falls back to the status code.</summary>
    private static async Task ThrowIfRefusedAsync(HttpResponseMessage response, string what)
    {
        if (response.IsSuccessStatusCode) return;
        var body = (await response.Content.ReadAsStringAsync()).Trim().Trim('"');
        throw new InvalidOperationException(
            string.IsNullOrWhiteSpace(body) ? $"{what} ({(int)response.StatusCode})." : body);
    }
}
