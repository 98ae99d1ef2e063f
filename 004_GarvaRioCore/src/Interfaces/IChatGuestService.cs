using Telnotor.Common.Models;

namespace GarvaRio.Core.Interfaces;

/// <summary>
/// Guest join links per group. Listing and revoking take the caller's id.
/// </summary>
public interface IChatGuestService
{
    /// <summary>
    /// Host action: mint a join link for <paramref name="groupId"/> (a Garvario group).
    /// </summary>
    Task<ChatGuestInviteResult> CreateInviteAsync(string groupId, CreateChatGuestInviteRequest request);

    /// <summary>Host action: list live (unexpired, unrevoked) join links for a group, for the manage dialog.</summary>
    Task<List<ChatGuestInviteRow>> ListInvitesAsync(string groupId, string callerId);

    /// <summary>Host action: revoke an invite so its join link stops working.</summary>
    Task RevokeInviteAsync(Guid inviteId, string callerId);
}
