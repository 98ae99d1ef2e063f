/*
 * Join entity linking a user to a group, with a string Role defaulting to "Member" and per-member
 * mute and history-visibility settings.
 */
using System;

namespace Telnotor.Common.Models;

public class GroupMember
{
    public Guid GroupId { get; set; }
    public Guid UserId { get; set; }

    public string Role { get; set; } = "Member"; // Admin | Member

    public DateTime JoinedAt { get; set; } = DateTime.UtcNow;
    public bool IsMuted { get; set; } = false;

    [Obsolete("Superseded by ConversationRead. Never populated.")]
    public Guid? LastReadMessageId { get; set; }

    [Obsolete("Superseded by ConversationRead. Never populated.")]
    public DateTime? LastReadAt { get; set; }

    public DateTime? HistoryVisibleFrom { get; set; }

    /// <summary>
    /// null! only silences nullable warnings; the navigation stays null until it is assigned or
    /// loaded.
    /// </summary>
    public ChatGroup Group { get; set; } = null!;
    public ChatUser User { get; set; } = null!;
}
