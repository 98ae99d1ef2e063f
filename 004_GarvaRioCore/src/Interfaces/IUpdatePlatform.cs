namespace GarvaRio.Core.Interfaces
{
    /// <summary>
    /// Platform abstraction for desktop update operations. Implementations hand off the download
    /// to the OS (<c>Process.Start</c> on Windows / MacCatalyst, <c>xdg-open</c> on Linux) and
    /// report the running app version.
    /// </summary>
    public interface IUpdatePlatform
    {
        string Platform { get; }
        string CurrentVersion { get; }
        string DownloadDirectory { get; }
        /// <summary>
        /// Takes the path of a downloaded installer and hands it to the operating system to open.
        /// </summary>
        Task<string> OpenInstallerAsync(string path);
    }
}
