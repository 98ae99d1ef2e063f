/*
 * Packs this app's log folder and a short system-facts text file into one timestamped ZIP and
 * returns the ZIP's path. CreateAsync first flushes and closes the global Serilog logger so the
 * log files on disk are complete. It then builds the facts text with BuildDeviceInfo, which calls
 * GetAppVersion. Next it writes that text as the first entry and copies every file under the log
 * folder into a "logs/" subtree. Files that cannot be opened are skipped rather than failing the
 * bundle.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using Serilog;

namespace Telnotor.Logging;

/// <summary>
/// Creates a single ZIP "diagnostics bundle" (logs + system facts) that the user can attach to a bug
/// report or send to support. Always path-scoped to THIS app's log folder — no IPC with other processes.
/// </summary>
public static class DiagnosticsBundle
{
    public static async Task<string> CreateAsync(
        string appName,
        string logFolder,
        IReadOnlyDictionary<string, string>? extraInfo = null,
        string? destinationFolder = null,
        CancellationToken cancellationToken = default)
    {
        // Flushing and closing the logger writes out any buffered events and lets the file sinks
        // release their handles before the copies below.
        await Serilog.Log.CloseAndFlushAsync();

        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        // Splitting on invalid file-name characters and rejoining the pieces removes those
        // characters, so "My:App" becomes "MyApp".
        var safeName = string.Concat(appName.Split(Path.GetInvalidFileNameChars()));
        var destDir = destinationFolder ?? Path.GetTempPath();
        Directory.CreateDirectory(destDir);
        var zipPath = Path.Combine(destDir, $"{safeName}-diagnostics-{stamp}.zip");

        // Built BEFORE creating the archive so the zip never reads back a file it is actively writing.
        var info = BuildDeviceInfo(appName, logFolder, extraInfo);

        // FileMode.CreateNew below throws if the file exists, so a bundle with the same name and
        // second-resolution stamp is removed first.
        if (File.Exists(zipPath))
        {
            File.Delete(zipPath);
        }

        using (var fs = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            var infoEntry = zip.CreateEntry("device-info.txt", CompressionLevel.Optimal);
            await using (var s = infoEntry.Open())
            await using (var w = new StreamWriter(s, Encoding.UTF8))
                await w.WriteAsync(info);

            if (Directory.Exists(logFolder))
            {
                // Subfolders are searched too, so nested or rolled files are included.
                foreach (var file in Directory.EnumerateFiles(logFolder, "*", SearchOption.AllDirectories))
                {
                    // Cancellation is checked once per file here and again inside the copy.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Entry names use '/' separators, so "sub\a.txt" becomes "logs/sub/a.txt"
                    // whatever the host's separator.
                    var rel = Path.GetRelativePath(logFolder, file).Replace('\\', '/');
                    var entry = zip.CreateEntry($"logs/{rel}", CompressionLevel.Optimal);
                    try
                    {
                        // Sharing ReadWrite and Delete lets this open a file that another process
                        // or a shared file sink still holds open for writing.
                        using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        await using var dst = entry.Open();
                        await src.CopyToAsync(dst, cancellationToken);
                    }
                    catch (IOException)
                    {
                        // A file may be locked even after flush — skip it rather than failing the whole bundle.
                    }
                }
            }
        }

        // The caller owns the returned file; nothing here deletes it later.
        return zipPath;
    }

    /// <summary>
    /// Produces aligned "Label: value" lines. The "--- Extra ---" section is added only when extra
    /// is non-null and has at least one pair, and each pair is written as "key: value" in the
    /// dictionary's enumeration order.
    /// </summary>
    private static string BuildDeviceInfo(string appName, string logFolder, IReadOnlyDictionary<string, string>? extra)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"App:            {appName}");
        sb.AppendLine($"Version:        {GetAppVersion()}");
        sb.AppendLine($"Generated (UTC):{DateTime.UtcNow:O}");
        sb.AppendLine($"Machine:        {Environment.MachineName}");
        sb.AppendLine($"OS:             {Environment.OSVersion}");
        sb.AppendLine($"Architecture:   {RuntimeInformation.OSArchitecture} / {RuntimeInformation.ProcessArchitecture}");
        sb.AppendLine($"Framework:      {RuntimeInformation.FrameworkDescription}");
        sb.AppendLine($"Culture:        {CultureInfo.CurrentUICulture.Name}");
        sb.AppendLine($"TimeZone:       {TimeZoneInfo.Local.Id}");
        sb.AppendLine($"User:           {Environment.UserName}");
        sb.AppendLine($"Log folder:     {logFolder}");
        if (extra is { Count: > 0 })
        {
            sb.AppendLine();
            sb.AppendLine("--- Extra ---");
            foreach (var kv in extra)
            {
                sb.AppendLine($"{kv.Key}: {kv.Value}");
            }
        }
        return sb.ToString();
    }

    private static string GetAppVersion()
    {
        try
        {
            // GetEntryAssembly can return null, for example when hosted by unmanaged code, so the
            // library's own assembly is the fallback.
            var asm = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly();
            return asm.GetName().Version?.ToString() ?? "unknown";
        }
        catch
        {
            // Any failure while reading the version still yields a readable line rather than
            // aborting the bundle.
            return "unknown";
        }
    }
}
