using Telnotor.Common.Models;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.Core.Services;

/// <summary>
/// The running calls this account can see, mirrored from the server.
///
/// <c>ActiveCallChanged</c> keeps it live; reconnection and the 30s age-out keep it honest when a
/// frame is dropped.
/// </summary>
public sealed class ActiveCallsStore : IDisposable
{
    /// <summary>
    /// How long an un-refreshed call is trusted before a re-fetch (or, failing that, eviction).
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How often <see cref="SweepAsync"/> runs. Must stay well under <see cref="StaleAfter"/> -
    /// ages are re-checked here, so a call cannot overstay its window by more than one sweep.
    /// </summary>
    public static readonly TimeSpan SweepEvery = TimeSpan.FromSeconds(10);

    private readonly object _lock = new();
    /// <summary>
    /// Keyed by CallKey, ordinal and case-sensitive. Each entry keeps the time it was last pushed
    /// or fetched; that time is what the stale check measures.
    /// </summary>
    private readonly Dictionary<string, (ActiveCallDto Call, DateTime SeenUtc)> _calls = new(StringComparer.Ordinal);
    private readonly Func<Task<List<ActiveCallDto>>> _fetch;
    /// <summary>
    /// Injectable so tests can move time forward. The default is UTC, so ages ignore local clock
    /// and zone changes.
    /// </summary>
    private readonly Func<DateTime> _clock;
    private IChatService? _chat;
    private Action<ActiveCallDto>? _onChanged;
    private Action<string>? _onEnded;
    private Action? _onConnected;
    private Timer? _timer;
    /// <summary>
    /// 0 or 1. It is swapped with Interlocked so that only one refresh runs at a time.
    /// </summary>
    private int _refreshing;
    private bool _disposed;

    public ActiveCallsStore(Func<Task<List<ActiveCallDto>>> fetch, Func<DateTime>? clock = null)
    {
        _fetch = fetch;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>Binds to a chat service's active-call events. Call <see cref="Dispose"/> to unbind.</summary>
    public static ActiveCallsStore For(IChatService chat)
    {
        var store = new ActiveCallsStore(chat.GetActiveCallsAsync);
        store.Attach(chat);
        return store;
    }

    /// <summary>
    /// Fires after the visible set changes, on whatever thread raised the change. Subscribers must
    /// marshal to the UI thread themselves.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Fires after every sweep whether or not the set changed (the ages moved).
    /// </summary>
    public event Action? Ticked;

    /// <summary>Everything still held, oldest call first. Snapshot - safe to enumerate.</summary>
    public IReadOnlyList<ActiveCallDto> Calls
    {
        get
        {
            lock (_lock)
            {
                // Copied into a new list under the lock, so callers can enumerate while pushes
                // change the dictionary. The order is by StartedUtc, not by arrival.
                return _calls.Values.Select(v => v.Call).OrderBy(c => c.StartedUtc).ToList();
            }
        }
    }

    /// <summary>
    /// Registers live hub events and the reconnection handler, so a running call survives a
    /// reconnect: every (re)connection triggers a refresh.
    /// </summary>
    public void Attach(IChatService chat)
    {
        _chat = chat;
        // The delegates are kept in fields so Dispose unsubscribes the same instances. A new
        // lambda would not match and would stay attached.
        _onChanged = Apply;
        _onEnded = Remove;
        // Fire-and-forget, because an event handler cannot await. RefreshAsync catches its own
        // fetch failures.
        _onConnected = () => { _ = RefreshAsync(); };
        chat.ActiveCallChanged += _onChanged;
        chat.ActiveCallEnded += _onEnded;
        // A SignalRChatService signals (re)connection through UserRegistered instead of
        // Reconnected. Dispose must branch the same way.
        if (chat is SignalRChatService scs) scs.UserRegistered += _onConnected;
        else chat.Reconnected += _onConnected;
    }

    /// <summary>
    /// Starts the periodic sweep that re-checks ages and re-fetches when a call has gone stale.
    /// </summary>
    public void StartSweeping()
    {
        // With ??=, a second call leaves the existing timer in place instead of starting another.
        // The first sweep runs one SweepEvery after start.
        _timer ??= new Timer(_ => _ = SweepAsync(), null, SweepEvery, SweepEvery);
    }

    public void Apply(ActiveCallDto call)
    {
        // Calls without a key are ignored. Applying a known key replaces the call and resets its
        // age.
        if (string.IsNullOrWhiteSpace(call.CallKey)) return;
        lock (_lock)
            _calls[call.CallKey] = (call, _clock());
        // Raised after the lock is released, so handlers never run while it is held.
        Changed?.Invoke();
    }

    public void Remove(string callKey)
    {
        bool removed;
        lock (_lock)
            removed = _calls.Remove(callKey);
        // An unknown key changes nothing and raises nothing.
        if (removed)
            Changed?.Invoke();
    }

    /// <summary>Replaces the whole set from a snapshot (startup push / refresh).</summary>
    public void ReplaceAll(IEnumerable<ActiveCallDto> calls)
    {
        // One timestamp for the whole snapshot, so all its calls age out together.
        var now = _clock();
        lock (_lock)
        {
            // Cleared before refilling, so a call missing from the snapshot is dropped as ended.
            // Keyless entries are skipped; a duplicate key keeps its last entry.
            _calls.Clear();
            foreach (var call in calls.Where(c => !string.IsNullOrWhiteSpace(c.CallKey)))
                _calls[call.CallKey] = (call, now);
        }
        // Raised even when the snapshot matches what was held.
        Changed?.Invoke();
    }

    /// <summary>Logout: a call someone else put on now means nothing to this account.</summary>
    public void Clear()
    {
        lock (_lock)
            _calls.Clear();
        Changed?.Invoke();
    }

    public async Task<bool> RefreshAsync()
    {
        // Exchange returns the old value. 1 means another refresh is running, so this one returns
        // false without fetching.
        if (_disposed || Interlocked.Exchange(ref _refreshing, 1) == 1) return false;
        try
        {
            var fetched = await _fetch().ConfigureAwait(false);
            // A null list counts as a failure: the stored set is kept unchanged.
            if (fetched == null) return false;
            ReplaceAll(fetched);
            return true;
        }
        catch (Exception ex)
        {
            // Fail open: the stored calls stay until the next push or sweep corrects them.
            Serilog.Log.Debug("[ActiveCalls] refresh failed: {Type}", ex.GetType().Name);
            return false;
        }
        finally
        {
            // Reset in finally, so a throwing fetch cannot block every later refresh.
            Interlocked.Exchange(ref _refreshing, 0);
        }
    }

    public async Task SweepAsync()
    {
        if (_disposed) return;
        bool stale;
        lock (_lock)
            stale = _calls.Values.Any(v => _clock() - v.SeenUtc >= StaleAfter);
        // A successful refresh resets every age. Local eviction therefore runs only when the
        // refresh fails or is skipped, because one is already running or the store is disposed.
        // Example: a call last seen at 0s becomes stale at 30s. If fetching keeps failing, the
        // first sweep at or after 30s removes it, which is by 40s at the latest.
        if (stale && !await RefreshAsync().ConfigureAwait(false))
        {
            // Fetch failed: age locally only. Evicting on one missed fetch would drop a live
            // call's button; not evicting at all is what left ended calls showing forever.
            var now = _clock();
            List<string> remove;
            lock (_lock)
            {
                // A fresh timestamp is used here, because the failed fetch may have taken a while.
                remove = _calls.Where(kv => now - kv.Value.SeenUtc >= StaleAfter).Select(kv => kv.Key).ToList();
                foreach (var key in remove) _calls.Remove(key);
            }
            if (remove.Count > 0) Changed?.Invoke();
        }
        // Always tick, independent of server data.
        Ticked?.Invoke();
    }

    /// <summary>
    /// The conversation row a call belongs to, in the form this app keys contact rows by
    /// (<see cref="ChatUser.StringId"/>): the peer's user id for a 1:1 chat, the group id for a
    /// group chat.
    ///
    /// Derived from <see cref="ActiveCallDto.ConversationId"/> (two user ids joined by '_'): the
    /// part that is not <paramref name="currentUserId"/> is the peer. An id that does not split into
    /// two parts is returned as it is.
    ///
    /// Returns <c>null</c> when the call has no conversation id.
    /// </summary>
    public static string? RowIdFor(ActiveCallDto call, string currentUserId)
    {
        var id = call.ConversationId;
        if (string.IsNullOrWhiteSpace(id)) return null;
        // A group call's id is already the row id.
        if (call.IsGroupConversation) return id;
        // Example: "u1_u2" with current user "u2" gives "u1". When neither part matches the
        // current user, the first part is returned.
        var parts = id.Split('_');
        if (parts.Length != 2) return id;
        return string.Equals(parts[0], currentUserId, StringComparison.OrdinalIgnoreCase) ? parts[1] : parts[0];
    }

    /// <summary>True when the account is already one of the attendees.</summary>
    public static bool IsInside(ActiveCallDto call, string userId)
        => !string.IsNullOrWhiteSpace(userId)
           && call.Participants.Any(p => string.Equals(p.UserId, userId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The running call mapped onto the row it belongs to, or null when there is none.
    ///
    /// <para>
    /// A <b>group</b> row keys on the group id — the call is the row. A <b>1:1 row</b> keys on the
    /// peer's user id, which several distinct calls can share. So when more than one maps to the
    /// same row, the one <b>this account is already in</b> wins; failing that, the first of them,
    /// since the row has nowhere to put more than one.
    /// </para>
    /// </summary>
    public ActiveCallDto? ForRow(string rowId, string? currentUserId)
    {
        // A blank row id never matches.
        if (string.IsNullOrWhiteSpace(rowId)) return null;
        var candidates = Calls
            .Where(c => string.Equals(RowIdFor(c, currentUserId!), rowId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // With no candidate containing the account, the oldest-first order of Calls decides which
        // one wins.
        return candidates.FirstOrDefault(c => IsInside(c, currentUserId!))
               ?? candidates.FirstOrDefault();
    }

    /// <summary>
    /// Sets HasRunningCall on every contact row from the current state. Rows whose
    /// peer has no running call are reset to false (recycled rows must not show a stale button).
    /// </summary>
    public void UpdateRows(IEnumerable<ChatUser> rows, string currentUserId)
    {
        // Null row ids are dropped. The set ignores case, as RowIdFor and ForRow do.
        var running = new HashSet<string>(
            Calls.Select(c => RowIdFor(c, currentUserId)).Where(r => r != null)!,
            StringComparer.OrdinalIgnoreCase);
        // Every row is assigned, false as well as true.
        foreach (var row in rows)
            row.HasRunningCall = running.Contains(row.StringId);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before teardown, so a sweep or refresh starting now returns at once.
        _disposed = true;
        _timer?.Dispose();
        if (_chat != null)
        {
            if (_onChanged != null) _chat.ActiveCallChanged -= _onChanged;
            if (_onEnded != null) _chat.ActiveCallEnded -= _onEnded;
            // Removed from the same event Attach added it to, so no orphaned handler keeps
            // refreshing a disposed store.
            if (_onConnected != null)
            {
                if (_chat is SignalRChatService scs) scs.UserRegistered -= _onConnected;
                else _chat.Reconnected -= _onConnected;
            }
        }
    }
}

/// <summary>
/// Raises the "a meeting started" notice exactly once per call.
///
/// <list type="bullet">
///   <item><description>
///   <b>Only meetings.</b> Other kinds of call never produce a notice here.
///   </description></item>
///   <item><description>
///   <b>Opened once per key.</b> The same call is delivered again on every refresh and reconnect,
///   so "insert if absent" on the call key keeps this from repeating.
///   </description></item>
///   <item><description>
///   <b>Not for attendees.</b> An account already in the call is not invited to join it.
///   </description></item>
/// </list>
/// </summary>
public sealed class ActiveCallNotificationGate
{
    /// <summary>
    /// Only grows. Keys are never removed, so a key stays consumed for the life of the gate.
    /// </summary>
    private readonly HashSet<string> _notified = new(StringComparer.Ordinal);

    /// <summary>
    /// The calls that warrant a notification for <paramref name="currentUserId"/>, given everything
    /// the store currently holds. Marking is idempotent - a key is handed back once, ever.
    ///
    /// <para>
    /// Pass <b>every</b> call, not just one that just changed, so a call missed while offline is
    /// still surfaced.
    /// </para>
    /// </summary>
    public IReadOnlyList<ActiveCallDto> TakeNew(IEnumerable<ActiveCallDto> calls, string currentUserId)
    {
        var fresh = new List<ActiveCallDto>();
        foreach (var call in calls)
        {
            // Kind is checked before marking, so other kinds never take up a key.
            if (call.Kind != ActiveCallKind.Meeting) continue;
            // Marking comes before the attendee check. A meeting first seen while the account is
            // in it is consumed, and it is not reported after the account leaves.
            if (!_notified.Add(call.CallKey)) continue;
            if (ActiveCallsStore.IsInside(call, currentUserId)) continue;
            fresh.Add(call);
        }
        return fresh;
    }
}
