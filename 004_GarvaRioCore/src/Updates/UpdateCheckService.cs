using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.Core.Updates;

/// <summary>Result of fetching + verifying the manifest.</summary>
public sealed record ManifestFetch(FetchOutcome Outcome, ReleaseManifest? Manifest, string Detail);

/// <summary>Result of downloading + hash-checking an installer.</summary>
public sealed record UpdateDownload(bool Ok, string? FilePath, string? ErrorMessage)
{
    /// <summary>
    /// Success always carries a path and Failure always carries a message, which is why callers
    /// read FilePath with ! once Ok is true.
    /// </summary>
    public static UpdateDownload Success(string path) => new(true, path, null);
    public static UpdateDownload Failure(string message) => new(false, null, message);
}

/// <summary>
/// Checks for and downloads client updates, verifying every step.
/// <para>
/// The chain is: signed manifest → per-file SHA-256 → installer.
/// </para>
/// <para>
/// This class holds no UI concerns and never throws for a network failure — an update check
/// must never be able to break sign-in or make the program unusable.
/// </para>
/// </summary>
public sealed partial class UpdateCheckService : IDisposable
{
    /// <summary>Manifests are a few hundred bytes; cap it so a hostile server cannot stream forever.</summary>
    private const long MaxManifestBytes = 256 * 1024;

    private readonly IUpdatePlatform _platform;
    private readonly ILoggerService _logger;
    private readonly UpdateCheckOptions _options;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    /// <summary>
    /// An int so Interlocked.Exchange can use it: 0 until the first Start, then 1, and never reset.
    /// </summary>
    private int _started;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// One check at a time, so the timer loop and a manual CheckNowAsync cannot race on
    /// CurrentOffer.
    /// </summary>
    private readonly SemaphoreSlim _checkGate = new(1, 1);

    public UpdateCheckService(IUpdatePlatform platform, ILoggerService logger)
        : this(platform, logger, UpdateCheckOptions.ForThisApp(),
               new HttpClient { Timeout = Timeout.InfiniteTimeSpan }, ownsHttp: true) { }

    /// <summary>
    /// A caller-supplied client is never disposed here.
    /// </summary>
    public UpdateCheckService(IUpdatePlatform platform, ILoggerService logger,
        UpdateCheckOptions options, HttpClient http)
        : this(platform, logger, options, http, ownsHttp: false) { }

    private UpdateCheckService(IUpdatePlatform platform, ILoggerService logger,
        UpdateCheckOptions options, HttpClient http, bool ownsHttp)
    {
        _platform = platform;
        _logger = logger;
        _options = options;
        _http = http;
        _ownsHttp = ownsHttp;
    }

    public UpdateCheckOptions Options => _options;

    /// <summary>False on a platform we do not ship: no feed, no requests, no banner.</summary>
    public bool IsSupported => !string.IsNullOrEmpty(_platform.Platform);

    /// <summary>The active offer, or null when there is none.</summary>
    public UpdateOffer? CurrentOffer { get; private set; }

    /// <summary>Raised on the calling task's thread whenever the active offer changes.</summary>
    public event Action? OfferChanged;

    /// <summary>Starts the background loop. Safe to call more than once; a no-op for duplicates.</summary>
    public void Start()
    {
        // On an unsupported platform _started stays 0 and no loop runs.
        if (!IsSupported) return;
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        // Fire-and-forget: RunLoopAsync catches everything, so the discarded task never faults.
        _ = RunLoopAsync(_stop.Token);
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        try
        {
            // With defaults: first check after 20 s, then every 24 h counted from when the timer
            // is created after that check.
            await Task.Delay(_options.FirstCheckDelay, ct).ConfigureAwait(false);
            await CheckNowAsync(ct).ConfigureAwait(false);

            using var timer = new PeriodicTimer(_options.CheckInterval);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                await CheckNowAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* shutting down */ }
        catch (Exception ex)
        {
            // Deliberately non-fatal: losing the update loop must never take the app down.
            _logger.LogWarning($"[Update] check loop stopped: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Fetches and evaluates the manifest. Returns the offer to show, or null if none.
    /// Explains every non-obvious outcome in the log — "why is there no banner" is the
    /// question this has to be able to answer.
    /// </summary>
    public async Task<UpdateOffer?> CheckNowAsync(CancellationToken ct = default)
    {
        if (!IsSupported)
        {
            return null;
        }

        // Waiting outside the try means a cancelled wait throws to the caller, and finally never
        // releases a slot it did not take.
        await _checkGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var fetch = await FetchManifestAsync(ct).ConfigureAwait(false);
            if (fetch.Outcome != FetchOutcome.Verified)
            {
                _logger.LogInformation($"[Update] manifest {fetch.Outcome}: {fetch.Detail}");
                // Unreachable/invalid must show nothing new and change nothing:
                // a bad fetch is not a license to clear a notice the user has already seen.
                return CurrentOffer;
            }

            // IsSupported was checked above, so Platform is non-null here.
            var evaluated = UpdatePolicy.Evaluate(fetch.Manifest!,
                _options.Product, _platform.Platform!, _platform.CurrentVersion);

            _logger.LogInformation(evaluated == null
                ? $"[Update] up to date ({_platform.CurrentVersion})"
                : $"[Update] {evaluated.Release.Version} available (running {_platform.CurrentVersion}, required={evaluated.IsRequired})");

            // Sha256 is compared too, so a re-published file under the same version notifies
            // again.
            if (!SameOffer(evaluated, CurrentOffer))
            {
                CurrentOffer = evaluated;
                OfferChanged?.Invoke();
            }
            return evaluated;
        }
        catch (OperationCanceledException)
        {
            return CurrentOffer; // caller's shutdown — nothing learned, change nothing
        }
        finally
        {
            _checkGate.Release();
        }
    }

    /// <summary>Same version *and* same payload — do not re-notify for an identical offer.</summary>
    private static bool SameOffer(UpdateOffer? a, UpdateOffer? b) => a is null
        ? b is null
        : b is not null && a.IsRequired == b.IsRequired
          && a.Release.Version == b.Release.Version && a.Release.Sha256 == b.Release.Sha256;

    // ------------------------------------------------------------------ fetch

    /// <summary>Fetches releases.json and verifies its signature. Size-capped.</summary>
    public async Task<ManifestFetch> FetchManifestAsync(CancellationToken ct = default)
    {
        string json;
        try
        {
            // Linked, so either the caller's shutdown or the timeout cancels the request.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(_options.ManifestTimeout);

            using var request = new HttpRequestMessage(HttpMethod.Get, _options.ManifestUrl);
            // no-cache asks caches to revalidate, so a freshly rewritten feed is seen.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            // ResponseHeadersRead keeps the body unread until the size checks below.
            using var response = await _http.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return new ManifestFetch(FetchOutcome.Unreachable, null, $"HTTP {(int)response.StatusCode}");

            // A declared length is rejected up front; a missing one passes and the body is counted
            // while reading.
            if (response.Content.Headers.ContentLength is > MaxManifestBytes)
                return new ManifestFetch(FetchOutcome.Invalid, null, "manifest too large");

            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int n;
            while ((n = await stream.ReadAsync(chunk, timeout.Token).ConfigureAwait(false)) > 0)
            {
                buffer.Write(chunk, 0, n);
                // Checked after each write, so at most one 16 KiB chunk past the 256 KiB cap is
                // buffered before rejecting.
                if (buffer.Length > MaxManifestBytes)
                    return new ManifestFetch(FetchOutcome.Invalid, null, "manifest too large");
            }
            json = Encoding.UTF8.GetString(buffer.ToArray());
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the linked timeout gets here; a caller cancellation propagates, and
            // CheckNowAsync treats it as shutdown.
            return new ManifestFetch(FetchOutcome.Unreachable, null, "timed out");
        }
        catch (HttpRequestException ex)
        {
            return new ManifestFetch(FetchOutcome.Unreachable, null, ex.Message);
        }
        catch (IOException ex)
        {
            return new ManifestFetch(FetchOutcome.Unreachable, null, ex.Message);
        }

        // Network failures are Unreachable above; Invalid is reserved for content that fails
        // verification.
        var verification = ReleaseManifestVerifier.Verify(json, _options.TrustedKeys);
        return verification.IsValid
            ? new ManifestFetch(FetchOutcome.Verified, verification.Manifest, "ok")
            : new ManifestFetch(FetchOutcome.Invalid, null, $"{verification.Status}: {verification.Detail}");
    }

    // ------------------------------------------------------------------ download

    /// <summary>
    /// Downloads <see cref="ReleaseEntry.FileName"/> from <see cref="UpdateCheckOptions.DownloadBaseUrl"/>
    /// into the platform's download directory, reporting progress 0..1, and keeps it only when its
    /// size and SHA-256 match the signed entry. The bytes land in a <c>.part</c> file first, so a
    /// file under the final name has always passed the check. Network and disk failures come back
    /// as <see cref="UpdateDownload.Failure"/>; only the caller's cancellation throws.
    /// </summary>
    public async Task<UpdateDownload> DownloadAsync(ReleaseEntry release, IProgress<double>? progress,
        CancellationToken ct = default)
    {
        // The same validity rule as discovery; it also keeps the file name inside the directory.
        if (!ReleaseManifestVerifier.IsUsable(release))
            return UpdateDownload.Failure("The update information is not valid, so nothing was downloaded.");

        var target = Path.Combine(_platform.DownloadDirectory, release.FileName);
        var partial = target + ".part";
        try
        {
            Directory.CreateDirectory(_platform.DownloadDirectory);
            using var response = await _http.GetAsync(new Uri(_options.DownloadBaseUrl, release.FileName),
                HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning($"[Update] download of {release.FileName}: HTTP {(int)response.StatusCode}");
                return UpdateDownload.Failure("The update could not be downloaded. Please try again later.");
            }

            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                long received = 0;
                int n;
                progress?.Report(0);
                while ((n = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    received += n;
                    await file.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    progress?.Report((double)received / release.Size);
                }
            }

            if (!await FileMatchesAsync(partial, release, ct).ConfigureAwait(false))
            {
                _logger.LogWarning($"[Update] {release.FileName} failed its size or SHA-256 check");
                TryDelete(partial);
                return UpdateDownload.Failure("The downloaded file is not the published update, so it was not run.");
            }
            File.Move(partial, target, overwrite: true);
            return UpdateDownload.Success(target);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            TryDelete(partial);
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                                       or OperationCanceledException)
        {
            _logger.LogWarning($"[Update] download of {release.FileName} failed: {ex.GetType().Name}: {ex.Message}");
            TryDelete(partial);
            return UpdateDownload.Failure("The update could not be downloaded. Please try again later.");
        }
    }

    private static async Task<bool> FileMatchesAsync(string path, ReleaseEntry release, CancellationToken ct)
    {
        try
        {
            // The size is compared first, so a file of the wrong length is rejected without
            // hashing it.
            if (new FileInfo(path).Length != release.Size) return false;
            await using var s = File.OpenRead(path);
            var hex = await ReleaseManifestVerifier.Sha256HexAsync(s, ct).ConfigureAwait(false);
            return ReleaseManifestVerifier.HashMatches(hex, release.Sha256);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }

    public void Dispose()
    {
        // Cancelling ends the loop through its OperationCanceledException handler.
        _stop.Cancel();
        _stop.Dispose();
        // Only the client created by this class is disposed.
        if (_ownsHttp) _http.Dispose();
    }
}
