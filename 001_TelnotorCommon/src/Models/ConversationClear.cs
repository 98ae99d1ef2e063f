/*
 * Per user and conversation, holds a UTC clearing cutoff that defaults to construction time.
 */
using System;

namespace Telnotor.Common.Models;

public class ConversationClear
{
    public Guid UserId { get; set; }
    public string ConversationId { get; set; } = string.Empty;
    public DateTime ClearedBeforeUtc { get; set; } = DateTime.UtcNow;
}
