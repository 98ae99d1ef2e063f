using GarvaRio.Core.Interfaces;

namespace GarvaRio.Core.Support;

/// <summary>
/// Sends, without the user, what support could not send before: the fingerprint of the crash
/// that ended the last session (<see cref="CrashReporter.SendPendingAsync"/>) and the reports
/// waiting in <see cref="PendingReportQueue"/>. It runs once at <see cref="Start"/> and again
/// each time the device comes back online.
/// </summary>
public sealed class SupportBackgroundSender
{
    private readonly SupportClient _client;
    private readonly PendingReportQueue _queue;
    private readonly IConnectivityService? _connectivity;
    private readonly ILoggerService? _logger;
    private int _started;
    private int _busy;

    public SupportBackgroundSender(SupportClient client, PendingReportQueue queue,
        IConnectivityService? connectivity = null, ILoggerService? logger = null)
    {
        _client = client;
        _queue = queue;
        _connectivity = connectivity;
        _logger = logger;
    }

    /// <summary>
    /// Starts listening for connectivity and sends now when online (always, when the platform
    /// registered no connectivity service). A second call does nothing. Never throws.
    /// </summary>
    public Task Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return Task.CompletedTask;
        if (_connectivity != null)
            _connectivity.ConnectivityChanged += online => { if (online) _ = SendAsync(); };
        return _connectivity == null || _connectivity.IsOnline ? SendAsync() : Task.CompletedTask;
    }

    /// <summary>One pass: the crash first, then the queue. A pass that starts while one runs is dropped.</summary>
    private async Task SendAsync()
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            if (await CrashReporter.SendPendingAsync(_client).ConfigureAwait(false))
                _logger?.LogInformation("[Support] crash report from the last session sent");
            await _queue.FlushAsync(_client).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning($"[Support] background send failed ({ex.GetType().Name})");
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }
}
