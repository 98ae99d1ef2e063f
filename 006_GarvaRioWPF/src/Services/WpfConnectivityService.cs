using System.Net.Http;
using System.Net.NetworkInformation;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Services;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// Whether the chat server can be reached. The operating system's network-change events and a
    /// timer every <see cref="CheckInterval"/> start a check; a check sends one request to the chat
    /// server's base address (<see cref="SignalRChatService.ApiBaseUrl"/>), and any HTTP answer,
    /// whatever its status, counts as reachable. Plain .NET, so the desktop app links this file too.
    /// </summary>
    public sealed class WpfConnectivityService : IConnectivityService, IDisposable
    {
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

        private readonly System.Threading.Timer _timer;
        private int _checking;
        private volatile bool _isOnline = true;

        public WpfConnectivityService()
        {
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            // The first tick runs at once, so the state is known shortly after start.
            _timer = new System.Threading.Timer(_ => Refresh(), null, TimeSpan.Zero, CheckInterval);
        }

        /// <summary>True until a check finds the server unreachable.</summary>
        public bool IsOnline => _isOnline;

        public event Action<bool>? ConnectivityChanged;

        public void Refresh() => _ = CheckAsync();

        private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => Refresh();

        private void OnNetworkAddressChanged(object? sender, EventArgs e) => Refresh();

        private async Task CheckAsync()
        {
            // One check at a time; a request made while one runs is answered by the running one.
            if (Interlocked.Exchange(ref _checking, 1) != 0) return;
            try
            {
                bool online;
                try
                {
                    using var response = await Http.GetAsync(SignalRChatService.ApiBaseUrl,
                        HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                    online = true;
                }
                catch (Exception)
                {
                    // No route, refused connection, name failure or time-out.
                    online = false;
                }
                // Listeners hear only changes.
                if (online == _isOnline) return;
                _isOnline = online;
                ConnectivityChanged?.Invoke(online);
            }
            finally
            {
                Interlocked.Exchange(ref _checking, 0);
            }
        }

        public void Dispose()
        {
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            _timer.Dispose();
        }
    }
}
