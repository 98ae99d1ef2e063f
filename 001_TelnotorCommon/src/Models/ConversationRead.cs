/*
 * ConversationRead tracks one user's read position in a conversation, with LastReadMessageId
 * nullable. MessageSeenBy groups MessageReadReceipt entries for one message into Seen and NotSeen
 * lists, and both lists start empty.
 */
using System;

namespace Telnotor.Common.Models;

public class ConversationRead
{
    public string ConversationId { get; set; } = string.Empty;
    public Guid UserId { get; set; }
    public Guid? LastReadMessageId { get; set; }
    public DateTime LastReadAtUtc { get; set; } = DateTime.UtcNow;
}

public record MessageReadReceipt(
    Guid UserId,
    string Name,
    DateTime? ReadAtUtc);

public class MessageSeenBy
{
    public Guid MessageId { get; set; }

    public List<MessageReadReceipt> Seen { get; set; } = [];
    public List<MessageReadReceipt> NotSeen { get; set; } = [];

    public bool SuppressedByPrivacy { get; set; }
}
