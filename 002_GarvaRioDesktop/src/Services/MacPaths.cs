/*
 * Finds the app's per-user data folder, writes files by way of a temporary copy with owner-only
 * Unix permissions, and finds the main Avalonia window.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace GarvaRio.Desktop.Services;

internal static class MacPaths
{
    /// The user's application-data folder for the app, created on first use.
    public static string AppData
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarvaRio Desktop");
            // Does nothing when the folder already exists, so each read of AppData leaves the
            // folder in place.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// Write-then-rename, owner-only.
    public static async Task WritePrivateAsync(string path, string content)
    {
        // The temporary file is in the same folder, so the final Move is a rename.
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, content);
        if (!OperatingSystem.IsWindows())
        {
            // Permissions are set before the rename, so the final path never has broader access.
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Null when no application is running or the lifetime is not a classic desktop one.
    /// </summary>
    public static Window? MainWindow =>
        (global::Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
