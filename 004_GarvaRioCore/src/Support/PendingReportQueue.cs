using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.Core.Support;

/// <summary>One file that could not be sent yet, in the shape it travels as.</summary>
public sealed class PendingUpload
{
    /// <summary>"screenshot", "logs" or "file".</summary>
    public string Kind { get; set; } = "file";

    public string FileName { get; set; } = "file";
    public string ContentType { get; set; } = "application/octet-stream";

    /// <summary>Held in memory while sending; when a retry is needed it is written to
    /// disk in the queue folder (<see cref="PendingReportQueue.Save"/>).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public byte[] Content { get; set; }

    /// <summary>Name of the file in the queue folder, set only after it has been written out.</summary>
    public string StoredAs { get; set; }
}

/// <summary>
/// A ticket report the app has not been able to deliver yet. Everything the
/// send needs is here so a report survives an app restart while waiting for
/// connectivity — the wizard is gone by then, but the report is not.
/// </summary>
public sealed class PendingReport
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, which is used directly in the folder
    /// name.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedAt { get; set; }
    public SupportTicketRequest Request { get; set; } = new();
    public List<PendingUpload> Uploads { get; set; } = new();

    /// <summary>Set once the ticket exists: retries attach files instead of
    /// recreating the ticket and spamming the Portal inbox.</summary>
    public Guid? TicketId { get; set; }

    /// <summary>The ticket number shown to the user, once known.</summary>
    public string Number { get; set; }
}

/// <summary>Outcome of handing a report to <see cref="PendingReportQueue.SubmitAsync"/>.</summary>
public sealed class ReportSendResult
{
    public ReportSendOutcome Outcome { get; init; }

    /// <summary>The new ticket number, for <see cref="ReportSendOutcome.Sent"/>.</summary>
    public string Number { get; init; }

    /// <summary>What to show the user, for <see cref="ReportSendOutcome.Queued"/> and <see cref="ReportSendOutcome.Refused"/>.</summary>
    public string Error { get; init; }

    /// <summary>Sent, except some files could not be attached.</summary>
    public string Warning { get; init; }
}

/// <summary>
/// Delivers in-app reports to the Portal and queues the ones that cannot be
/// sent, so "queued, sent automatically" is a promise and not an aspiration
/// (spec, Support → in-app reporting). Each queued report is a folder under
/// <see cref="SupportPaths.PendingReportsFolder"/>: the <c>report.json</c> from
/// the support wizard plus its attachment bytes, which the wizard's in-memory
/// state cannot survive.
/// </summary>
public sealed class PendingReportQueue
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    private const string ReportFile = "report.json";

    private readonly string _folder;
    private readonly ILoggerService _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PendingReportQueue(string folder = null, ILoggerService logger = null)
    {
        _folder = folder ?? SupportPaths.PendingReportsFolder;
        _logger = logger;
    }

    public string Folder => _folder;
    /// <summary>
    /// A folder without report.json is not counted, for example one whose state could not be
    /// written.
    /// </summary>
    public int Count => Directory.Exists(_folder)
        ? Directory.EnumerateDirectories(_folder).Count(d => File.Exists(Path.Combine(d, ReportFile)))
        : 0;

    /// <summary>
    /// Send now; queue the report when the Portal cannot be reached.
    /// <see cref="ReportSendOutcome.Sent"/> may still carry a
    /// <see cref="ReportSendResult.Warning"/> when the ticket exists but some
    /// files did not get through. Report contents are never logged.
    /// </summary>
    public async Task<ReportSendResult> SubmitAsync(SupportClient client, PendingReport report, CancellationToken ct = default)
    {
        // fromQueue is false here, so NotAvailable or RateLimited at ticket creation becomes
        // Refused. Only transient failures are queued.
        var step = await SendAsync(client, report, fromQueue: false, ct).ConfigureAwait(false);
        switch (step.Kind)
        {
            case StepKind.Done:
                return new ReportSendResult { Outcome = ReportSendOutcome.Sent, Number = report.Number, Warning = step.Warning };

            case StepKind.Retry:
                // TicketId may already be set when the ticket was created but an attachment failed
                // transiently; the queued retry then only attaches files.
                Save(report);
                return new ReportSendResult { Outcome = ReportSendOutcome.Queued, Number = report.Number,
                    Error = "Will be sent when you're back online" };

            default:
                return new ReportSendResult { Outcome = ReportSendOutcome.Refused, Error = step.Error };
        }
    }

    /// <summary>
    /// Send every queued report in order. Successful or permanently refused
    /// reports are deleted; transient failures stop the pass and keep their
    /// files (resuming from <c>report.json</c>, so the Portal never hears the
    /// same report twice); reports older than <see cref="MaxAge"/> are dropped.
    /// </summary>
    public async Task<IReadOnlyList<string>> FlushAsync(SupportClient client, DateTimeOffset? now = null, CancellationToken ct = default)
    {
        var sent = new List<string>();
        if (!Directory.Exists(_folder)) return sent;

        // A zero timeout means a second concurrent flush returns an empty list at once instead of
        // waiting, so no report is sent by two passes.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false)) return sent;
        try
        {
            var at = now ?? DateTimeOffset.UtcNow;
            foreach (var (dir, report) in LoadAll())
            {
                ct.ThrowIfCancellationRequested();

                // A null report means report.json was missing or unreadable; such a folder can
                // never be sent, so it is deleted.
                if (report is null || at - report.CreatedAt > MaxAge)
                {
                    _logger?.LogInformation("[Support] queued report dropped (older than 7 days or unreadable)");
                    TryDeleteDir(dir);
                    continue;
                }

                // Attachment bytes are not part of the JSON, so they are reloaded here. A file
                // that is missing leaves Content null, and SendAsync then discards that upload.
                foreach (var upload in report.Uploads)
                    if (upload.StoredAs is not null && upload.Content is null
                        && File.Exists(Path.Combine(dir, upload.StoredAs)))
                        upload.Content = await File.ReadAllBytesAsync(Path.Combine(dir, upload.StoredAs), ct).ConfigureAwait(false);

                var step = await SendAsync(client, report, fromQueue: true, ct).ConfigureAwait(false);
                if (step.Kind == StepKind.Done)
                {
                    TryDeleteDir(dir);
                    if (report.Number is not null) sent.Add(report.Number);
                }
                else if (step.Kind == StepKind.Drop)
                {
                    _logger?.LogWarning("[Support] queued report refused by the Portal and dropped");
                    TryDeleteDir(dir);
                }
                else
                {
                    // Connection lost again (or the Portal is unreachable): keep
                    // what progress there was and try again next time.
                    SaveState(dir, report);
                    // Stopping at the first transient failure keeps the order: later reports wait
                    // instead of being tried against a Portal that is down.
                    break;
                }
            }
        }
        finally { _gate.Release(); }

        if (sent.Count > 0) _logger?.LogInformation($"[Support] {sent.Count} queued report(s) sent");
        return sent;
    }

    // --- sending ------------------------------------------------------------

    private readonly record struct Step(StepKind Kind, string Error = null, string Warning = null);

    private enum StepKind { Done, Retry, Drop }

    private static async Task<Step> SendAsync(SupportClient client, PendingReport report, bool fromQueue, CancellationToken ct)
    {
        if (!report.TicketId.HasValue)
        {
            var created = await client.CreateTicketAsync(report.Request, ct).ConfigureAwait(false);
            if (created.IsTransient) return Transient();
            if (!created.IsOk || created.Value is null)
            {
                // Within a queue pass these outcomes are retried; for a fresh submission they are
                // reported to the user instead.
                bool retryLater = created.Outcome is SupportOutcome.NotAvailable or SupportOutcome.RateLimited;
                return new Step(retryLater && fromQueue ? StepKind.Retry : StepKind.Drop,
                    created.Error ?? "Something went wrong on the server. Please try again later.");
            }
            // These are recorded before any attachment is sent, so a transient failure partway
            // through saves the TicketId and the retry does not create a second ticket.
            report.TicketId = created.Value.Id;
            report.Number = created.Value.Number;
        }

        string warning = null;
        // The loop iterates a copy because uploads are removed from the list as they are handled.
        foreach (var upload in report.Uploads.ToList())
        {
            if (upload.Content is null) { report.Uploads.Remove(upload); continue; }

            var attached = await client.AddAttachmentAsync(report.TicketId.Value, upload.Kind, upload.Content,
                upload.FileName, upload.ContentType, ct).ConfigureAwait(false);

            // A 503 is not retried. It falls through to the failure branch, so that file is
            // reported in the warning and dropped.
            if (attached.IsTransient && attached.StatusCode != 503) return Transient();

            if (!attached.IsOk)
            {
                // The ticket is real: keep it (its number is already shown) and
                // admit, once, that part of it did not arrive.
                string hint = attached.Error ?? "Something went wrong on the server. Please try again later.";
                string line = upload.Kind switch
                {
                    "screenshot" => "The screenshot could not be sent: ",
                    "logs"       => "The app logs could not be sent: ",
                    _            => "The attachment could not be sent: ",
                } + hint;
                warning = warning is null ? line : warning + " " + line;
            }
            // Each upload is removed after one definite answer, success or refusal, so a later
            // retry never attaches it twice.
            report.Uploads.Remove(upload);
        }

        return new Step(StepKind.Done, null, warning);

        static Step Transient() => new(StepKind.Retry);
    }

    // --- persistence --------------------------------------------------------

    private IEnumerable<(string Dir, PendingReport Report)> LoadAll()
    {
        // Folder names begin with a UTC timestamp, so ordinal order is oldest first. ToList takes
        // a snapshot, so folders can be deleted while the pass is running.
        foreach (var dir in Directory.EnumerateDirectories(_folder).OrderBy(d => Path.GetFileName(d), StringComparer.Ordinal).ToList())
        {
            PendingReport report = null;
            try
            {
                string file = Path.Combine(dir, ReportFile);
                if (File.Exists(file))
                    report = JsonSerializer.Deserialize<PendingReport>(File.ReadAllText(file), SupportJson.Options);
            }
            catch { }
            yield return (dir, report);
        }
    }

    /// <summary>Persist a report to the queue. Attachments travel as files, not inside the JSON.</summary>
    public void Save(PendingReport report)
    {
        // CreatedAt drives both the seven-day limit and the folder name, so it is fixed before
        // either is used.
        if (report.CreatedAt == default) report.CreatedAt = DateTimeOffset.UtcNow;

        // The name is a 14-digit UTC timestamp, a dash, then the 32-character Id.
        string dir = Path.Combine(_folder, $"{report.CreatedAt.UtcDateTime:yyyyMMddHHmmss}-{report.Id}");
        Directory.CreateDirectory(dir);

        int n = 0;
        foreach (var upload in report.Uploads)
        {
            if (upload.Content is null) continue;
            // The counter keeps names unique when two uploads share a kind. For example, a
            // screenshot "a.png" and logs "b.log" become "0-screenshot.png" and "1-logs.log".
            upload.StoredAs = $"{n++}-{upload.Kind}{Path.GetExtension(upload.FileName)}";
            File.WriteAllBytes(Path.Combine(dir, upload.StoredAs), upload.Content);
        }
        SaveState(dir, report);
        _logger?.LogInformation("[Support] report queued until the Portal can be reached");
    }

    private static void SaveState(string dir, PendingReport report)
    {
        // Failures are swallowed. A folder left without report.json loads as null and is deleted
        // by the next flush.
        try
        {
            // Drop attachment files the report no longer references (already
            // delivered), so a half-sent report does not resend its files.
            var keep = report.Uploads.Select(u => u.StoredAs).Where(s => s is not null).ToHashSet(StringComparer.Ordinal);
            // The leftover report.json.tmp is not referenced either, so it is removed here before
            // being rewritten.
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                string name = Path.GetFileName(file);
                if (name != ReportFile && !keep.Contains(name)) File.Delete(file);
            }

            string tmp = Path.Combine(dir, ReportFile + ".tmp");
            File.WriteAllText(tmp, JsonSerializer.Serialize(report, SupportJson.Options));
            File.Move(tmp, Path.Combine(dir, ReportFile), overwrite: true);
        }
        catch { }
    }

    private static void TryDeleteDir(string dir)
    {
        try { Directory.Delete(dir, recursive: true); } catch { }
    }
}
