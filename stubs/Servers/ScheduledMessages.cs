// Stands in for the chat server's scheduled-message sender: the messages people asked to send later
// (hub ScheduleMessage, ChatHub.Conversations.cs), each on a timer that, at its send time, stores it
// and delivers it as a normal message of its sender (ReceiveMessage / ReceiveGroupMessage to the
// others, OwnMessageSent to all the sender's devices). In memory for the life of the program; a
// sender who may no longer post there by then gets the row marked Failed with the reason.
using Microsoft.AspNetCore.SignalR;
using Telnotor.Common.enums;
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

/// <summary>The scheduled messages and their timers. Every member takes the one lock.</summary>
public sealed class ScheduledMessages : IDisposable
{
    /// <summary>The longest a timer waits at once; a later send time is reached by waiting again.</summary>
    private static readonly TimeSpan LongestWait = TimeSpan.FromDays(30);

    private readonly ChatStore _store;
    private readonly UserDirectory _users;
    private readonly IHubContext<ChatHub> _hub;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, (ScheduledMessage Row, Timer Timer)> _rows = new();

    public ScheduledMessages(ChatStore store, UserDirectory users, IHubContext<ChatHub> hub)
    {
        _store = store;
        _users = users;
        _hub = hub;
    }

    /// <summary>Queues the message and starts its timer.</summary>
    public ScheduledMessage Add(StubUser sender, string conversationId, string content, MessageType type,
        string? attachmentFileName, string? attachmentUrl, DateTime sendAtUtc)
    {
        var row = new ScheduledMessage
        {
            Id = Guid.NewGuid(), SenderId = sender.Id, ConversationId = conversationId, Type = type, Content = content,
            AttachmentFileName = attachmentFileName, AttachmentUrl = attachmentUrl, SendAtUtc = sendAtUtc,
            Status = ScheduledMessageStatus.Pending,
        };
        lock (_gate)
            _rows[row.Id] = (row, new Timer(_ => _ = SendAsync(row.Id), null, Until(sendAtUtc), Timeout.InfiniteTimeSpan));
        return row;
    }

    /// <summary>The sender's messages of the conversation still waiting, soonest first.</summary>
    public List<ScheduledMessage> Pending(Guid senderId, string conversationId)
    {
        lock (_gate)
            return _rows.Values.Select(r => r.Row)
                .Where(r => r.SenderId == senderId && r.Status == ScheduledMessageStatus.Pending
                            && string.Equals(r.ConversationId, conversationId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => r.SendAtUtc)
                .ToList();
    }

    /// <summary>Cancels the sender's waiting message; false when it is not theirs or no longer waiting.</summary>
    public bool Cancel(Guid senderId, Guid id)
    {
        lock (_gate)
        {
            if (!_rows.TryGetValue(id, out var entry) || entry.Row.SenderId != senderId
                || entry.Row.Status != ScheduledMessageStatus.Pending) return false;
            entry.Row.Status = ScheduledMessageStatus.Cancelled;
            entry.Timer.Dispose();
            return true;
        }
    }

    private async Task SendAsync(Guid id)
    {
        ChatMessage message;
        lock (_gate)
        {
            if (!_rows.TryGetValue(id, out var entry) || entry.Row.Status != ScheduledMessageStatus.Pending) return;
            var row = entry.Row;
            if (row.SendAtUtc > DateTime.UtcNow)
            {
                entry.Timer.Change(Until(row.SendAtUtc), Timeout.InfiniteTimeSpan);
                return;
            }
            var sender = _users.Find(row.SenderId.ToString());
            if (sender is null || (_users.FindGroup(row.ConversationId) is { } group && !group.CanPost(sender.Id)))
            {
                row.Status = ScheduledMessageStatus.Failed;
                row.Problem = "The sender can no longer post in this conversation.";
                return;
            }
            message = ChatHub.NewMessage(_store, sender, row.ConversationId, row.Content, row.Type, row.AttachmentFileName,
                row.AttachmentUrl, null, null);
            _store.Add(message);
            row.Status = ScheduledMessageStatus.Sent;
            row.SentMessageId = message.Id;
        }
        await ChatHub.DeliverAsync(_hub.Clients, _store, message, null);
    }

    private static TimeSpan Until(DateTime sendAtUtc)
    {
        var wait = sendAtUtc - DateTime.UtcNow;
        return wait < TimeSpan.Zero ? TimeSpan.Zero : wait > LongestWait ? LongestWait : wait;
    }

    public void Dispose()
    {
        lock (_gate)
            foreach (var entry in _rows.Values) entry.Timer.Dispose();
    }
}
