/*
 * Three shapes for pinned messages: ConversationPin links a message to a conversation along with
 * who pinned it and when, PinnedMessage carries display text for listing, and PinResult reports
 * success or an error string.
 */
using System;

namespace Telnotor.Common.Models;

public class ConversationPin
{
    public Guid Id { get; set; }
    public string ConversationId { get; set; } = string.Empty;
    public Guid MessageId { get; set; }
    public Guid PinnedByUserId { get; set; }
    public DateTime PinnedAtUtc { get; set; } = DateTime.UtcNow;
}

public sealed class PinnedMessage
{
    public Guid MessageId { get; set; }
    public string ConversationId { get; set; } = string.Empty;
    public string Preview { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public string PinnedByName { get; set; } = string.Empty;
    public DateTime PinnedAtUtc { get; set; }
}

public sealed class PinResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
}
