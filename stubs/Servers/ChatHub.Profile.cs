// Stands in for the chat server's presence and profile methods on the hub ({ApiBaseUrl}/chathub), as
// the client's SignalRChatService calls them; the records are in ProfileStore. The person is always
// the caller (the token's `sub`), whatever user id the client passes.
//
//   ChangeStatus(userId, status)                        UserStatusChanged(userId, status) to everyone; a person
//                                                       appearing offline shows as Offline to others
//   ChangeStatusMessage(userId, message, expiryIso)     UserStatusMessageChanged(userId, message, expiryIso) to everyone;
//                                                       an empty message clears it
//   UpdateProfilePicture(userId) -> true                ProfilePictureUpdated(userId, changedAtUtc) to everyone (the
//                                                       photo itself is on the identity stand-in)
// Connecting and the last disconnect announce the status too (ChatHub.cs).
using Microsoft.AspNetCore.SignalR;
using Telnotor.Common.enums;

namespace GarvaRio.Stubs.Servers;

public sealed partial class ChatHub
{
    private ProfileStore Profiles => Context.GetHttpContext()!.RequestServices.GetRequiredService<ProfileStore>();

    public async Task ChangeStatus(string userId, string status)
    {
        var me = Me;
        if (!Enum.TryParse<UserStatus>(status, ignoreCase: true, out var chosen) || !Enum.IsDefined(chosen))
            throw new HubException("Unknown status.");
        Profiles.SetStatus(me.Id, chosen);
        await AnnounceStatusAsync(me.Id, chosen);
    }

    public async Task ChangeStatusMessage(string userId, string message, string expiryIso)
    {
        var me = Me;
        Profiles.SetMessage(me.Id, message, expiryIso);
        await Clients.All.SendAsync("UserStatusMessageChanged", me.Id.ToString(), message ?? string.Empty, expiryIso ?? string.Empty);
    }

    public async Task<bool> UpdateProfilePicture(string userId)
    {
        var me = Me;
        await Clients.All.SendAsync("ProfilePictureUpdated", me.Id.ToString(), DateTime.UtcNow.ToString("o"));
        return true;
    }

    /// <summary>The status <paramref name="viewerId"/> sees for the user: Offline unless connected, or to others while appearing offline.</summary>
    private UserStatus StatusSeenBy(Guid userId, Guid viewerId)
    {
        if (!_store.IsOnline(userId)) return UserStatus.Offline;
        var status = Profiles.Status(userId);
        return status == UserStatus.AppearOffline && viewerId != userId ? UserStatus.Offline : status;
    }

    /// <summary>Tells everyone the user's status: their own devices the chosen one, the others what they may see.</summary>
    private async Task AnnounceStatusAsync(Guid userId, UserStatus status)
    {
        var own = _store.ConnectionsOf(userId);
        var shown = status == UserStatus.AppearOffline ? UserStatus.Offline : status;
        await Clients.AllExcept(own).SendAsync("UserStatusChanged", userId.ToString(), shown.ToString());
        if (own.Count > 0) await Clients.Clients(own).SendAsync("UserStatusChanged", userId.ToString(), status.ToString());
    }
}
