using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GarvaRio.Core.Support;

/// <summary>
/// The last-resort fingerprint of the session that died. The
/// stack is reduced to its frame signatures — methods and types only, never
/// values, paths or messages — hashed into <see cref="SupportCrashReport.Hash"/>,
/// and posted once, on the next launch (<see cref="SendPendingAsync"/>).
///
/// Hooked by adjacency rather than by ownership: the host APIs already own
/// <c>UnhandledException</c> and the handlers must not dislodge them (the
/// handler returns, so the process still dies, but by now there is a record).
/// </summary>
public static class CrashReporter
{
    /// <summary>
    /// A saved fingerprint older than this is deleted on the next launch without being sent.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    public const int MaxFrames = 30;
    public const int MaxMessageLength = 1000;

    private static SupportDeviceInfo _device;
    private static string _file = SupportPaths.PendingCrashFile;
    private static int _installed;

    /// <summary>Hook the current process once. <paramref name="file"/> is the same override tests use.</summary>
    public static void Install(SupportDeviceInfo device, string file = null)
    {
        _device = device;
        if (file is not null) _file = file;
        // Device and file are updated on every call, but only the first call attaches the handler,
        // so repeated installs never post the same crash twice.
        if (Interlocked.Exchange(ref _installed, 1) == 1) return;

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Record(ex);
        };
    }

    /// <summary>Persist the fingerprint of <paramref name="ex"/>. Must never throw.</summary>
    public static void Record(Exception ex, DateTimeOffset? at = null)
    {
        // Works without Install by falling back to an empty device info; any failure in Build or
        // Write is swallowed here.
        try { Write(_file, Build(ex, _device ?? new SupportDeviceInfo(), at ?? DateTimeOffset.UtcNow)); }
        catch { /* a crash handler that throws loses the event for a patch that cannot exist */ }
    }

    public static void Write(string file, SupportCrashReport report)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writing to a temporary file and then moving it means a reader sees the previous report
        // or the new one, not a partial JSON.
        string tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(report, SupportJson.Options));
        File.Move(tmp, file, overwrite: true);
    }

    public static SupportCrashReport Read(string file)
    {
        // A missing, unreadable or malformed file reads as null; SendPendingAsync then deletes it.
        try { return File.Exists(file) ? JsonSerializer.Deserialize<SupportCrashReport>(File.ReadAllText(file), SupportJson.Options) : null; }
        catch { return null; }
    }

    // --- fingerprint -------------------------------------------------------

    /// <summary>
    /// Reduce an exception to its privacy-safe fingerprint: the exception type,
    /// the truncated message, and <b>frame signatures only</b> — no locals, no
    /// file paths, no line numbers — hashed for deduplication.
    /// No <c>Environment.StackTrace</c> path exists: frames are read from
    /// <c>Exception.StackTrace</c>, never captured afresh and persisted.
    /// </summary>
    public static SupportCrashReport Build(Exception ex, SupportDeviceInfo device, DateTimeOffset at)
    {
        ex = Unwrap(ex);
        string type = ex.GetType().FullName ?? ex.GetType().Name;
        var frames = Frames(ex.StackTrace);

        // The message is folded onto one line because the redactor works line by line. It is
        // truncated only after masking, so a key is never cut off from its value before the mask
        // is applied.
        string message = LogRedactor.RedactLine((ex.Message ?? string.Empty).Replace('\r', ' ').Replace('\n', ' '));
        if (message.Length > MaxMessageLength) message = message.Substring(0, MaxMessageLength);

        return new SupportCrashReport
        {
            Product = device.Product,
            AppVersion = device.AppVersion,
            Platform = device.Platform,
            OsVersion = device.OsVersion,
            ExceptionType = type,
            Message = message,
            Frames = frames,
            Hash = Hash(type, frames),
            OccurredAt = at.ToUniversalTime(),
        };
    }

    /// <summary>Use the real cause: unhandled task exceptions arrive wrapped.</summary>
    private static Exception Unwrap(Exception ex)
    {
        // The depth is capped at ten levels. An AggregateException with several inner exceptions
        // is kept as it is, since there is no single cause.
        for (int i = 0; i < 10; i++)
        {
            if (ex is AggregateException { InnerExceptions.Count: 1 } agg) { ex = agg.InnerExceptions[0]; continue; }
            if (ex is System.Reflection.TargetInvocationException && ex.InnerException is { } inner) { ex = inner; continue; }
            break;
        }
        return ex;
    }

    /// <summary>
    /// Removes a trailing " in &lt;path&gt;" with an optional ":line N". The lazy match still runs
    /// to the end of the line because of the anchor.
    /// </summary>
    private static readonly Regex InFile = new(@"\s+in\s+.*?(:line\s+\d+)?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// <c>at Namespace.Type.Method(arg, …) in /abs/path:line 42</c> →
    /// <c>at Namespace.Type.Method(arg, …)</c>. The path and line are exactly
    /// what the fingerprint excludes.
    /// </summary>
    public static List<string> Frames(string stackTrace)
    {
        var output = new List<string>();
        if (string.IsNullOrWhiteSpace(stackTrace)) return output;

        // Trim also removes the '\r' of CRLF traces. Lines such as "--- End of stack trace ---"
        // have no "at " prefix and are skipped.
        foreach (string raw in stackTrace.Split('\n'))
        {
            string line = raw.Trim();
            if (!line.StartsWith("at ", StringComparison.Ordinal)) continue;
            line = InFile.Replace(line.Substring(3), string.Empty).Trim();
            if (line.Length == 0) continue;
            output.Add(line);
            // Only the first 30 frames are kept, so traces that differ only below frame 30 share a
            // hash.
            if (output.Count == MaxFrames) break;
        }
        return output;
    }

    /// <summary>SHA-256 over type + frames: same throw, same hash, one ticket per device.</summary>
    public static string Hash(string exceptionType, IEnumerable<string> frames)
    {
        // The message is left out, so the same throw with different text still deduplicates. Type
        // "X" with frames "A" and "B" hashes "X\nA\nB" into 64 lowercase hex characters.
        string input = exceptionType + "\n" + string.Join("\n", frames);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
    }

    // --- upload ------------------------------------------------------------

    /// <summary>
    /// Post a saved fingerprint, if any, and forget it. Called once, on the next
    /// launch — the process that died cannot send it. Reports that are accepted,
    /// unreadable, too old or permanently refused are deleted; each event is
    /// sent once. Returns true when a report was accepted.
    /// </summary>
    public static async Task<bool> SendPendingAsync(SupportClient client, string file = null, DateTimeOffset? now = null, CancellationToken ct = default)
    {
        file ??= _file;
        if (!File.Exists(file)) return false;

        var report = Read(file);
        if (report is null || (now ?? DateTimeOffset.UtcNow) - report.OccurredAt > MaxAge)
        {
            TryDelete(file);
            return false;
        }

        var result = await client.SendCrashAsync(report, ct).ConfigureAwait(false);
        if (result.IsOk) { TryDelete(file); return true; }

        // Permanent refusals are dropped too — the Portal enforces size and shape.
        if (result.Outcome is SupportOutcome.TooLarge or SupportOutcome.Invalid or SupportOutcome.Forbidden or SupportOutcome.NotAvailable)
            TryDelete(file);
        return false;
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); } catch { }
    }
}
