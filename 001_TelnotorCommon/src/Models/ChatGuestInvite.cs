using System;

namespace Telnotor.Common.Models
{
    /// <summary>
    /// One expiring invitation of a guest into a specific group chat. Only a hash of the
    /// guest key is stored.
    /// </summary>
    public class ChatGuestInvite
    {
        public Guid   Id              { get; set; } = Guid.NewGuid();
        public Guid   GroupId         { get; set; }
        public Guid   GuestUserId     { get; set; }
        public Guid?  CreatedByUserId { get; set; }
        /// <summary>
        /// Only this hash is kept; the raw key cannot be recovered from stored data.
        /// </summary>
        public string GuestKeyHash    { get; set; } = string.Empty;

        public DateTime  CreatedAt   { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Must be set by the creator; it has no default.
        /// </summary>
        public DateTime  ExpiresAt   { get; set; }
        /// <summary>
        /// Null while the invite is active; once set, the invite should no longer be accepted.
        /// </summary>
        public DateTime? RevokedAt   { get; set; }
        /// <summary>
        /// Null until the guest first joins.
        /// </summary>
        public DateTime? JoinedAt    { get; set; }

        // Navigation.
        public ChatGroup?  Group         { get; set; }
        public ChatUser?   GuestUser     { get; set; }
        public ChatUser?   CreatedByUser { get; set; }
    }
}
