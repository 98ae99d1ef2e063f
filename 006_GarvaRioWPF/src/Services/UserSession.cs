using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Services;

namespace GarvaRio.WPF.Services
{
    public class UserSession : IUserSession
    {
        public string CurrentUserId { get; set; } = string.Empty;
        public string CurrentUserDisplayName { get; set; } = string.Empty;
        public bool IsRegistered { get; private set; }
        public bool IsPortalSeatActive { get; private set; }

        /// <summary>
        /// The full access tier from the seat status; the capability gates below derive from it.
        /// </summary>
        public PortalAccessLevel AccessLevel { get; private set; }

        public bool IsReadOnly => AccessLevel == PortalAccessLevel.ReadOnly;
        /// <summary>
        /// Every capability gate needs Full; ReadOnly and Unregistered both lose them all.
        /// </summary>
        public bool CanSendMessages => AccessLevel == PortalAccessLevel.Full;
        public bool CanStartCalls => AccessLevel == PortalAccessLevel.Full;
        public bool CanUploadFiles => AccessLevel == PortalAccessLevel.Full;
        public bool CanUseMeteredFeatures => AccessLevel == PortalAccessLevel.Full;

        /// <summary>Fires every time the registration status is set, so consumers re-read the access tier.</summary>
        public event Action? AccessChanged;

        /// <summary>
        /// Maps the booleans to a tier: unregistered or inactive gives Unregistered whatever
        /// isReadOnly says. No expiry is passed, so read-only here is permanent.
        /// </summary>
        public void SetRegistrationStatus(bool isRegistered, bool isActive, bool isReadOnly)
            => SetRegistrationStatus(isRegistered, isActive,
                !isRegistered || !isActive ? PortalAccessLevel.Unregistered
                : isReadOnly ? PortalAccessLevel.ReadOnly : PortalAccessLevel.Full, null);

        /// <summary>Full-tier entry point — a null <paramref name="readOnlyUntil"/> is a permanent
        /// read-only status.</summary>
        public void SetRegistrationStatus(bool isRegistered, bool isActive,
            PortalAccessLevel level, DateTimeOffset? readOnlyUntil)
        {
            IsRegistered = isRegistered;
            IsPortalSeatActive = isActive;
            AccessLevel = level;
            // Assigned before the event so handlers see a consistent state.
            ReadOnlyUntil = readOnlyUntil;
            // Fires even when nothing changed.
            AccessChanged?.Invoke();
        }

        // Expiry instant of the read-only window while the status is temporary,
        // null when the user is read-only permanently.
        public DateTimeOffset? ReadOnlyUntil { get; private set; }
    }
}
