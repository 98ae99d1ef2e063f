using GarvaRio.Core.RemoteControl;

namespace GarvaRio.Core.Interfaces;

/// <summary>
/// Injects mouse/keyboard events into the operating system on the sharing (host) device. Implemented
/// per platform; the controller only ever sends normalised <see cref="RemoteInputEvent"/>s.
/// </summary>
public interface IRemoteInputService
{
    /// <summary>Enumerates monitors directly (no frame capture) so the client can pick one to view.</summary>
    IReadOnlyList<MonitorInfo> GetMonitors();

    /// <summary>Injects a normalised input event on the given monitor.</summary>
    void Replay(RemoteInputEvent input, MonitorInfo monitor);
}
