namespace GarvaRio.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME) at a temp folder for this process, before the first
/// test of the stand-in collection, so the local cache, photo cache and support queue the apps
/// keep there never reach the real home folder. The folder goes when the process ends.
/// </summary>
public sealed class ScratchDataHome
{
    static ScratchDataHome()
    {
        var dataHome = Directory.CreateTempSubdirectory("garvario-data-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(dataHome, recursive: true);
    }
}
