using GarvaRio.Core.Services;

namespace GarvaRio.Core.Interfaces
{
    /// <summary>
    /// Holds the current signed-in user's identity and access level.
    /// Populated after Authentik OIDC sign-in and subscription status check.
    /// Used throughout the app to display self avatar and read-only banners.
    /// </summary>
    public interface IUserSession
    {
        /// <summary>Authentik user UUID.</summary>
        string? CurrentUserId { get; set; }

        /// <summary>Display name from the Authentik id_token.</summary>
        string? CurrentUserDisplayName { get; set; }

        /// <summary>True when the subscription status is Registered.</summary>
        bool IsRegistered { get; }

        /// <summary>True when the subscription status is Active.</summary>
        bool IsPortalSeatActive { get; }

        /// <summary>True when the user's tier or seat status is expired/read-only.</summary>
        bool IsReadOnly { get; }

        /// <summary>Effective access level: Free, Registered, Active, or ReadOnly.</summary>
        PortalAccessLevel AccessLevel { get; }

        /// <summary>If non-null, the user is in a read-only grace period until this time.</summary>
        DateTimeOffset? ReadOnlyUntil { get; }

        // Per-capability gates, derived from AccessLevel. Anywhere a paywall should appear
        // binds to one of these rather than re-deriving it from the level.
        bool CanSendMessages { get; }
        bool CanStartCalls { get; }
        bool CanUploadFiles { get; }
        bool CanUseMeteredFeatures { get; }

        /// <summary>Raised whenever access changes, so paywalls can re-evaluate.</summary>
        event Action? AccessChanged;

        /// <summary>
        /// The two-flag level kept for existing callers. Equivalent to calling the newer overload
        /// with <see cref="PortalAccessLevel.Free"/> and no grace-period end.
        /// </summary>
        void SetRegistrationStatus(bool isRegistered, bool isActive, bool isReadOnly);

        /// <summary>
        /// The full form of the setter. The two-flag overload above equals this with
        /// PortalAccessLevel.Free and no end time, so a caller that knows the real level should
        /// pass it here. The level drives AccessLevel and the per-capability gates, and a null
        /// readOnlyUntil means no read-only grace period.
        /// </summary>
        void SetRegistrationStatus(
            bool isRegistered,
            bool isActive,
            PortalAccessLevel level,
            DateTimeOffset? readOnlyUntil);
    }

    
}
