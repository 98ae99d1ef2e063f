/*
 * Stores one user's mute of one conversation, where a null MutedUntilUtc means no end.
 */
using System;

namespace Telnotor.Common.Models;

public class ConversationMute
{
    public Guid UserId { get; set; }
    public string ConversationId { get; set; } = string.Empty;
    public DateTime? MutedUntilUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Strictly later: a mute ending exactly at nowUtc is already inactive.
    /// </summary>
    public bool IsActive(DateTime nowUtc) => !MutedUntilUtc.HasValue || MutedUntilUtc.Value > nowUtc;
}

public record MutedConversation(string TargetId, bool IsGroup, DateTime? MutedUntilUtc);
