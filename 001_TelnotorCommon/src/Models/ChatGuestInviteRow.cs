namespace Telnotor.Common.Models;

/// <summary>
/// Admin-facing status row for the guest-chat invite list. Lives in Common so the
/// capability + status logic is testable without a Blazor or database dependency.
/// </summary>
public record ChatGuestInviteRow(
    Guid Id,
    string GuestDisplayName,
    string GuestEmail,
    DateTime CreatedAt,
    DateTime ExpiresAt,
    DateTime? RevokedAt,
    DateTime? JoinedAt)
{
    /// <summary>Active — not yet opened, Active — joined, Expired, or Revoked.</summary>
    public string Status
    {
        get
        {
            // Revocation wins over expiry, so a revoked invite reads "Revoked" even after its
            // expiry time has passed.
            if (RevokedAt != null) return "Revoked";
            // Expiry is exclusive: at exactly ExpiresAt the invite is still active, matching
            // CanRevoke's <= test.
            if (DateTime.UtcNow > ExpiresAt) return "Expired";
            return JoinedAt == null ? "Active — not yet opened" : "Active — joined";
        }
    }

    /// <summary>
    /// Whether the Revoke action is available. Mirrors the server-side expiry rule:
    /// an expired invite rejects /join, so revoking it could never matter — offering
    /// the action would be a no-op that makes an expired row look revocable.
    /// </summary>
    public bool CanRevoke => RevokedAt == null && DateTime.UtcNow <= ExpiresAt;
}
