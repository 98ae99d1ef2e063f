// Stands in for the chat server's group and channel methods on the hub ({ApiBaseUrl}/chathub), as the
// client's SignalRChatService and ChannelsViewModel call them; the groups live in UserDirectory. A
// channel is a group flagged IsChannel that anyone in the company may join; in an announcement channel
// only its creator posts. A channel that holds everyone of the directory is a company channel.
//
//   CreateGroup(groupName, creatorUserId, memberUserIds) -> ChatGroup   GroupCreated(row) to each member
//   GetGroupMembers(groupId) -> List<ChatUser>                          members only
//   AddMemberToGroup(groupId, userId, canSeeHistory) -> bool            MemberAdded(groupId, user) to the group,
//                                                                       GroupCreated(row) to the one added
//   RemoveMemberFromGroup(groupId, userId) -> bool                      MemberRemoved(groupId, userId) to the group and them
//   GetChannels() -> ChannelList                                        every channel, with the caller's membership
//   JoinChannel(channelId) / LeaveChannel(channelId) -> MessageActionResult
//   CreateChannel(name, description, isAnnouncement) -> MessageActionResult {Id}   the creator is its first member
// The connections of whoever joins or leaves are put in or taken out of the group's SignalR group here,
// besides the client's own JoinGroup.
using Microsoft.AspNetCore.SignalR;
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

public sealed partial class ChatHub
{
    #region Groups

    public async Task<ChatGroup> CreateGroup(string groupName, string creatorUserId, List<string> memberUserIds)
    {
        var me = Me;
        var name = groupName?.Trim() ?? string.Empty;
        if (name.Length == 0) throw new HubException("Give the group a name.");
        var members = memberUserIds.Select(_users.Find).OfType<StubUser>().Select(u => u.Id).Prepend(me.Id).Distinct().ToList();
        var group = new StubGroup(Guid.NewGuid(), name, members) { CreatedBy = me.Id };
        _users.AddGroup(group);

        foreach (var member in members)
        {
            await JoinConnectionsAsync(group.Id, member);
            await Clients.Group(UserGroup(member)).SendAsync("GroupCreated", UserDirectory.ToChatUser(group, member));
        }
        return new ChatGroup { Id = group.Id, Name = group.Name, CreatedAt = group.CreatedAt, CreatedByUserId = me.Id };
    }

    public List<ChatUser> GetGroupMembers(string groupId) =>
        MemberGroup(groupId, Me).Members.Select(id => _users.Find(id.ToString())).OfType<StubUser>().Select(WithPresence).ToList();

    public async Task<bool> AddMemberToGroup(string groupId, string userId, bool canSeeHistory)
    {
        var group = MemberGroup(groupId, Me);
        var user = _users.Find(userId) ?? throw new HubException("Unknown user.");
        if (!_users.AddMember(group.Id, user.Id)) return false;
        // Without the history, the group starts for them now.
        if (!canSeeHistory) Conversations.HideBefore(group.Id.ToString(), user.Id, DateTime.UtcNow);

        await Clients.Group(group.Id.ToString()).SendAsync("MemberAdded", group.Id.ToString(), WithPresence(user));
        await JoinConnectionsAsync(group.Id, user.Id);
        await Clients.Group(UserGroup(user.Id)).SendAsync("GroupCreated", UserDirectory.ToChatUser(_users.FindGroup(groupId)!, user.Id));
        return true;
    }

    public async Task<bool> RemoveMemberFromGroup(string groupId, string userId)
    {
        var group = MemberGroup(groupId, Me);
        var user = _users.Find(userId) ?? throw new HubException("Unknown user.");
        if (!_users.RemoveMember(group.Id, user.Id)) return false;

        await Clients.Groups(group.Id.ToString(), UserGroup(user.Id)).SendAsync("MemberRemoved", group.Id.ToString(), user.Id.ToString());
        await LeaveConnectionsAsync(group.Id, user.Id);
        return true;
    }

    #endregion

    #region Channels

    public ChannelList GetChannels()
    {
        var me = Me;
        return new ChannelList
        {
            Channels = _users.Groups.Where(g => g.IsChannel).OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => new ChannelInfo
                {
                    Id = g.Id, Name = g.Name, Description = g.Description, IsAnnouncement = g.IsAnnouncement,
                    IsCompanyChannel = _users.Users.All(u => g.Members.Contains(u.Id)), MemberCount = g.Members.Count, IsMember = g.Members.Contains(me.Id),
                })
                .ToList(),
            CanCreate = true,
        };
    }

    public async Task<MessageActionResult> JoinChannel(Guid channelId)
    {
        var me = Me;
        if (_users.FindGroup(channelId.ToString()) is not { IsChannel: true } channel)
            return new MessageActionResult { Ok = false, Error = "There is no such channel." };
        if (!_users.AddMember(channel.Id, me.Id)) return new MessageActionResult { Ok = false, Error = $"You are in #{channel.Name} already." };
        await Clients.Group(channel.Id.ToString()).SendAsync("MemberAdded", channel.Id.ToString(), WithPresence(me));
        await JoinConnectionsAsync(channel.Id, me.Id);
        return new MessageActionResult { Ok = true, Id = channel.Id };
    }

    public async Task<MessageActionResult> LeaveChannel(Guid channelId)
    {
        var me = Me;
        if (_users.FindGroup(channelId.ToString()) is not { IsChannel: true } channel)
            return new MessageActionResult { Ok = false, Error = "There is no such channel." };
        if (!_users.RemoveMember(channel.Id, me.Id)) return new MessageActionResult { Ok = false, Error = $"You are not in #{channel.Name}." };
        await Clients.Group(channel.Id.ToString()).SendAsync("MemberRemoved", channel.Id.ToString(), me.Id.ToString());
        await LeaveConnectionsAsync(channel.Id, me.Id);
        return new MessageActionResult { Ok = true, Id = channel.Id };
    }

    public async Task<MessageActionResult> CreateChannel(string name, string? description, bool isAnnouncement)
    {
        var me = Me;
        // As the client shows it: trimmed, a leading '#' dropped.
        var clean = (name ?? string.Empty).Trim().TrimStart('#').Trim();
        if (clean.Length == 0) return new MessageActionResult { Ok = false, Error = "Give the channel a name." };
        if (_users.Groups.Any(g => g.IsChannel && string.Equals(g.Name, clean, StringComparison.OrdinalIgnoreCase)))
            return new MessageActionResult { Ok = false, Error = $"There is a #{clean} already." };
        var channel = new StubGroup(Guid.NewGuid(), clean, new List<Guid> { me.Id })
        {
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            IsChannel = true,
            IsAnnouncement = isAnnouncement,
            CreatedBy = me.Id,
        };
        _users.AddGroup(channel);
        await JoinConnectionsAsync(channel.Id, me.Id);
        return new MessageActionResult { Ok = true, Id = channel.Id };
    }

    #endregion

    #region Group helpers

    private async Task JoinConnectionsAsync(Guid groupId, Guid userId)
    {
        foreach (var connection in _store.ConnectionsOf(userId))
            await Groups.AddToGroupAsync(connection, groupId.ToString());
    }

    private async Task LeaveConnectionsAsync(Guid groupId, Guid userId)
    {
        foreach (var connection in _store.ConnectionsOf(userId))
            await Groups.RemoveFromGroupAsync(connection, groupId.ToString());
    }

    #endregion
}
