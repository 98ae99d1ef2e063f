/*
 * Holds a message queued for later delivery into a conversation: its sender, type, content,
 * optional attachment name and URL, and due time. Status, SentMessageId and Problem record what
 * became of it.
 */
using Telnotor.Common.enums;

namespace Telnotor.Common.Models;

public class ScheduledMessage
{
    public Guid Id { get; set; }
    public Guid SenderId { get; set; }
    public string ConversationId { get; set; } = string.Empty;
    public MessageType Type { get; set; }
    public string Content { get; set; } = string.Empty;
    public string? AttachmentFileName { get; set; }
    public string? AttachmentUrl { get; set; }

    /// <summary>When the message should be delivered (UTC).</summary>
    public DateTime SendAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Unless set, this is Pending, the zero value of ScheduledMessageStatus.
    /// </summary>
    public ScheduledMessageStatus Status { get; set; }
    public Guid? SentMessageId { get; set; }
    public string? Problem { get; set; }
}
