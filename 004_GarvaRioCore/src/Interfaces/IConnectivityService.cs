namespace GarvaRio.Core.Interfaces;

/// <summary>
/// Whether this device can reach the Telnotor server right now.
/// </summary>
public interface IConnectivityService
{
    /// <summary>
    /// The last known state: true reachable, false not.
    /// </summary>
    bool IsOnline { get; }

    /// <summary>Raised when connectivity changes.</summary>
    event Action<bool> ConnectivityChanged;

    /// <summary>
    /// Checks on demand rather than waiting for the next check.
    /// </summary>
    void Refresh();
}
