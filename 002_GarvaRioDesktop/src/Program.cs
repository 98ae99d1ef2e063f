using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Material.Colors;
using Material.Icons;
using Material.Icons.Avalonia;
using Material.Styles.Themes;
using Material.Styles.Themes.Base;
using GarvaRio.Core.Services;

namespace GarvaRio.Desktop;

/// <summary>
/// macOS chat client.
/// </summary>
internal static class Program
{
    // Console.WriteLine is silent when the app is launched by double-click.
    // Diagnostic log into the UserProfile (single source of truth,
    // the path does not depend on the cwd or the .app location).
    internal static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Library", "Logs", "GarvaRio Desktop", "startup.log");

    [STAThread]
    public static void Main(string[] args)
    {
        // The log folder must exist before the first Log call, or every append fails silently.
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        Log($"start {string.Join(' ', args)}");
        // These handlers log faults that escape the UI; unobserved task faults are logged but do
        // not end the process.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log($"UNHANDLED {e.ExceptionObject}");
        GarvaRio.Core.Support.CrashReporter.Install(
            Desktop.Services.DesktopServices.SupportDevice, file: null);
        TaskScheduler.UnobservedTaskException += (_, e) => Log($"UNOBSERVED {e.Exception}");
        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
            Log("exit");
        }
        catch (InvalidOperationException ex) when (OperatingSystem.IsMacOS() && ex.Message.Contains("RenderTimer"))
        {
            // No display available right now (typically a LaunchAgent started at
            // login before the user's GUI Quartz session exists). Avalonia caches
            // the render-timer creation failure in a static per process, so
            // retrying here would never recover — and exiting without delay would
            // make launchd respawn-storm it. Relaunch the .app once after 10 s;
            // by then the user session is up.
            Log($"display not available ({ex.Message}); relaunching in 10 s");
            RelaunchSoon();
        }
        catch (Exception ex)
        {
            Log($"FATAL {ex}");
            throw;
        }
    }

    private static void RelaunchSoon()
    {
        try
        {
            // The path two levels above the base directory is the .app folder, e.g.
            // X.app/Contents/MacOS/ gives X.app.
            var appBundle = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));
            if (!appBundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            {
                // Not running from a .app bundle (e.g. dotnet run) — nothing to relaunch.
                return;
            }
            // The bundle path is passed as $1 rather than pasted into the command, so spaces or
            // quotes in it cannot break the shell line. The -n option starts a new instance even
            // though this one is still exiting.
            Process.Start("/bin/sh",
                ["-c", "sleep 10; open -n \"$1\"", "sh", appBundle]);
        }
        catch (Exception ex)
        {
            Log($"relaunch failed: {ex.Message}");
        }
    }

    internal static void Log(string message)
    {
        try
        {
            // Local time with milliseconds; every line is appended to one file and the file is
            // never rotated here.
            File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch
        {
            // Log is best-effort — must not crash the application
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
