using System;

namespace Telnotor.Common.Models
{
    /// <summary>One record of a security-relevant action (who did what to whom, and when).</summary>
    public class AuditEvent
    {
        public long   Id            { get; set; }
        public Guid?  TenantId      { get; set; }
        public Guid?  ActorUserId   { get; set; }
        public string? ActorDisplayName { get; set; }

        /// <summary>Structured event name, e.g. "auth.login.failed".</summary>
        public string Action        { get; set; } = string.Empty;
        public string? TargetType   { get; set; }   // "user" | "tenant" | "chat" | "session" | ...
        public string? TargetId     { get; set; }
        public string? Detail       { get; set; }   // short human-readable summary
        /// <summary>
        /// Defaults to true, so a refused action must set this to false explicitly.
        /// </summary>
        public bool   Allowed       { get; set; } = true;
        public string? IpAddress    { get; set; }
        /// <summary>
        /// Defaults to the moment the object is constructed, in UTC.
        /// </summary>
        public DateTime OccurredUtc { get; set; } = DateTime.UtcNow;
    }
}
