using System.Diagnostics;
using System.IO;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.WPF.Services
{
    /// <summary>Chat's platform / version / install behaviour for the shared update service.</summary>
    public sealed class DesktopUpdatePlatform : IUpdatePlatform
    {
        /// <summary>
        /// Null on any other OS; callers get no platform string there.
        /// </summary>
        public string? Platform =>
            OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "mac" : null;

        /// <summary>
        /// The full informational version, build metadata included, is what update comparison sees.
        /// </summary>
        public string CurrentVersion => AppVersion.Full;

        // Windows keeps the installer in its own folder under %LocalAppData%;
        // macOS uses the user's Downloads folder.
        public string DownloadDirectory => OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Telnotor", "Updates", "Chat");

        // Windows: a plain shell open of the installer; macOS: the package is handed to "open".
        public Task<string?> OpenInstallerAsync(string path)
        {
            // "open" gets the path as a separate argument, so spaces in the path need no quoting.
            if (OperatingSystem.IsMacOS())
                Process.Start(new ProcessStartInfo("open") { UseShellExecute = false, ArgumentList = { path } });
            else
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            // A null result comes back right after launch; the installer is not awaited.
            return Task.FromResult<string?>(null);
        }
    }
}
