namespace GarvaRio.Core.Services;

/// <summary>
/// How much of the portal the current account gets (DD-1 §16.2/§16.3), as the server grants
/// it (§17.5.4).
/// </summary>
public enum PortalAccessLevel
{
    /// <summary>No portal command applies — the portal entry points are simply absent.</summary>
    Blocked,

    /// <summary>Read-only: never appointments, employees, statistics, settings or management.</summary>
    ReadOnly,

    /// <summary>Full shop portal.</summary>
    Full,

    /// <summary>A registered, active seat on the free level.</summary>
    Free,

    /// <summary>No seat: not registered, or deactivated.</summary>
    Unregistered,
}
