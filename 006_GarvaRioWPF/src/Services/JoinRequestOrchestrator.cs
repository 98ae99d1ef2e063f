/*
 * Shows a modal join-request prompt to the participant already in the call: each request is
 * marshalled to the UI thread and rings while the window is open. Once the window closes, the
 * answer is sent back by request ID.
 */
using System.Windows;
using GarvaRio.Core.Interfaces;
using GarvaRio.WPF.Views;

namespace GarvaRio.WPF.Services
{
    /// <summary>Subscribes to <see cref="ILiveKitCallService.JoinRequested"/> and shows <see cref="JoinRequestWindow"/>
    /// to the participant already in the call.</summary>
    public sealed class JoinRequestOrchestrator
    {
        private readonly ILiveKitCallService _callService;
        private readonly IAudioService _audio;
        private readonly IDispatcherService _dispatcher;

        public JoinRequestOrchestrator(ILiveKitCallService callService, IAudioService audio, IDispatcherService dispatcher)
        {
            _callService = callService;
            _audio = audio;
            _dispatcher = dispatcher;
            _callService.JoinRequested += OnJoinRequested;
        }

        private void OnJoinRequested(Telnotor.Common.Models.JoinCallRequest request)
            => _dispatcher.Invoke(() => _ = HandleJoinRequestAsync(request));

        private async Task HandleJoinRequestAsync(Telnotor.Common.Models.JoinCallRequest request)
        {
            // Audio errors are ignored so the prompt still appears.
            try { _audio.PlayRingtone(); } catch { }

            var window = new JoinRequestWindow(request) { Owner = Application.Current.MainWindow };
            window.ShowDialog();

            try { _audio.StopRingtone(); } catch { }
            // Only an explicit accept counts; a false or null Accepted is sent as a refusal.
            await _callService.RespondToJoinRequestAsync(request.RequestId, window.Accepted == true);
        }
    }
}
