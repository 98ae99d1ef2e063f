namespace GarvaRio.Core.Security;

/// <summary>
/// Where an app keeps the device data that a full Unlink must remove.
/// Each app implements this itself.
/// </summary>
public interface IDeviceDataLocations
{
    /// <summary>
    /// Unlink deletes each listed path; an empty sequence removes nothing of that kind.
    /// </summary>
    IEnumerable<string> Directories { get; }
    IEnumerable<string> Files { get; }
    Task ClearSecureStoreAsync();
}
