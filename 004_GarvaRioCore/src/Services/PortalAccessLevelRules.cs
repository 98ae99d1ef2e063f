namespace GarvaRio.Core.Services;

/// <summary>Names the access levels the registration rules test for.</summary>
public static class PortalAccessLevelRules
{
    /// <summary>
    /// No access at all: the seat is registered and active but the workspace subscription has
    /// ended, so <see cref="PortalRegistrationGate"/> refuses sign-in.
    /// </summary>
    public const PortalAccessLevel None = PortalAccessLevel.Blocked;
}
