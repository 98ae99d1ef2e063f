using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GarvaRio.Core.Security;

namespace GarvaRio.Desktop.Services;

/// <summary>
/// What this app keeps on a Mac: the shared folders, the app-data folder (session, lock record,
/// settings) and the Keychain items (the cache key and the lock marker).
/// </summary>
public sealed class MacDataLocations : CoreDataLocations
{
    public override IEnumerable<string> Directories => base.Directories.Append(MacPaths.AppData);

    /// <summary>Without a Keychain there is nothing to clear.</summary>
    public override Task ClearSecureStoreAsync()
    {
        if (!MacKeychain.IsAvailable) return Task.CompletedTask;
        MacCacheKey.Delete();
        MacAppLockMarker.Set(false);
        return Task.CompletedTask;
    }
}
