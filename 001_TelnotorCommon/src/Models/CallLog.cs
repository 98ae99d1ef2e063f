using System;

namespace Telnotor.Common.Models
{
    using System;
    using Telnotor.Common.enums;
    /// <summary>
    /// A per-user record of one call; each participant has their own log row.
    /// </summary>
    public class CallLog
    {
        public Guid        Id              { get; set; } = Guid.NewGuid();

        public string RoomName { get; set; } = string.Empty;
        public string CallId { get; set; } = string.Empty;
        public Guid        UserId          { get; set; }
        /// <summary>
        /// OtherUserId and GroupId are mutually exclusive and follow IsGroupCall.
        /// </summary>
        public Guid?       OtherUserId     { get; set; }   // set for 1-on-1, null for group
        public Guid?       GroupId         { get; set; }   // set for group, null for 1-on-1
        public bool        IsGroupCall     { get; set; }

        public bool        IsOutgoing      { get; set; }
        public bool        IsVideo         { get; set; }
        public CallStatus  Status          { get; set; }

        /// <summary>
        /// Defaults to construction time; ConnectedAtUtc stays null if the call never connected.
        /// </summary>
        public DateTime    StartedAtUtc    { get; set; } = DateTime.UtcNow;
        public DateTime?   ConnectedAtUtc  { get; set; }
        public DateTime?   EndedAtUtc      { get; set; }
        /// <summary>
        /// Stored alongside the timestamps rather than computed from them.
        /// </summary>
        public int         DurationSeconds { get; set; }

        // Navigation
        public ChatUser?   User            { get; set; }
        public ChatUser?   OtherUser       { get; set; }
        public ChatGroup?  Group           { get; set; }
    }
}
