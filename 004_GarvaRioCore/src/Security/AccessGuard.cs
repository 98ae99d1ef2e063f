using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace GarvaRio.Core.Security;

/// <summary>
/// Decides what this device is allowed to hold on to, and erases it when that is no longer allowed.
///
/// Two rules, applied together:
/// 1. A device whose person's access has been removed is erased.
/// 2. No company data on the device for longer than <see cref="OfflineLimit"/> without a confirm.
///
/// A device will never be erased while these inputs are merely unavailable - a first launch with no
/// subject yet, a device that is offline, a request that fails. Only a confirmed answer acts.
/// </summary>
public sealed class AccessGuard
{
    private readonly IDeviceDataLocations _locations;
    private readonly IAccessRecordStore _record;
    private readonly HttpClient _http;
    private readonly string _authority;
    private readonly string _statusFolder;
    private readonly Action _closeDatabases;
    private int _wiping;

    public static readonly TimeSpan OfflineLimit = TimeSpan.FromHours(24);
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(5);

    /// <summary>Enough to notice a back-dated clock, not enough to matter in normal life.</summary>
    public static readonly TimeSpan ClockSlack = TimeSpan.FromMinutes(10);

    public const string RemovedMessage =
        "Your access to Telnotor has been removed by your company. Company chats and files were erased from this device.";
    public const string OfflineMessage =
        "Connect to the internet to keep using Telnotor. For security, stored chats are hidden after 24 hours without a connection.";

    /// <param name="identityAuthority">Account server base URL.</param>
    /// <param name="statusFolder">Folder holding the marker files.</param>
    /// <param name="http">Request client to use.</param>
    /// <param name="closeDatabases">
    /// Called before anything is deleted, to release pooled SQLite connections. Required on Windows,
    /// where open handles make the database files un-deletable.
    /// </param>
    public AccessGuard(
        IDeviceDataLocations locations,
        IAccessRecordStore record,
        string identityAuthority,
        string statusFolder,
        HttpClient? http = null,
        Action? closeDatabases = null)
    {
        _locations = locations;
        _record = record;
        _authority = identityAuthority.TrimEnd('/');
        _statusFolder = statusFolder;
        // With the default status folder, the copy goes under roaming application data. Otherwise
        // it goes into a sibling folder: for example "C:\x\s" gives "C:\x\s-2\device-check.dat".
        _secondMarker = string.Equals(statusFolder, DefaultStatusFolder, StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Garvario", "device-check.dat")
            : statusFolder + "-2" + Path.DirectorySeparatorChar + "device-check.dat";
        // A timeout surfaces as TaskCanceledException, which CheckAsync reports as Unreachable.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        _closeDatabases = closeDatabases ?? SqliteConnection.ClearAllPools;
    }

    /// <summary>The default status folder, under local application data.</summary>
    public static string DefaultStatusFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telnotor-status");

    private string RemovedMarker => Path.Combine(_statusFolder, "access-removed");
    private string PendingMarker => Path.Combine(_statusFolder, "wipe-pending");
    /// Written with the first record, so a missing record is not mistaken for a first run.
    private string InitializedMarker => Path.Combine(_statusFolder, "guard-initialized");
    /// A second copy of the initialized marker, kept outside the status folder.
    private readonly string _secondMarker;

    public bool RemovedMarkerPresent => File.Exists(RemovedMarker);
    public bool WipePending => File.Exists(PendingMarker);

    /// Deletes the access-removed marker.
    public void ClearRemovedMarker()
    {
        try { File.Delete(RemovedMarker); }
        catch (IOException) { }
    }

    /// The person this device is registered to, if it has been checked before.
    public string? StoredSubject => Read()?.Subject;

    /// <summary>
    /// Asks the account server about the person on this device.
    /// Returns <see cref="AccessCheckResult.Unknown"/> when there is no usable subject or server, which keeps
    /// a first run from wiping anything; an unsuccessful or failed request is <see cref="AccessCheckResult.Unreachable"/>.
    /// </summary>
    public async Task<AccessCheckResult> CheckAsync(string? currentSubject, CancellationToken ct = default)
    {
        // The current subject wins. The stored one covers a start with nobody signed in.
        var subject = !string.IsNullOrWhiteSpace(currentSubject) ? currentSubject : StoredSubject;
        // Only a GUID ever goes into the request path.
        if (string.IsNullOrWhiteSpace(subject) || !Guid.TryParse(subject, out _) || string.IsNullOrWhiteSpace(_authority))
            return AccessCheckResult.Unknown;

        StatusResponse? status;
        try
        {
            using var response = await _http.GetAsync($"{_authority}/access-status/{subject}", ct).ConfigureAwait(false);
            // Any non-success status, including 401 or 404, is Unreachable and never Removed.
            if (!response.IsSuccessStatusCode) return AccessCheckResult.Unreachable;
            status = await response.Content.ReadFromJsonAsync<StatusResponse>(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return AccessCheckResult.Unreachable;
        }

        // Only an explicit Removed true acts. Removed writes nothing, so the last confirmed time
        // stays where it was.
        if (status?.Removed == true) return AccessCheckResult.Removed;

        // A confirmed check also writes both initialized markers the first time.
        Write(new CheckRecord(subject, DateTime.UtcNow));
        return AccessCheckResult.Ok;
    }

    /// <summary>
    /// True once no access has been confirmed for longer than <see cref="OfflineLimit"/>, when the clock
    /// has been moved back, or when the record has gone missing after it was first written.
    /// </summary>
    public bool IsOfflineTooLong(DateTime utcNow)
    {
        // An unreadable or undecryptable record also reads as null. With a marker present, that
        // means lockout.
        var record = Read();
        if (record is null)
        {
            // No record but a marker: the record has gone missing, which counts as too long.
            // A genuine first run has neither; it starts an empty record and is allowed.
            if (File.Exists(InitializedMarker) || File.Exists(_secondMarker))
                return true;
            // The first run stores now as the last confirm, so the 24-hour window starts at first
            // launch.
            Write(new CheckRecord(string.Empty, utcNow));
            return false;
        }
        var seen = record.LastSeenUtc ?? record.LastVerifiedUtc;

        // The clock ran backwards, or the record is from the future: something changed the device's
        // time. Trusting that reading is how a restricted account dodges the lockout, so it is a
        // lockout on its own.
        if (utcNow < seen - ClockSlack || record.LastVerifiedUtc > utcNow + ClockSlack) return true;

        // Keep the latest reading, stored at most once a minute.
        if (utcNow > seen + TimeSpan.FromMinutes(1))
            Write(record with { LastSeenUtc = utcNow });
        // For example, last verified at 09:00 turns true just after 09:00 the next day.
        return utcNow - record.LastVerifiedUtc > OfflineLimit;
    }

    public void RememberSubject(string subject)
    {
        if (string.IsNullOrWhiteSpace(subject) || !Guid.TryParse(subject, out _)) return;
        var record = Read();
        // A new record takes now as its last confirm. An existing record keeps its
        // LastVerifiedUtc.
        if (record?.Subject != subject)
            Write((record is not null
                ? record with { Subject = subject }
                : new CheckRecord(subject, DateTime.UtcNow)));
    }

    /// <summary>
    /// Erases everything this app stored, marks the device as removed, and reports the outcome to the server.
    /// A partial erase keeps the pending marker, so the next launch tries again.
    /// </summary>
    public async Task WipeAsync(string app, string platform, string device, CancellationToken ct = default)
    {
        // The subject is read first, because the erase deletes the record.
        var subject = StoredSubject;
        var complete = await EraseAsync(markRemoved: true).ConfigureAwait(false);
        // Null means another erase is running, and no report is sent. A partial erase is reported
        // with Complete false.
        if (complete is { } result)
            await ReportAsync(subject, app, platform, device, result, ct).ConfigureAwait(false);
    }

    /// <summary>Erases everything this app stored, without marking the device as removed.</summary>
    public Task EraseForLockoutAsync() => EraseAsync(markRemoved: false);

    /// <summary>
    /// True when this device was registered to another person than <paramref name="subject"/>, whose
    /// chats must not be left for the one signing in now. A device never checked before, or a
    /// blank subject, is not a different person.
    /// </summary>
    public bool IsDifferentPerson(string? subject)
    {
        var stored = StoredSubject;
        return !string.IsNullOrWhiteSpace(stored) && !string.IsNullOrWhiteSpace(subject)
               && !string.Equals(stored, subject, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Erases the previous person's data before a different person uses this device, without
    /// marking the device as removed. True when the erase was complete; false when something was
    /// still in use or another erase was running.
    /// </summary>
    public async Task<bool> EraseForNewPersonAsync() => await EraseAsync(markRemoved: false).ConfigureAwait(false) == true;

    /// <returns>Null when another erase is already running; true when complete; false on a partial erase.</returns>
    private async Task<bool?> EraseAsync(bool markRemoved)
    {
        // A concurrent call returns null at once instead of waiting.
        if (Interlocked.Exchange(ref _wiping, 1) == 1) return null;
        try
        {
            // The status folder must exist before the pending marker is written.
            Directory.CreateDirectory(_statusFolder);
            if (markRemoved)
                File.WriteAllText(PendingMarker, DateTime.UtcNow.ToString("O"));

            // Windows only removes a database file once no live connection still holds it.
            try { _closeDatabases(); } catch { }

            var failed = 0;
            foreach (var file in _locations.Files) failed += TryDeleteFile(file) ? 0 : 1;
            foreach (var dir in _locations.Directories) failed += TryDeleteDirectory(dir) ? 0 : 1;

            // A failure to clear the secure store counts as a partial erase.
            try { await _locations.ClearSecureStoreAsync().ConfigureAwait(false); }
            catch { failed++; }

            Directory.CreateDirectory(_statusFolder);
            if (markRemoved) File.WriteAllText(RemovedMarker, DateTime.UtcNow.ToString("O"));
            // A failure to delete the record is ignored and does not count as a partial erase.
            try { _record.Delete(); } catch { }
            // Without the record and its markers the next start is a genuine first run.
            TryDeleteFile(InitializedMarker);
            TryDeleteFile(_secondMarker);
            // Only a clean erase retires it. A partial wipe keeps the marker, so a file Windows
            // still holds open - the WAL journal, the database itself - is picked up next launch.
            if (markRemoved && failed == 0) TryDeleteFile(PendingMarker);
            return failed == 0;
        }
        finally
        {
            Interlocked.Exchange(ref _wiping, 0);
        }
    }

    private async Task ReportAsync(string? subject, string app, string platform, string device,
        bool complete, CancellationToken ct)
    {
        // A device that was never checked has no subject and reports nothing.
        if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(_authority)) return;
        try
        {
            // The response status is not inspected. Only network failures and timeouts are
            // swallowed.
            using var _ = await _http.PostAsJsonAsync($"{_authority}/access-status/{subject}/wiped",
                new { App = app, Platform = platform, Device = device, Complete = complete }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }

    private static bool TryDeleteFile(string path)
    {
        // A file that is already gone counts as deleted.
        try { if (File.Exists(path)) File.Delete(path); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Removes everything under a folder, but never the status folder, anything in it, or a folder that holds it.
    /// Files go first, then folders deepest first, so a folder is only removed once it is empty.
    /// </summary>
    private bool TryDeleteDirectory(string path)
    {
        if (!Directory.Exists(path)) return true;

        // A trailing separator distinguishes an item nested under the status folder from a sibling
        // folder sharing its prefix.
        var status = Path.GetFullPath(_statusFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        bool UnderStatus(string p) =>
            (Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(status, StringComparison.OrdinalIgnoreCase);

        if (UnderStatus(path)) return true;

        var complete = true;
        foreach (var file in SafeEnumerate(path, files: true))
            if (!UnderStatus(file)) complete &= TryDeleteFile(file);

        // Longer paths come first, so children are tried before their parents. The root comes
        // last.
        foreach (var item in SafeEnumerate(path, files: false).OrderByDescending(d => d.Length).Append(path))
        {
            if (UnderStatus(item)) continue;
            // A folder that holds the status folder is left in place.
            if (status.StartsWith(Path.GetFullPath(item).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                // A non-recursive delete only succeeds once the folder is empty; the next launch finishes the job.
                if (Directory.Exists(item)) Directory.Delete(item, recursive: false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { complete = false; }
        }
        return complete;
    }

    private static IEnumerable<string> SafeEnumerate(string path, bool files)
    {
        try
        {
            // ToList forces enumeration inside the try, so errors are caught here. One unreadable
            // subfolder empties the whole list.
            return files
                ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).ToList()
                : Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    private CheckRecord? Read()
    {
        try
        {
            var raw = _record.Read();
            // A null or empty stored value is treated as no record.
            return string.IsNullOrEmpty(raw) ? null : JsonSerializer.Deserialize<CheckRecord>(raw);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException
                                      or System.Security.Cryptography.CryptographicException) { return null; }
    }

    private void Write(CheckRecord record)
    {
        try
        {
            // If this write throws, no marker is written.
            _record.Write(JsonSerializer.Serialize(record));
            // Only once the record actually holds - a marker without one would lock the
            // device, since a missing record then reads as a stripped re-install.
            Directory.CreateDirectory(_statusFolder);
            if (!File.Exists(InitializedMarker))
                File.WriteAllText(InitializedMarker, DateTime.UtcNow.ToString("O"));
            // This copy lives outside the status folder, so it survives that folder being deleted.
            if (!File.Exists(_secondMarker))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_secondMarker)!);
                File.WriteAllText(_secondMarker, DateTime.UtcNow.ToString("O"));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private sealed record StatusResponse(bool Removed);
    /// <summary>
    /// LastSeenUtc is optional, so a record written without it still deserializes.
    /// </summary>
    private sealed record CheckRecord(string Subject, DateTime LastVerifiedUtc, DateTime? LastSeenUtc = null);
}
