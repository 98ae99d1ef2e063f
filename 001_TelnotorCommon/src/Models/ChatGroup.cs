using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Telnotor.Common.Models
{
    public class ChatGroup
    {
        public Guid        Id          { get; set; } = Guid.NewGuid();
        public Guid?       TenantId    { get; set; }

        public string      Name        { get; set; } = string.Empty;
        public string?     Description { get; set; }
        public bool        IsPrivate   { get; set; } = false;

        public Guid?       CreatedByUserId { get; set; }
        public DateTime    CreatedAt       { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Null means no retention limit is set on this group.
        /// </summary>
        public int?        RetentionPolicyDays { get; set; }
        public bool        IsArchived          { get; set; } = false;
        /// <summary>
        /// Deletion is a flag, so rows persist and lookups need to filter them out.
        /// </summary>
        public bool        IsDeleted           { get; set; } = false;

        // ---- Channels ------------------------------------------------------
        // A channel is a ChatGroup flagged IsChannel.
        public bool        IsChannel      { get; set; } = false;
        /// <summary>Only owners/admins may post; members are read-only.</summary>
        public bool        IsAnnouncement { get; set; } = false;
        /// <summary>Joinable by the whole organization without an invitation.</summary>
        public bool        IsCompanyChannel { get; set; } = false;
        /// <summary>
        /// Lets UI code treat this like other entries that carry an IsGroup flag.
        /// </summary>
        [NotMapped]
        public bool IsGroup => true; // always a group


        // Navigation
        public Tenant?      Tenant          { get; set; }
        public ChatUser?    CreatedByUser   { get; set; }

        // Not serialized to DTOs to avoid cycles. DTOs have their own Members list.
        [JsonIgnore]
        public ICollection<GroupMember> Members { get; set; } = new List<GroupMember>();
    }
}
