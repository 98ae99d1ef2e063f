// Stands in for the chat server's SignalR hub ({ApiBaseUrl}/chathub). A small working replacement:
// it stores in ChatStore, fans out to the connections of the people concerned and answers from what
// was stored. Method names, arguments, results and events are the client's
// (004_GarvaRioCore/src/Services/SignalRChatService.cs and SignalRChatService.Hub.cs); a method the
// client calls that is not here gets SignalR's own "Method does not exist" answer, which the client
// treats as "feature absent" where it can.
//
// The caller is always the `sub` of the bearer token (sent as access_token on the query for
// WebSockets); the user ids the client passes as arguments are not trusted over it.
// SignalR groups: "user:{id}" holds the connections registered by ConnectUser, "{groupId}" those
// that called JoinGroup.
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Telnotor.Common.enums;
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

[Authorize]
public sealed partial class ChatHub : Hub
{
    private readonly ChatStore _store;
    private readonly UserDirectory _users;

    public ChatHub(ChatStore store, UserDirectory users)
    {
        _store = store;
        _users = users;
    }

    #region Connection

    /// <summary>Registers this connection for the signed-in user; answers the server's id for them.</summary>
    public async Task<string> ConnectUser(string userId)
    {
        var me = Me;
        _store.Connect(me.Id, Context.ConnectionId);
        await Groups.AddToGroupAsync(Context.ConnectionId, UserGroup(me.Id));
        return me.Id.ToString();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (_users.Find(Context.User?.FindFirst("sub")?.Value) is { } me)
            _store.Disconnect(me.Id, Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    /// <summary>Lets this connection receive the group's messages and events.</summary>
    public Task JoinGroup(string groupId) =>
        Groups.AddToGroupAsync(Context.ConnectionId, MemberGroup(groupId, Me).Id.ToString());

    #endregion

    #region Directory

    /// <summary>The chat list: the caller, the people they have direct messages with, their groups.</summary>
    public List<ChatUser> GetChatUsers(string currentUserId)
    {
        var me = Me;
        var partners = _store.ConversationIds()
            .Select(ChatStore.DirectParticipants)
            .OfType<(Guid A, Guid B)>()
            .Where(p => p.A == me.Id || p.B == me.Id)
            .Select(p => p.A == me.Id ? p.B : p.A)
            .Where(id => id != me.Id)
            .Distinct()
            .Select(id => _users.Find(id.ToString()))
            .OfType<StubUser>();

        var rows = new List<ChatUser> { WithPresence(me) };
        rows.AddRange(partners.Select(WithPresence));
        rows.AddRange(_users.GroupsOf(me.Id).Select(UserDirectory.ToChatUser));
        return rows;
    }

    /// <summary>Everybody in the directory.</summary>
    public List<ChatUser> GetAllUsers(string currentUserId) => _users.Users.Select(WithPresence).ToList();

    #endregion

    #region Messages

    public List<ChatMessage> GetConversationHistory(string currentUserId, string targetId, bool isGroup, DateTime? since)
    {
        var me = Me;
        string conversationId = isGroup
            ? MemberGroup(targetId, me).Id.ToString()
            : ChatStore.DirectConversationId(me.Id, (_users.Find(targetId) ?? throw new HubException("Unknown user.")).Id);
        return _store.History(conversationId, since);
    }

    public async Task SendDirectMessage(string senderId, string receiverId, string content, MessageType type,
        string? attachmentFileName, string? attachmentUrl, Guid? replyToMessageId, Guid? clientMessageId)
    {
        var me = Me;
        var receiver = _users.Find(receiverId) ?? throw new HubException("Unknown receiver.");
        var message = NewMessage(me, ChatStore.DirectConversationId(me.Id, receiver.Id), content, type,
            attachmentFileName, attachmentUrl, replyToMessageId, clientMessageId);
        // The same client message id again is a resend of a message already delivered.
        if (!_store.Add(message)) return;

        if (receiver.Id != me.Id)
            await Clients.Group(UserGroup(receiver.Id)).SendAsync("ReceiveMessage", message);
        await Clients.OthersInGroup(UserGroup(me.Id)).SendAsync("OwnMessageSent", message);
    }

    public Task SendGroupMessage(string senderId, string groupId, string content, MessageType type,
        string? attachmentFileName, string? attachmentUrl, Guid? replyToMessageId, Guid? clientMessageId) =>
        SendToGroupAsync(groupId, content, type, attachmentFileName, attachmentUrl, replyToMessageId, clientMessageId, null);

    public Task SendGroupMessageWithMentions(string senderId, string groupId, string content, MessageType type,
        string? attachmentFileName, string? attachmentUrl, Guid? replyToMessageId, Guid? clientMessageId,
        List<Guid> mentionedUserIds) =>
        SendToGroupAsync(groupId, content, type, attachmentFileName, attachmentUrl, replyToMessageId, clientMessageId, mentionedUserIds);

    private async Task SendToGroupAsync(string groupId, string content, MessageType type, string? attachmentFileName,
        string? attachmentUrl, Guid? replyToMessageId, Guid? clientMessageId, List<Guid>? mentionedUserIds)
    {
        var me = Me;
        var group = MemberGroup(groupId, me);
        var message = NewMessage(me, group.Id.ToString(), content, type, attachmentFileName, attachmentUrl,
            replyToMessageId, clientMessageId);
        if (mentionedUserIds is { Count: > 0 }) message.MentionedUserIds = string.Join(",", mentionedUserIds);
        if (!_store.Add(message)) return;

        // Members get it as a group message; the sender's other devices as their own message.
        await Clients.GroupExcept(group.Id.ToString(), _store.ConnectionsOf(me.Id))
            .SendAsync("ReceiveGroupMessage", group.Id.ToString(), message);
        await Clients.OthersInGroup(UserGroup(me.Id)).SendAsync("OwnMessageSent", message);
    }

    #endregion

    #region Message actions

    public async Task EditMessage(Guid messageId, string newContent, string conversationId)
    {
        var message = OwnMessage(messageId, Me);
        _store.Edit(message, newContent);
        await Audience(message.ConversationId).SendAsync("MessageEdited", messageId, newContent);
    }

    public async Task DeleteMessage(Guid messageId, string conversationId)
    {
        var message = OwnMessage(messageId, Me);
        _store.Remove(messageId);
        await Audience(message.ConversationId).SendAsync("MessageDeleted", messageId);
    }

    /// <summary>Adds the caller's emoji or takes it away; everyone gets the message's full list.</summary>
    public async Task ToggleReaction(Guid messageId, string conversationId, string emoji)
    {
        var me = Me;
        var message = VisibleMessage(messageId, me);
        var reactions = _store.ToggleReaction(message, me.Id, emoji);
        await Audience(message.ConversationId).SendAsync("MessageReactionsChanged", messageId, reactions);
    }

    /// <summary>
    /// Marks the conversation read by the caller up to that message; the others get the time of that
    /// message as the read mark (their own messages up to it are read).
    /// </summary>
    public async Task MarkConversationRead(string conversationId, Guid uptoMessageId)
    {
        var me = Me;
        var message = VisibleMessage(uptoMessageId, me);
        if (!string.Equals(message.ConversationId, conversationId, StringComparison.OrdinalIgnoreCase))
            throw new HubException("The message is not in that conversation.");
        var mark = _store.MarkRead(message.ConversationId, me.Id, message.Timestamp);
        await Audience(message.ConversationId).SendAsync("ConversationRead", message.ConversationId, me.Id.ToString(), me.DisplayName, mark);
    }

    #endregion

    #region Helpers

    private StubUser Me => _users.Find(Context.User?.FindFirst("sub")?.Value)
        ?? throw new HubException("The signed-in user is not in the directory.");

    private static string UserGroup(Guid userId) => "user:" + userId;

    private StubGroup MemberGroup(string groupId, StubUser me)
    {
        var group = _users.FindGroup(groupId) ?? throw new HubException("Unknown group.");
        return group.Members.Contains(me.Id) ? group : throw new HubException("You are not a member of this group.");
    }

    private bool Takes(string conversationId, StubUser me) =>
        ChatStore.DirectParticipants(conversationId) is { } pair
            ? pair.Item1 == me.Id || pair.Item2 == me.Id
            : _users.FindGroup(conversationId)?.Members.Contains(me.Id) == true;

    private ChatMessage VisibleMessage(Guid messageId, StubUser me) =>
        _store.Find(messageId) is { } message && Takes(message.ConversationId, me)
            ? message
            : throw new HubException("Unknown message.");

    private ChatMessage OwnMessage(Guid messageId, StubUser me)
    {
        var message = VisibleMessage(messageId, me);
        return message.SenderId == me.Id ? message : throw new HubException("Only the sender can change this message.");
    }

    /// <summary>Everyone a conversation's events go to: both people of a direct chat, or the group.</summary>
    private IClientProxy Audience(string conversationId) =>
        ChatStore.DirectParticipants(conversationId) is { } pair
            ? Clients.Groups(UserGroup(pair.Item1), UserGroup(pair.Item2))
            : Clients.Group(conversationId);

    private ChatUser WithPresence(StubUser user)
    {
        var row = UserDirectory.ToChatUser(user);
        row.Status = _store.IsOnline(user.Id) ? UserStatus.Online : UserStatus.Offline;
        return row;
    }

    private ChatMessage NewMessage(StubUser me, string conversationId, string content, MessageType type,
        string? attachmentFileName, string? attachmentUrl, Guid? replyToMessageId, Guid? clientMessageId) => new()
    {
        Id = clientMessageId ?? Guid.NewGuid(),
        ConversationId = conversationId,
        SenderId = me.Id,
        SenderName = me.DisplayName,
        SenderDisplayName = me.DisplayName,
        // Type before Content, as the model asks.
        Type = type,
        Content = content ?? string.Empty,
        Timestamp = DateTime.UtcNow,
        AttachmentFileName = attachmentFileName,
        AttachmentUrl = attachmentUrl,
        FileName = attachmentFileName ?? string.Empty,
        FileSize = attachmentUrl is null ? 0 : _store.ReadFile(attachmentUrl)?.Bytes.LongLength ?? 0,
        ReplyToMessageId = replyToMessageId,
        ReplyToContentPreview = replyToMessageId is { } replyTo ? _store.Find(replyTo)?.Content : null,
    };

    #endregion
}
