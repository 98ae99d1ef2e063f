namespace Telnotor.Common.Models;

/// <summary>An in-progress call shown on the dashboard banner so other people can see and join it.</summary>
public sealed class ActiveCallDto
{
    /// <summary>
    /// Cap on how many participants one active call can hold.
    /// </summary>
    public const int MaxParticipants = 20;

    /// <summary>direct | group | meeting.</summary>
    public ActiveCallKind Kind { get; set; }
    /// <summary>
    /// Key identifying the call; group and meeting calls build it with GroupKey or MeetingKey.
    /// </summary>
    public string CallKey { get; set; } = string.Empty;

    /// <summary>The conversation/meeting title, e.g. "Alice" or the group name.</summary>
    public string Title { get; set; } = string.Empty;
    public string? ConversationId { get; set; }
    public bool IsGroupConversation { get; set; }
    public long? EventId { get; set; }
    public string? CallId { get; set; }
    public List<ActiveCallParticipant> Participants { get; set; } = new();
    public DateTime StartedUtc { get; set; }

    /// <summary>Current participant count.</summary>
    public int ParticipantCount { get; set; }
    /// <summary>
    /// Lower-cases the id so that ids differing only in case map to the same key, e.g. "ABC"
    /// becomes "group:abc".
    /// </summary>
    public static string GroupKey(string groupId) => "group:" + groupId.ToLowerInvariant();
    /// <summary>
    /// Example: event 42 gives "meeting:42".
    /// </summary>
    public static string MeetingKey(long eventId) => $"meeting:{eventId}";
}

public sealed class ActiveCallParticipant
{
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
