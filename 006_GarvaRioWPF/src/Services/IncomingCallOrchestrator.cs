/*
 * Turns call-service events into modal incoming-call prompts: each invite is marshalled to the UI
 * thread, starts the ringtone and shows a window owned by the main window. Open windows are kept
 * by call ID, so a cancellation for that ID can close the matching prompt. After the prompt
 * closes, an accepted call is handed to the launcher once the service returns a session, and a
 * refused or timed-out one is declined with the matching reason.
 */
using System.Collections.Concurrent;
using System.Windows;
using GarvaRio.Core.Interfaces;
using GarvaRio.WPF.Views;

namespace GarvaRio.WPF.Services
{
    /// <summary>Subscribes to the call service and shows an <see cref="IncomingCallWindow"/>
    /// for every incoming call invite.</summary>
    public sealed class IncomingCallOrchestrator
    {
        private readonly ILiveKitCallService _callService;
        private readonly ILiveKitCallLauncher _launcher;
        private readonly IAudioService _audio;
        private readonly IDispatcherService _dispatcher;
        private readonly ConcurrentDictionary<string, IncomingCallWindow> _activeWindows = new();

        public IncomingCallOrchestrator(ILiveKitCallService callService, ILiveKitCallLauncher launcher,
            IAudioService audio, IDispatcherService dispatcher)
        {
            _callService = callService;
            _launcher = launcher;
            _audio = audio;
            _dispatcher = dispatcher;
            _callService.IncomingCall += OnIncomingCall;
            _callService.CallCancelled += OnCallCancelled;
        }

        private void OnIncomingCall(Telnotor.Common.Models.CallInvite invite)
            => _dispatcher.Invoke(() => _ = HandleIncomingCallAsync(invite));

        private async Task HandleIncomingCallAsync(Telnotor.Common.Models.CallInvite invite)
        {
            // Ringtone failures are swallowed, so an audio problem never stops the prompt from
            // appearing.
            try { _audio.PlayRingtone(); } catch { }

            var window = new IncomingCallWindow(invite) { Owner = Application.Current.MainWindow };
            _activeWindows[invite.CallId] = window;

            // ShowDialog runs a nested message loop, so OnCallCancelled can still reach and close
            // this window; the map entry is removed only after the dialog returns.
            window.ShowDialog();
            _activeWindows.TryRemove(invite.CallId, out _);
            try { _audio.StopRingtone(); } catch { }

            // Accepted is a nullable bool; when it is neither true nor false, neither branch runs
            // and no reply is sent to the service.
            if (window.Accepted == true)
            {
                var session = await _callService.AcceptAsync(invite.CallId);
                if (session is not null)
                    _launcher.Launch(session);
            }
            else if (window.Accepted == false)
            {
                var reason = window.TimedOut
                    ? Telnotor.Common.enums.CallDeclineReason.Timeout
                    : Telnotor.Common.enums.CallDeclineReason.Busy;
                await _callService.DeclineAsync(invite.CallId, reason);
            }
        }

        private void OnCallCancelled(string callId)
        {
            _dispatcher.Invoke(() =>
            {
                if (_activeWindows.TryGetValue(callId, out var window))
                    window.CloseRemotely();

                try { _audio.StopRingtone(); } catch { }
            });
        }
    }
}
