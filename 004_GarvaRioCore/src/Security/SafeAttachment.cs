using System.Runtime.InteropServices;
using System.Text;
using GarvaRio.Core.Services;
using Serilog;

namespace GarvaRio.Core.Security;

/// <summary>
/// Guards for attachment files Chat writes to disk and hands to the system: names go through the
/// same sanitiser as saved attachments (<see cref="AttachmentLocalFile.SafeFileName"/>), programs
/// and scripts are never opened, and every downloaded copy carries the system's "came from the
/// internet" mark.
/// </summary>
public static class SafeAttachment
{
    /// <summary>The extension a recorded voice note has, used for anything else.</summary>
    private const string DefaultAudioExtension = ".wav";

    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".wav", ".m4a", ".mp3",
    };

    /// <summary>
    /// Types the system runs (or installs, or mounts past its checks) rather than shows: Windows,
    /// macOS and Linux programs, installers, shortcuts and scripts.
    /// </summary>
    private static readonly HashSet<string> RunnableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".scr", ".pif", ".cpl", ".msi", ".msp", ".msix", ".msixbundle", ".appx",
        ".appxbundle", ".appref-ms", ".bat", ".cmd", ".ps1", ".psm1", ".psd1", ".vbs", ".vbe",
        ".js", ".jse", ".wsf", ".wsh", ".hta", ".reg", ".lnk", ".url", ".inf", ".jar", ".iso",
        ".img", ".vhd", ".vhdx",
        ".app", ".command", ".pkg", ".mpkg", ".scpt", ".workflow", ".terminal", ".tool",
        ".sh", ".run", ".desktop", ".appimage", ".py", ".pl", ".rb",
    };

    /// <summary>
    /// The extension for a temp copy of an audio clip, so the player sees the right format: the
    /// clip's own when it is a known audio type, ".wav" (a voice note) otherwise.
    /// </summary>
    public static string AudioExtension(string? fileName)
    {
        var ext = Path.GetExtension(AttachmentLocalFile.SafeFileName(fileName ?? string.Empty, string.Empty));
        return AudioExtensions.Contains(ext) ? ext.ToLowerInvariant() : DefaultAudioExtension;
    }

    /// <summary>
    /// True for a program or script, judged on the name as it would be written to disk (so
    /// "setup.exe." or "a/b\\run.bat " count too).
    /// </summary>
    public static bool IsRunnable(string? fileName)
        => RunnableExtensions.Contains(Path.GetExtension(AttachmentLocalFile.SafeFileName(fileName ?? string.Empty, string.Empty)));

    /// <summary>
    /// A temp path for opening an attachment: one folder per id, the sanitised name inside it (the
    /// id itself when the name sanitises to nothing), under the temp folder the device erase
    /// clears (<see cref="CoreDataLocations"/>). The caller creates the folder.
    /// </summary>
    public static string TempPathFor(string id, string? fileName)
    {
        var folder = AttachmentLocalFile.SafeFileName(id, "attachment");
        return Path.Combine(Path.GetTempPath(), "telnotor-attachments", folder,
            AttachmentLocalFile.SafeFileName(fileName ?? string.Empty, folder));
    }

    /// <summary>
    /// Marks a downloaded file as coming from the internet, so the system warns before it runs or
    /// opens with macros: the Mark-of-the-Web (a <c>Zone.Identifier</c> stream, Internet zone) on
    /// Windows, the <c>com.apple.quarantine</c> attribute on macOS. Other systems have no such
    /// mark. A file system that cannot hold the mark leaves the file unmarked (logged).
    /// </summary>
    public static void MarkFromInternet(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                Log.Warning("[Attachments] could not mark {File} as downloaded: {Type}", Path.GetFileName(path), ex.GetType().Name);
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            // Flags 0081 = quarantined, downloaded; then the time (hex seconds) and the agent.
            var value = Encoding.UTF8.GetBytes($"0081;{DateTimeOffset.UtcNow.ToUnixTimeSeconds():x8};Telnotor;");
            if (setxattr(path, "com.apple.quarantine", value, value.Length, 0, 0) != 0)
                Log.Warning("[Attachments] could not mark {File} as downloaded: errno {Errno}", Path.GetFileName(path), Marshal.GetLastPInvokeError());
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int setxattr(string path, string name, byte[] value, nint size, uint position, int options);
}
