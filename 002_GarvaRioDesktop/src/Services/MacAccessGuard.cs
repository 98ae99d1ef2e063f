using System.IO;
using GarvaRio.Core.Security;

namespace GarvaRio.Desktop.Services;

/// <summary>
/// The account check and the local-data erase of this Mac (see <see cref="AccessGuard"/>), with
/// the check record in a file beside the guard's markers.
/// </summary>
public static class MacAccessGuard
{
    public static AccessGuard Create(string identityAuthority)
    {
        var folder = AccessGuard.DefaultStatusFolder;
        return new AccessGuard(
            new MacDataLocations(),
            new FileAccessRecordStore(Path.Combine(folder, "access-check.dat")),
            identityAuthority,
            folder);
    }
}
