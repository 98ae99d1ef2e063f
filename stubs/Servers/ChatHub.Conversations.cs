// Stands in for the chat server's per-conversation hub methods ({ApiBaseUrl}/chathub), as the client's
// SignalRChatService calls them; the records are in ConversationStore and ScheduledMessages. A
// conversation is a group id or a direct "{smaller}_{larger}" id, and the caller must be in it.
//
//   ClearConversation(targetId, isGroup) -> DateTime      hides what the conversation holds so far from the caller
//   MuteConversation(targetId, isGroup, untilUtc?) -> MutedConversation    } ConversationMuteChanged(targetId, isGroup,
//   UnmuteConversation(targetId, isGroup)                                  }   untilUtc, muted) to the caller's devices
//   GetMutedConversations() -> List<MutedConversation>     the caller's mutes still running
//   PinMessage(messageId) / UnpinMessage(messageId) -> PinResult   PinsChanged(conversationId, pins) to the conversation
//   GetPinnedMessages(conversationId) -> List<PinnedMessage>       newest first
//   ScheduleMessage(conversationId, content, sendAtUtc, type, attachmentFileName, attachmentUrl) -> MessageActionResult {Id}
//   GetScheduledMessages(conversationId) -> List<ScheduledMessageInfo>   the caller's, still waiting
//   CancelScheduledMessage(id) -> MessageActionResult      (the message goes at its time as a normal message)
//   SaveMessage(messageId) / UnsaveMessage(messageId) -> MessageActionResult
//   GetSavedMessages() -> List<SavedMessageInfo>           the latest saved first, with chat, sender, time and preview
//   GetChatRetention() -> ChatRetentionInfo                the retention of the caller's groups that have one
//   ForwardMessage(messageId, targets) -> List<ForwardResult>   a copy to each target (a user id or "group:{id}")
//   Typing(conversationId)                                 Typing(conversationId, senderName) to the others in it
// A refusal the user should read is a HubException (its text reaches the client) or a result with Ok false.
using Microsoft.AspNetCore.SignalR;
using Telnotor.Common.enums;
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

public sealed partial class ChatHub
{
    private ConversationStore Conversations => Context.GetHttpContext()!.RequestServices.GetRequiredService<ConversationStore>();
    private ScheduledMessages Scheduled => Context.GetHttpContext()!.RequestServices.GetRequiredService<ScheduledMessages>();

    #region Clear and mute

    public DateTime ClearConversation(string targetId, bool isGroup)
    {
        var me = Me;
        var now = DateTime.UtcNow;
        Conversations.HideBefore(ConversationOf(targetId, isGroup, me), me.Id, now);
        return now;
    }

    public async Task<MutedConversation?> MuteConversation(string targetId, bool isGroup, DateTime? untilUtc)
    {
        var me = Me;
        ConversationOf(targetId, isGroup, me);
        var until = untilUtc is { } u ? AsUtc(u) : (DateTime?)null;
        if (until <= DateTime.UtcNow) throw new HubException("That time has already passed.");
        var mute = new MutedConversation(targetId, isGroup, until);
        Conversations.Mute(me.Id, mute);
        await Clients.Group(UserGroup(me.Id)).SendAsync("ConversationMuteChanged", targetId, isGroup, until, true);
        return mute;
    }

    public async Task UnmuteConversation(string targetId, bool isGroup)
    {
        var me = Me;
        ConversationOf(targetId, isGroup, me);
        Conversations.Unmute(me.Id, targetId);
        await Clients.Group(UserGroup(me.Id)).SendAsync("ConversationMuteChanged", targetId, isGroup, (DateTime?)null, false);
    }

    public List<MutedConversation> GetMutedConversations() => Conversations.Mutes(Me.Id, DateTime.UtcNow);

    #endregion

    #region Pins

    public async Task<PinResult> PinMessage(Guid messageId)
    {
        var me = Me;
        var message = VisibleMessage(messageId, me);
        if (!Conversations.Pin(message, me.Id)) return new PinResult { Ok = false, Error = "That message is pinned already." };
        await PushPinsAsync(message.ConversationId);
        return new PinResult { Ok = true };
    }

    public async Task<PinResult> UnpinMessage(Guid messageId)
    {
        var message = VisibleMessage(messageId, Me);
        if (!Conversations.Unpin(message.Id)) return new PinResult { Ok = false, Error = "That message is not pinned." };
        await PushPinsAsync(message.ConversationId);
        return new PinResult { Ok = true };
    }

    public List<PinnedMessage> GetPinnedMessages(string conversationId)
    {
        var me = Me;
        if (!IsInConversation(conversationId, me)) throw new HubException("You are not in this conversation.");
        return PinsOf(conversationId);
    }

    private Task PushPinsAsync(string conversationId) =>
        Audience(conversationId).SendAsync("PinsChanged", conversationId, PinsOf(conversationId));

    /// <summary>The conversation's pins as the client shows them; a pin whose message is gone is left out.</summary>
    private List<PinnedMessage> PinsOf(string conversationId) =>
        Conversations.Pins(conversationId)
            .Select(pin => (Pin: pin, Message: _store.Find(pin.MessageId)))
            .Where(p => p.Message is not null)
            .Select(p => new PinnedMessage
            {
                MessageId = p.Pin.MessageId,
                ConversationId = p.Pin.ConversationId,
                Preview = Preview(p.Message!),
                SenderName = p.Message!.SenderName,
                PinnedByName = _users.Find(p.Pin.PinnedByUserId.ToString())?.DisplayName ?? string.Empty,
                PinnedAtUtc = p.Pin.PinnedAtUtc,
            })
            .ToList();

    #endregion

    #region Scheduled messages

    public MessageActionResult ScheduleMessage(string conversationId, string content, DateTime sendAtUtc, MessageType type,
        string? attachmentFileName, string? attachmentUrl)
    {
        var me = Me;
        if (!IsInConversation(conversationId, me)) return new MessageActionResult { Ok = false, Error = "You are not in this conversation." };
        if (_users.FindGroup(conversationId) is { } group && !group.CanPost(me.Id))
            return new MessageActionResult { Ok = false, Error = "Only the channel's owner can post in an announcement channel." };
        if (string.IsNullOrWhiteSpace(content) && attachmentUrl is null)
            return new MessageActionResult { Ok = false, Error = "There is nothing to send." };
        var sendAt = AsUtc(sendAtUtc);
        if (sendAt <= DateTime.UtcNow) return new MessageActionResult { Ok = false, Error = "That time has already passed." };
        var row = Scheduled.Add(me, conversationId, content ?? string.Empty, type, attachmentFileName, attachmentUrl, sendAt);
        return new MessageActionResult { Ok = true, Id = row.Id };
    }

    public List<ScheduledMessageInfo> GetScheduledMessages(string conversationId) =>
        Scheduled.Pending(Me.Id, conversationId)
            .Select(s => new ScheduledMessageInfo { Id = s.Id, SendAtUtc = s.SendAtUtc, Preview = Preview(s.Content, s.AttachmentFileName) })
            .ToList();

    public MessageActionResult CancelScheduledMessage(Guid id) =>
        Scheduled.Cancel(Me.Id, id)
            ? new MessageActionResult { Ok = true, Id = id }
            : new MessageActionResult { Ok = false, Error = "That message is not waiting to be sent any more." };

    #endregion

    #region Saved messages

    public MessageActionResult SaveMessage(Guid messageId)
    {
        var me = Me;
        var message = VisibleMessage(messageId, me);
        return Conversations.Save(me.Id, message.Id)
            ? new MessageActionResult { Ok = true }
            : new MessageActionResult { Ok = false, Error = "That message is saved already." };
    }

    public MessageActionResult UnsaveMessage(Guid messageId) =>
        Conversations.Unsave(Me.Id, messageId)
            ? new MessageActionResult { Ok = true }
            : new MessageActionResult { Ok = false, Error = "That message is not saved." };

    /// <summary>The caller's saved messages still there for them.</summary>
    public List<SavedMessageInfo> GetSavedMessages()
    {
        var me = Me;
        return Conversations.Saved(me.Id)
            .Select(s => _store.Find(s.MessageId))
            .Where(m => m is not null && IsInConversation(m.ConversationId, me) && Conversations.IsVisible(m, me.Id))
            .Select(m => new SavedMessageInfo
            {
                MessageId = m!.Id, ConversationId = m.ConversationId, ConversationTitle = ChatName(m.ConversationId, me.Id, _users),
                SenderName = m.SenderName, SentAtUtc = m.Timestamp, Preview = Preview(m),
            })
            .ToList();
    }

    #endregion

    #region Retention, forward, typing

    public ChatRetentionInfo GetChatRetention() => new()
    {
        CompanyDays = null,
        GroupDays = _users.GroupsOf(Me.Id).Where(g => g.RetentionDays is not null)
            .ToDictionary(g => g.Id.ToString(), g => g.RetentionDays!.Value),
    };

    public async Task<List<ForwardResult>> ForwardMessage(Guid messageId, List<string> targets)
    {
        var me = Me;
        var original = VisibleMessage(messageId, me);
        if (original.Type is not (MessageType.Text or MessageType.Image or MessageType.File))
            throw new HubException("Only a message can be forwarded; a card belongs to its conversation.");

        var results = new List<ForwardResult>();
        foreach (var target in targets)
        {
            string? conversationId = null, error = null;
            if (target.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
            {
                var group = _users.FindGroup(target["group:".Length..]);
                if (group is null || !group.Members.Contains(me.Id)) error = "You are not in that group.";
                else if (!group.CanPost(me.Id)) error = $"Only the owner of #{group.Name} can post there.";
                else conversationId = group.Id.ToString();
            }
            else if (_users.Find(target) is { } person) conversationId = ChatStore.DirectConversationId(me.Id, person.Id);
            else error = "There is no such person.";

            if (conversationId is null)
            {
                results.Add(new ForwardResult { Ok = false, Error = error, Target = target });
                continue;
            }
            var copy = NewMessage(_store, me, conversationId, original.Content, original.Type, original.AttachmentFileName,
                original.AttachmentUrl, null, null);
            copy.IsForwarded = true;
            _store.Add(copy);
            await DeliverAsync(Clients, _store, copy, Context.ConnectionId);
            results.Add(new ForwardResult { Ok = true, Message = copy, Target = target });
        }
        return results;
    }

    public async Task Typing(string conversationId)
    {
        var me = Me;
        if (!IsInConversation(conversationId, me)) return;
        var others = ChatStore.DirectParticipants(conversationId) is { } pair
            ? Clients.Group(UserGroup(pair.Item1 == me.Id ? pair.Item2 : pair.Item1))
            : Clients.GroupExcept(conversationId, _store.ConnectionsOf(me.Id));
        await others.SendAsync("Typing", conversationId, me.DisplayName);
    }

    #endregion

    #region Conversation helpers

    /// <summary>The conversation id of the caller's chat with a group or a person; throws when there is none.</summary>
    private string ConversationOf(string targetId, bool isGroup, StubUser me) => isGroup
        ? MemberGroup(targetId, me).Id.ToString()
        : ChatStore.DirectConversationId(me.Id, (_users.Find(targetId) ?? throw new HubException("Unknown user.")).Id);

    /// <summary>A conversation's name as the viewer's chat list shows it: the group's, or the other person's.</summary>
    internal static string ChatName(string conversationId, Guid viewer, UserDirectory users) =>
        ChatStore.DirectParticipants(conversationId) is { } pair
            ? users.Find((pair.Item1 == viewer ? pair.Item2 : pair.Item1).ToString())?.DisplayName ?? string.Empty
            : users.FindGroup(conversationId)?.Name ?? string.Empty;

    /// <summary>A line that stands for the message in lists: its text, cut short, or what it carries.</summary>
    internal static string Preview(ChatMessage message) => message.Type switch
    {
        MessageType.Poll => "📊 Poll",
        MessageType.Event => "📅 Event",
        MessageType.MeetingInvite => "📅 " + (MeetingInviteContent.TryParse(message.Content)?.Title ?? "Meeting"),
        _ => Preview(message.Content, message.AttachmentFileName),
    };

    private static string Preview(string content, string? attachmentFileName)
    {
        var text = string.IsNullOrWhiteSpace(content) ? attachmentFileName ?? string.Empty : content.Trim();
        return text.Length > 80 ? text[..80] + "…" : text;
    }

    #endregion
}
