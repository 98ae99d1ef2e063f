using GarvaRio.Core.Interfaces;

namespace GarvaRio.Core.Services;

/// One company Email app notice, as the server serializes it.
public sealed class TeamInboxNotice
{
    public Guid Id { get; set; }
    public DateTimeOffset At { get; set; }
    public string Kind { get; set; } = "";
    public string Text { get; set; } = "";
    public string Mailbox { get; set; } = "";
}

/// One poll of the company Email app notice feed.
public sealed class TeamInboxFeed
{
    public List<TeamInboxNotice> Notices { get; set; } = [];
    public DateTimeOffset ServerTime { get; set; }
}

/// <summary>
/// Tells the employee when a company email needs them, with a toast that points to the company Email app.
/// </summary>
public sealed class TeamInboxNoticeService
{
    /// At most this many notices are shown per poll; the last one shown counts the rest.
    public const int MaxShown = 5;

    /// How often the signed-in employee' app asks.
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(2);

    /// The detail line of every toast.
    public const string Line = "Open the Telnotor Email app to answer";

    private readonly PortalApiService _portal;
    private readonly ITeamInboxPreferences _preferences;
    private readonly ITeamInboxNotifier _notifier;
    private readonly ILoggerService? _logger;
    private Timer? _timer;
    private int _busy;

    /// The deployment predates this feature. Stop asking, and say nothing to the employee.
    public bool Unsupported { get; private set; }

    public TeamInboxNoticeService(
        PortalApiService portal,
        ITeamInboxPreferences prefs,
        ITeamInboxNotifier notifier,
        ILoggerService? logger = null)
    {
        _portal = portal;
        _preferences = prefs;
        _notifier = notifier;
        _logger = logger;
    }

    public void Start()
    {
        // The first poll runs 30 seconds after Start, then one every Interval. A second Start
        // while running does nothing. The poll task is discarded here, so PollAsync catches its
        // own failures.
        _timer ??= new Timer(_ => _ = PollAsync(DateTimeOffset.UtcNow), null,
            TimeSpan.FromSeconds(30), Interval);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// Ask once. With no new notices the stored instant still moves forward to the server's time.
    /// </summary>
    public async Task<int> PollAsync(DateTimeOffset now, CancellationToken ct = default)
    {
        // A tick that arrives while a poll is still running is dropped, not queued. Once a 404
        // sets Unsupported, it stays set for the life of this instance.
        if (Unsupported || Interlocked.Exchange(ref _busy, 1) == 1) return 0;
        try
        {
            if (!_preferences.TeamInboxNotifications)
            {
                // Off, but keep the feed caught up, or its switch-on would announce every message that came in while it was off
                _preferences.TeamInboxSince = now.ToString("o");
                return 0;
            }

            // A stored instant that is missing, unreadable or older than a day falls back to a day
            // before now. For example, a value stored 30 hours ago asks from now minus 24 hours.
            DateTimeOffset since = DateTimeOffset.TryParse(_preferences.TeamInboxSince, out var s) && s > now.AddDays(-1)
                ? s : now.AddDays(-1);                 // never more than a day back

            var (status, feed) = await _portal.GetTeamInboxNoticesAsync(since, ct);
            if (status == 404) { Unsupported = true; return 0; }
            if (feed is null) return 0;                // unreachable: keep the stored instant where it was

            var fresh = feed.Notices.Where(n => n.At > since).OrderBy(n => n.At).ToList();
            // With nothing fresh, the instant moves to 5 seconds before the server's time. The
            // next poll then overlaps by those 5 seconds.
            _preferences.TeamInboxSince = (fresh.Count > 0 ? fresh.Max(n => n.At) : feed.ServerTime.AddSeconds(-5))
                .ToString("o");

            // A toast pops over whatever the employee' doing, so stay quiet while the email app
            // is running. The stored instant has already moved on, so these are not shown later.
            if (fresh.Count == 0 || _notifier.EmailAppIsRunning) return 0;

            // Notices are ordered oldest first, so TakeLast keeps the newest five. With 8 fresh
            // notices, the last 5 are shown and behind is 3.
            var shown = fresh.TakeLast(MaxShown).ToList();
            var behind = fresh.Count - shown.Count;
            for (int i = 0; i < shown.Count; i++)
            {
                // Only the final toast carries the count, for example "and 3 more".
                var detail = i == shown.Count - 1 && behind > 0
                    ? $"{Line} · and {behind} more from the team inbox"
                    : Line;
                _notifier.Show(shown[i].Text, detail);
            }
            _logger?.LogInformation($"[TeamInbox] {shown.Count} notice(s) shown");
            return shown.Count;
        }
        catch (OperationCanceledException) { return 0; }
        catch (Exception ex)
        {
            _logger?.LogWarning($"[TeamInbox] poll failed ({ex.GetType().Name})");
            return 0;
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }
}
