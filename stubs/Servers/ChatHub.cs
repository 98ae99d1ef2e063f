// Stands in for the chat server's SignalR hub ({ApiBaseUrl}/chathub). A small working replacement:
// it stores in ChatStore, fans out to the connections of the people concerned and answers from what
// was stored. Method names, arguments, results and events are the client's
// (004_GarvaRioCore/src/Services/SignalRChatService.cs and SignalRChatService.Hub.cs); a method the
// client calls that is not served gets SignalR's own "Method does not exist" answer, which the client
// treats as "feature absent" where it can.
// This file: connecting, the directory, messages and their actions. The other areas are partial
// files, each listing its methods: ChatHub.Calls.cs (call signalling), ChatHub.Conversations.cs
// (clear, mute, pins, saved and scheduled messages, forward, typing, retention), ChatHub.Cards.cs
// (polls and events), ChatHub.Groups.cs (groups and channels), ChatHub.Profile.cs (status, status
// message, photo) and ChatHub.Meetings.cs (meeting lobby, recording status).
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

    /// <summary>
    /// Registers this connection for the signed-in user; answers the server's id for them. A person's
    /// first connection brings them online for everyone (UserStatusChanged).
    /// </summary>
    public async Task<string> ConnectUser(string userId)
    {
        var me = Me;
        bool cameOnline = !_store.IsOnline(me.Id);
        _store.Connect(me.Id, Context.ConnectionId);
        await Groups.AddToGroupAsync(Context.ConnectionId, UserGroup(me.Id));
        if (cameOnline) await AnnounceStatusAsync(me.Id, Profiles.Status(me.Id));
        return me.Id.ToString();
    }

    /// <summary>A person's last connection gone takes them offline for everyone.</summary>
    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (_users.Find(Context.User?.FindFirst("sub")?.Value) is { } me)
        {
            _store.Disconnect(me.Id, Context.ConnectionId);
            if (!_store.IsOnline(me.Id)) await AnnounceStatusAsync(me.Id, UserStatus.Offline);
        }
        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>Lets this connection receive the group's messages and events.</summary>
    public Task JoinGroup(string groupId) =>
        Groups.AddToGroupAsync(Context.ConnectionId, MemberGroup(groupId, Me).Id.ToString());

    #endregion

    #region Directory

    /// <summary>The chat list: the caller, everyone else in the directory, the caller's groups.</summary>
    public List<ChatUser> GetChatUsers(string currentUserId)
    {
        var me = Me;
        var rows = new List<ChatUser> { WithPresence(me) };
        rows.AddRange(_users.Users.Where(u => u.Id != me.Id).Select(WithPresence));
        rows.AddRange(_users.GroupsOf(me.Id).Select(g => UserDirectory.ToChatUser(g, me.Id)));
        return rows;
    }

    /// <summary>Everybody in the directory.</summary>
    public List<ChatUser> GetAllUsers(string currentUserId) => _users.Users.Select(WithPresence).ToList();

    #endregion

    #region Messages

    public List<ChatMessage> GetConversationHistory(string currentUserId, string targetId, bool isGroup, DateTime? since)
    {
        var me = Me;
        string conversationId = ConversationOf(targetId, isGroup, me);
        // Nothing from before the caller cleared the conversation, or joined a group without its history.
        var from = Conversations.VisibleFrom(conversationId, me.Id);
        return _store.History(conversationId, from is { } f && (since is null || f > since) ? f : since);
    }

    public async Task SendDirectMessage(string senderId, string receiverId, string content, MessageType type,
        string? attachmentFileName, string? attachmentUrl, Guid? replyToMessageId, Guid? clientMessageId)
    {
        var me = Me;
        var receiver = _users.Find(receiverId) ?? throw new HubException("Unknown receiver.");
        var message = NewMessage(_store, me, ChatStore.DirectConversationId(me.Id, receiver.Id), content, type,
            attachmentFileName, attachmentUrl, replyToMessageId, clientMessageId);
        // The same client message id again is a resend of a message already delivered.
        if (!_store.Add(message)) return;
        await DeliverAsync(Clients, _store, message, Context.ConnectionId);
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
        if (!group.CanPost(me.Id)) throw new HubException("Only the channel's owner can post in an announcement channel.");
        var message = NewMessage(_store, me, group.Id.ToString(), content, type, attachmentFileName, attachmentUrl,
            replyToMessageId, clientMessageId);
        if (mentionedUserIds is { Count: > 0 }) message.MentionedUserIds = string.Join(",", mentionedUserIds);
        if (!_store.Add(message)) return;
        await DeliverAsync(Clients, _store, message, Context.ConnectionId);
    }

    /// <summary>
    /// Hands a stored message to everyone it concerns: the other person of a direct chat gets
    /// ReceiveMessage, the group's joined connections ReceiveGroupMessage, and the sender's own
    /// connections, except <paramref name="senderConnection"/> that sent it, OwnMessageSent. What the
    /// server sends on someone's behalf (a scheduled message, a card, a meeting invite) excepts none.
    /// </summary>
    internal static async Task DeliverAsync(IHubClients<IClientProxy> clients, ChatStore store, ChatMessage message, string? senderConnection)
    {
        if (ChatStore.DirectParticipants(message.ConversationId) is { } pair)
        {
            var receiver = pair.Item1 == message.SenderId ? pair.Item2 : pair.Item1;
            if (receiver != message.SenderId)
                await clients.Group(UserGroup(receiver)).SendAsync("ReceiveMessage", message);
        }
        else
        {
            await clients.GroupExcept(message.ConversationId, store.ConnectionsOf(message.SenderId))
                .SendAsync("ReceiveGroupMessage", message.ConversationId, message);
        }
        var own = senderConnection is null
            ? clients.Group(UserGroup(message.SenderId))
            : clients.GroupExcept(UserGroup(message.SenderId), senderConnection);
        await own.SendAsync("OwnMessageSent", message);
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
    /// message as the read mark (their own messages up to it are read). Of a caller who sends no read
    /// receipts only their own devices hear.
    /// </summary>
    public async Task MarkConversationRead(string conversationId, Guid uptoMessageId)
    {
        var me = Me;
        var message = VisibleMessage(uptoMessageId, me);
        if (!string.Equals(message.ConversationId, conversationId, StringComparison.OrdinalIgnoreCase))
            throw new HubException("The message is not in that conversation.");
        var mark = _store.MarkRead(message.ConversationId, me.Id, message.Timestamp);
        var audience = Profiles.SendsReadReceipts(me.Id) ? Audience(message.ConversationId) : Clients.Group(UserGroup(me.Id));
        await audience.SendAsync("ConversationRead", message.ConversationId, me.Id.ToString(), me.DisplayName, mark);
    }

    #endregion

    #region Helpers

    private StubUser Me => _users.Find(Context.User?.FindFirst("sub")?.Value)
        ?? throw new HubException("The signed-in user is not in the directory.");

    internal static string UserGroup(Guid userId) => "user:" + userId;

    private StubGroup MemberGroup(string groupId, StubUser me)
    {
        var group = _users.FindGroup(groupId) ?? throw new HubException("Unknown group.");
        return group.Members.Contains(me.Id) ? group : throw new HubException("You are not a member of this group.");
    }

    private bool IsInConversation(string conversationId, StubUser me) => PeopleOf(conversationId, _users).Contains(me.Id);

    private ChatMessage VisibleMessage(Guid messageId, StubUser me) =>
        _store.Find(messageId) is { } message && IsInConversation(message.ConversationId, me)
            ? message
            : throw new HubException("Unknown message.");

    private ChatMessage OwnMessage(Guid messageId, StubUser me)
    {
        var message = VisibleMessage(messageId, me);
        return message.SenderId == me.Id ? message : throw new HubException("Only the sender can change this message.");
    }

    /// <summary>Everyone a conversation's events go to: both people of a direct chat, or the group.</summary>
    private IClientProxy Audience(string conversationId) => Audience(Clients, conversationId);

    internal static IClientProxy Audience(IHubClients<IClientProxy> clients, string conversationId) =>
        ChatStore.DirectParticipants(conversationId) is { } pair
            ? clients.Groups(UserGroup(pair.Item1), UserGroup(pair.Item2))
            : clients.Group(conversationId);

    /// <summary>
    /// The user with the status the caller sees (their chosen one while connected, else Offline; a
    /// person appearing offline is Offline to others) and their status message.
    /// </summary>
    private ChatUser WithPresence(StubUser user)
    {
        var row = UserDirectory.ToChatUser(user);
        row.Status = StatusSeenBy(user.Id, Me.Id);
        if (Profiles.Message(user.Id, DateTime.UtcNow) is { } message)
        {
            row.StatusMessage = message.Text;
            row.StatusMessageExpiry = message.ExpiresUtc;
        }
        return row;
    }

    internal static ChatMessage NewMessage(ChatStore store, StubUser me, string conversationId, string content, MessageType type,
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
        FileSize = attachmentUrl is null ? 0 : store.ReadFile(attachmentUrl)?.Bytes.LongLength ?? 0,
        ReplyToMessageId = replyToMessageId,
        ReplyToContentPreview = replyToMessageId is { } replyTo ? store.Find(replyTo)?.Content : null,
    };

    #endregion
}
