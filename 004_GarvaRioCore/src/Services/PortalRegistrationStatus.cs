namespace GarvaRio.Core.Services;

/// <summary>
/// The signed-in user's Portal seat (<c>GET api/me/registration</c>), read by
/// <see cref="PortalRegistrationGate"/> after sign-in.
/// </summary>
public sealed class PortalRegistrationStatus
{
    public bool IsRegistered { get; set; }

    /// <summary>False once an administrator has deactivated the seat.</summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// The access the seat gets now. A status that leaves it out reads as member zero,
    /// <see cref="PortalAccessLevelRules.None"/>, so the gate refuses rather than guesses.
    /// </summary>
    public PortalAccessLevel EffectiveAccessLevel { get; set; }

    /// <summary>End of a read-only grace period, or null when there is none.</summary>
    public DateTimeOffset? ReadOnlyUntil { get; set; }
}
