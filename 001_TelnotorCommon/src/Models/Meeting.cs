/*
 * Entity model for a meeting and what is derived from it. Participants, transcript segments,
 * artifacts and action items each point back to Meeting through MeetingId and a required Meeting
 * navigation. Each child also carries its own nullable TenantId, so tenant scoping is stored per
 * row and not only on the parent. MeetingIntelligenceEvent uses a long key and nullable links, so
 * an event can exist without any meeting. MeetingLobbyGuest and LobbyDecisionResult are small
 * shapes for lobby admission.
 */
using Telnotor.Common.enums;
using System;
using System.Collections.Generic;

namespace Telnotor.Common.Models;

public class Meeting
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid? TenantId { get; set; }

    /// <summary>
    /// Declared nullable but initialised to an empty string, so a new meeting holds "" rather than
    /// null unless it is set.
    /// </summary>
    public string? ConversationId { get; set; } = string.Empty;
    public string RoomName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? RecordingUrl { get; set; }
    public string? CallId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// StartUtc and EndUtc have no defaults and stay DateTime.MinValue until assigned; nothing here
    /// checks that EndUtc falls after StartUtc.
    /// </summary>
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public MeetingSource Source { get; set; }
    public Guid? OrganizerId { get; set; }
    public DateTime? AudioDeletedAt { get; set; }

    public Tenant? Tenant { get; set; }
    public ChatUser? Organizer { get; set; }

    /// <summary>
    /// All four collections start as empty lists, so iterating them before anything is loaded does
    /// not throw.
    /// </summary>
    public ICollection<MeetingParticipant> Participants { get; set; } = new List<MeetingParticipant>();
    public ICollection<TranscriptSegment> TranscriptSegments { get; set; } = new List<TranscriptSegment>();
    public ICollection<MeetingArtifact> Artifacts { get; set; } = new List<MeetingArtifact>();
    public ICollection<MeetingActionItem> ActionItems { get; set; } = new List<MeetingActionItem>();
}

public class MeetingParticipant
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MeetingId { get; set; }

    public Guid? TenantId { get; set; }
    public Guid? UserId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public DateTime? JoinedUtc { get; set; }
    public DateTime? LeftUtc { get; set; }

    public Meeting Meeting { get; set; } = null!;
    public ChatUser? User { get; set; }
}

public class TranscriptSegment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MeetingId { get; set; }
    public Guid? TenantId { get; set; }
    /// <summary>
    /// Ordinal orders the segments. The offsets are int milliseconds, so the largest one,
    /// 2,147,483,647, is about 24.8 days.
    /// </summary>
    public int Ordinal { get; set; }
    public Guid? SpeakerUserId { get; set; }
    public string SpeakerLabel { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public int StartOffsetMs { get; set; }
    public int EndOffsetMs { get; set; }

    public Meeting Meeting { get; set; } = null!;
    public ChatUser? SpeakerUser { get; set; }
}

public class MeetingArtifact
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MeetingId { get; set; }
    public Guid? TenantId { get; set; }
    public MeetingArtifactKind Kind { get; set; }
    public string Content { get; set; } = string.Empty;
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;

    public string? Model { get; set; }

    public Guid? EditedByUserId { get; set; }
    public DateTime? EditedAt { get; set; }

    public Meeting Meeting { get; set; } = null!;
    public ChatUser? EditedByUser { get; set; }
}

public class MeetingIntelligenceEvent
{
    public long Id { get; set; }
    public Guid? TenantId { get; set; }
    public Guid? MeetingId { get; set; }
    public Guid? UserId { get; set; }
    public MeetingEventType EventType { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class MeetingActionItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MeetingId { get; set; }

    public Guid? TenantId { get; set; }
    public string Text { get; set; } = string.Empty;
    public Guid? OwnerUserId { get; set; }
    public DateTime? DueUtc { get; set; }
    public MeetingActionItemStatus Status { get; set; }
    /// <summary>
    /// Holds an Ordinal value with no navigation or key behind it, so nothing here ensures a
    /// matching segment exists.
    /// </summary>
    public int? SourceSegmentOrdinal { get; set; }

    /// <summary>
    /// This is what distinguishes a model's guess from something a person asked for.
    /// </summary>
    public bool IsAiSuggested { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// A plain long with no navigation; the link to a calendar entry is by value only.
    /// </summary>
    public long? CalendarEventId { get; set; }
    public Guid? ConfirmedByUserId { get; set; }
    public DateTime? ConfirmedAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    public Meeting Meeting { get; set; } = null!;
    public ChatUser? OwnerUser { get; set; }
}

public class MeetingLobbyGuest
{
    /// <summary>
    /// A string key with no default other than empty; lobby decisions need it to name the guest.
    /// </summary>
    public string RequestId { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
    public DateTime RequestedUtc { get; set; }
}

public class LobbyDecisionResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
}
