namespace GarvaRio.Core.Interfaces;

/// <summary>
/// Platform-specific app lifecycle operations.
/// </summary>
public interface IAppLifecycleService
{
    // Restart the host app process.
    void Restart();
}
