using System;

namespace Telnotor.Common.Models
{
    /// <summary>Returned on creation of a guest invitation.</summary>
    public record ChatGuestInviteResult(
        Guid     InviteId,
        string   GuestLink,
        DateTime ExpiresAt,
        bool     EmailSent);
}
