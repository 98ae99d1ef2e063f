namespace GarvaRio.Core.Services;

/// <summary>
/// How much of the portal the current account gets, as the server grants
/// it.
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
