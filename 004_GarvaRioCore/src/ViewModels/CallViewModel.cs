using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.Core.ViewModels
{
    /// <summary>
    /// Holds one call at a time. The service events and the commands write the same fields, and
    /// every write to a bound property goes through the dispatcher.
    /// </summary>
    public class CallViewModel : ViewModelBase
    {
        private readonly ICallService _callService;
        private readonly IDispatcherService _dispatcher;
        private readonly IUserSession _userSession;
        private readonly IAudioService _audioService;

        private string _activeCallUserId = string.Empty;
        private string _callerName = string.Empty;
        private string _callStatus = string.Empty;
        private string _callDuration = string.Empty;

        private System.Timers.Timer? _callTimer;
        private DateTime _callStartTime;

        private bool _isCallActive;
        public bool IsCallActive
        {
            get => _isCallActive;
            set
            {
                _isCallActive = value;
                OnPropertyChanged(nameof(IsCallActive));
            }
        }

        private bool _isIncomingCall;
        public bool IsIncomingCall
        {
            get => _isIncomingCall;
            set
            {
                _isIncomingCall = value;
                OnPropertyChanged(nameof(IsIncomingCall));
            }
        }

        private bool _isConnected;
        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                _isConnected = value;
                OnPropertyChanged(nameof(IsConnected));
            }
        }

        private bool _isVideoCall;
        public bool IsVideoCall
        {
            get => _isVideoCall;
            set
            {
                _isVideoCall = value;
                OnPropertyChanged(nameof(IsVideoCall));
            }
        }

        public string CallerName
        {
            get => _callerName;
            set
            {
                _callerName = value;
                OnPropertyChanged(nameof(CallerName));
            }
        }

        public string CallStatus
        {
            get => _callStatus;
            set
            {
                _callStatus = value;
                OnPropertyChanged(nameof(CallStatus));
            }
        }

        public string CallDuration
        {
            get => _callDuration;
            set
            {
                _callDuration = value;
                OnPropertyChanged(nameof(CallDuration));
            }
        }

        public IRelayCommand StartCallCommand { get; }
        public IRelayCommand AcceptCallCommand { get; }
        public IRelayCommand DeclineCallCommand { get; }
        public IRelayCommand EndCallCommand { get; }

        public CallViewModel(
            ICallService callService,
            IDispatcherService dispatcher,
            IUserSession userSession,
            IAudioService audioService)
        {
            _callService = callService;
            _dispatcher = dispatcher;
            _userSession = userSession;
            _audioService = audioService;

            // The command parameter is the target user id. There is no command for video calls, so
            // StartVideoCallAsync has to be called directly.
            StartCallCommand = new AsyncRelayCommand<string>(StartCallAsync);
            AcceptCallCommand = new AsyncRelayCommand(AcceptCallAsync);
            DeclineCallCommand = new AsyncRelayCommand(DeclineCallAsync);
            EndCallCommand = new AsyncRelayCommand(EndCallAsync);

            // Each handler marshals its property writes through the dispatcher, so the service may
            // raise these events from any thread.
            _callService.OnIncomingCallReceived += HandleIncomingCall;
            _callService.OnCallAnswerReceived += HandleCallAnswered;
            _callService.OnCallEnded += HandleCallEnded;
        }

        /// <summary>
        /// A new incoming call replaces whatever call state is already shown, including the stored
        /// caller id that accept and decline reply to.
        /// </summary>
        private void HandleIncomingCall(string callerId, string callerDisplayName, string payload, bool isVideo)
        {
            _dispatcher.Invoke(() =>
            {
                _activeCallUserId = callerId;
                CallerName = callerDisplayName;
                IsVideoCall = isVideo;
                IsIncomingCall = true;
                IsCallActive = true;
                IsConnected = false;
                CallStatus = isVideo ? "Incoming video call..." : "Incoming voice call...";
                
                // Play ringing tone
                _audioService.PlayRingtone();
            });
        }

        /// <summary>
        /// The remote side accepted our offer. Stopping the ringtone here ends the tone that
        /// started when the offer was sent.
        /// </summary>
        private void HandleCallAnswered(string responderId, string payload)
        {
            _audioService.StopRingtone();
            
            _dispatcher.Invoke(() =>
            {
                IsConnected = true;
                CallStatus = "Connected";
                StartCallTimer();
            });
        }

        private void HandleCallEnded(string senderId)
        {
            _dispatcher.Invoke(CleanupCall);
        }

        public async Task StartCallAsync(string? targetUserId)
        {
            // A null or empty target changes no state and sends no offer.
            if (string.IsNullOrEmpty(targetUserId)) return;

            // The state is set before the offer is sent, so the screen shows "Ringing..." while
            // the send is awaited. The tone starts only after the send returns.
            _dispatcher.Invoke(() =>
            {
                _activeCallUserId = targetUserId;
                IsCallActive = true;
                IsIncomingCall = false;
                IsConnected = false;
                IsVideoCall = false;
                CallStatus = "Ringing...";
                CallDuration = string.Empty;
            });

            await _callService.SendCallOfferAsync(targetUserId, "LIVEKIT", false);
            _audioService.PlayRingtone();
        }

        public async Task StartVideoCallAsync(string? targetUserId)
        {
            if (string.IsNullOrEmpty(targetUserId)) return;

            _dispatcher.Invoke(() =>
            {
                _activeCallUserId = targetUserId;
                IsCallActive = true;
                IsIncomingCall = false;
                IsConnected = false;
                IsVideoCall = true;
                CallStatus = "Ringing...";
                CallDuration = string.Empty;
            });

            await _callService.SendCallOfferAsync(targetUserId, "LIVEKIT", true);
            _audioService.PlayRingtone();
        }

        private async Task AcceptCallAsync()
        {
            _audioService.StopRingtone();
            
            _dispatcher.Invoke(() =>
            {
                IsIncomingCall = false;
                IsConnected = true;
                CallStatus = "Connecting...";
                // On accept, the duration counts from this moment, not from when the answer
                // message goes out.
                StartCallTimer();
            });

            // This id came from HandleIncomingCall, so it is the caller's id.
            await _callService.SendCallAnswerAsync(_activeCallUserId, "LIVEKIT_ACCEPT");
        }

        private async Task DeclineCallAsync()
        {
            _audioService.StopRingtone();
            // The other side is told first. Local cleanup runs only after that await completes.
            await _callService.EndCallAsync(_activeCallUserId);
            _dispatcher.Invoke(CleanupCall);
        }

        private async Task EndCallAsync()
        {
            await _callService.EndCallAsync(_activeCallUserId);
            _dispatcher.Invoke(CleanupCall);
        }

        private void StartCallTimer()
        {
            // The old timer is stopped, unhooked and disposed first, so two timers never write the
            // same duration.
            if (_callTimer != null)
            {
                _callTimer.Stop();
                _callTimer.Elapsed -= OnCallTimerTick;
                _callTimer.Dispose();
                _callTimer = null;
            }

            _callStartTime = DateTime.UtcNow;
            // Fires every 1000 ms, because AutoReset keeps it running until it is stopped.
            _callTimer = new System.Timers.Timer(1000);
            _callTimer.Elapsed += OnCallTimerTick;
            _callTimer.AutoReset = true;
            _callTimer.Start();
        }

        private void OnCallTimerTick(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // The time is measured from the start time rather than by counting ticks, so a late
            // tick still shows the right value. For example, 75 seconds is shown as "01:15".
            var elapsed = DateTime.UtcNow - _callStartTime;
            _dispatcher.Invoke(() =>
            {
                CallDuration = elapsed.ToString(elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");
                CallStatus = $"Connected  {CallDuration}";
            });
        }

        /// <summary>
        /// Decline, local end and remote end all call this. It also stops the ringtone, so an
        /// unanswered ring stops too. It writes bound properties, so it runs through the
        /// dispatcher.
        /// </summary>
        private void CleanupCall()
        {
            _callTimer?.Stop();
            _callTimer?.Dispose();
            _callTimer = null;
            _activeCallUserId = string.Empty;
            IsCallActive = false;
            IsIncomingCall = false;
            IsConnected = false;
            IsVideoCall = false;
            CallStatus = string.Empty;
            CallDuration = string.Empty;
            _audioService.StopRingtone();
        }
    }
}
