/*
 * Supplies the paths an erase removes: fixed folders under local application data and the temp
 * folder, plus temp files found by pattern. The members are virtual, so a subclass can add paths
 * or a real secure-store clear.
 */
namespace GarvaRio.Core.Security;

/// <summary>
/// The folders and files this app keeps on the device.
/// </summary>
public class CoreDataLocations : IDeviceDataLocations
{
    public virtual IEnumerable<string> Directories => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telnotor"),
        Path.Combine(Path.GetTempPath(), "telnotor-attachments"),
        Path.Combine(Path.GetTempPath(), "telnotor-send"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarvaRio"),
    };

    public virtual IEnumerable<string> Files
    {
        get
        {
            try
            {
                // The pattern is matched again on each read, so audio files created later are
                // included; the log path is appended whether or not it exists.
                return Directory.GetFiles(Path.GetTempPath(), "rnchat_audio_*")
                    .Append(Path.Combine(Path.GetTempPath(), "rnchat-selftest.log"))
                    .ToArray();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
        }
    }

    /// <summary>
    /// Does nothing here, so it never adds a failure to an erase.
    /// </summary>
    public virtual Task ClearSecureStoreAsync() => Task.CompletedTask;
}
