using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace GarvaRio.Core.Support;

/// <summary>
/// The logs attached to a report: the app's recent log files, each passed through
/// <see cref="LogRedactor"/>, zipped with the device-info text. Unlike
/// <c>Telnotor.Logging.DiagnosticsBundle</c>, which zips everything unredacted for the user to
/// keep, this bundle leaves the device, so it is redacted, bounded in days and bytes, and built in
/// memory without closing the app's logger.
/// </summary>
public static class SupportLogBundle
{
    /// <summary>The correlation lookup reads as far back as the default bundle covers.</summary>
    private const int LookBackDays = 3;

    /// <summary>
    /// A correlation id in the app's log files: the id after the level of a text log line
    /// ("2024-05-01 09:30:00.000 +00:00 [INF] http-1a2b3c4d5e6f ..."; without one the text has two
    /// spaces there), the CorrelationId or Cid property of a JSON log line, or the "(cid …)" of an
    /// HTTP line (its JSON template's "(cid {Cid})" is not an id).
    /// </summary>
    private static readonly Regex CorrelationId = new(
        @"^\d{4}-\d\d-\d\d \S+ \S+ \[[A-Z]{3}\] (?<id>\S+) |""(?:CorrelationId|Cid)"":""(?<id>[^""]+)""|\(cid (?<id>[^\s){][^\s)]*)\)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The most recent correlation id written to the logs in the last days, or null. Used when
    /// this run has begun no operation of its own, so the ticket still points at the log lines of
    /// the last thing that happened.
    /// </summary>
    public static string? FindLastCorrelationId(string logFolder, DateTime nowUtc)
    {
        foreach (var file in RecentFiles(logFolder, nowUtc, LookBackDays))
        {
            string? last = null;
            try
            {
                using var reader = new StreamReader(OpenShared(file));
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The last id of a line is the most recent one on it.
                    var matches = CorrelationId.Matches(line);
                    if (matches.Count > 0) last = matches[^1].Groups["id"].Value;
                }
            }
            catch (IOException) { continue; }
            if (last != null) return last;
        }
        return null;
    }

    /// <summary>
    /// A zip with <c>device-info.txt</c> and <c>logs/&lt;file&gt;</c> for each log file written in
    /// the last <paramref name="days"/> days, newest first. The redacted log text stays within
    /// <paramref name="maxBytes"/>: the file that would pass it keeps only its newest lines, and
    /// older files are left out.
    /// </summary>
    public static async Task<byte[]> CreateAsync(string logFolder, string deviceInfoText, DateTime nowUtc,
        int days = LookBackDays, long maxBytes = 10 * 1024 * 1024)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            await WriteEntryAsync(zip, "device-info.txt", Encoding.UTF8.GetBytes(deviceInfoText));

            long left = maxBytes;
            foreach (var file in RecentFiles(logFolder, nowUtc, days))
            {
                if (left <= 0) break;
                string text;
                try
                {
                    using var reader = new StreamReader(OpenShared(file));
                    text = await reader.ReadToEndAsync();
                }
                catch (IOException) { continue; } // a file locked even for shared reading is skipped
                byte[] bytes = Encoding.UTF8.GetBytes(LogRedactor.Redact(text));
                if (bytes.Length > left) bytes = NewestLines(bytes, (int)left);
                if (bytes.Length == 0) break;
                await WriteEntryAsync(zip, "logs/" + Path.GetFileName(file), bytes);
                left -= bytes.Length;
            }
        }
        return buffer.ToArray();
    }

    /// <summary>Files of the folder written since <paramref name="days"/> days before now, newest first.</summary>
    private static IEnumerable<string> RecentFiles(string logFolder, DateTime nowUtc, int days)
    {
        if (string.IsNullOrEmpty(logFolder) || !Directory.Exists(logFolder)) return [];
        var since = nowUtc.AddDays(-days);
        return new DirectoryInfo(logFolder).EnumerateFiles()
            .Where(f => f.LastWriteTimeUtc >= since)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => f.FullName)
            .ToList();
    }

    /// <summary>The logger keeps today's files open, so they are read with sharing.</summary>
    private static FileStream OpenShared(string file) =>
        new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    /// <summary>The tail of <paramref name="bytes"/> within <paramref name="max"/>, starting at a whole line.</summary>
    private static byte[] NewestLines(byte[] bytes, int max)
    {
        // Searching from the byte before the cut keeps a line that starts exactly at the cut.
        int start = bytes.Length - max;
        int newline = Array.IndexOf(bytes, (byte)'\n', start - 1);
        return newline < 0 ? [] : bytes[(newline + 1)..];
    }

    private static async Task WriteEntryAsync(ZipArchive zip, string name, byte[] content)
    {
        await using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        await stream.WriteAsync(content);
    }
}
