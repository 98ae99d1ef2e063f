/*
 * Coordinates the main window. It exposes the chat, call and voice assistant view models, starts
 * voice, video and self-test calls for the selected chat, and joins calls listed by an
 * active-calls store. All three call commands are enabled by IUserSession.CanStartCalls and
 * re-evaluated when AccessChanged fires. DM and group joins go through a join request. Its
 * acknowledgement either launches at once or leaves a pending request id that
 * OnJoinRequestResolved later matches to launch the call or report a decline. When a store is
 * supplied, the constructor builds the call bar and happening-now views, keeps chat rows updated,
 * and starts sweeping and a first refresh.
 */
using CommunityToolkit.Mvvm.Input;
using GarvaRio.Core.Interfaces;
using System;
using System.Linq;
using System.Threading.Tasks;
using Telnotor.Common.enums;
using Telnotor.Common.Models;
using GarvaRio.Core.Services;
using Serilog;

namespace GarvaRio.Core.ViewModels
{
    /// <summary>
    /// Main window view model. Holds the chat, call and voice assistant view models
    /// and starts and joins calls.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        private readonly ILiveKitCallService _liveKitCallService;
        private readonly ILiveKitCallLauncher _liveKitCallLauncher;
        private readonly ILiveKitService _liveKitService;
        private readonly IUserSession _userSession;
        private readonly IUserDialogService _userDialogService;
        private readonly IAudioService _audioService;
        private readonly IDispatcherService _dispatcherService;
        private readonly IConnectivityService _connectivity;
        /// <summary>
        /// Holds the id of the one join request waiting for owner approval. HandleJoinAck sets it
        /// and OnJoinRequestResolved clears it. A newer waiting request overwrites it, so only the
        /// latest one is honoured.
        /// </summary>
        private string _pendingJoinRequestId;
        private readonly IMeetingService _meetings;

        public ChatViewModel ChatVm { get; }
        public CallViewModel CallVm { get; }
        public VoiceAssistantViewModel VoiceVM { get; }
        public IRelayCommand StartVoiceCallCommand { get; }
        public IRelayCommand StartVideoCallCommand { get; }
        public IRelayCommand StartSelfTestCallCommand { get; }

        public MainWindowViewModel(
            ChatViewModel chatVm,
            CallViewModel callVm,
            ILiveKitCallService liveKitCallService,
            ILiveKitCallLauncher liveKitCallLauncher,
            ILiveKitService liveKitService,
            IUserSession userSession,
            IUserDialogService userDialogService,
            IAudioService audioService,
            IDispatcherService dispatcherService,
            IConnectivityService connectivity,
            VoiceAssistantViewModel? voiceVm = null,
            ActiveCallsStore? activeCalls = null,
            IMeetingService meetings = null)
        {
            ChatVm = chatVm;
            CallVm = callVm;
            VoiceVM = voiceVm;
            _liveKitCallService = liveKitCallService;
            _liveKitCallLauncher = liveKitCallLauncher;
            _liveKitService = liveKitService;
            _userSession = userSession;
            _userDialogService = userDialogService;
            _audioService = audioService;
            _dispatcherService = dispatcherService;
            _connectivity = connectivity;

            StartVoiceCallCommand = new AsyncRelayCommand(StartVoiceCallAsync, () => _userSession.CanStartCalls);
            StartVideoCallCommand = new AsyncRelayCommand(StartVideoCallAsync, () => _userSession.CanStartCalls);
            StartSelfTestCallCommand = new AsyncRelayCommand(StartSelfTestCallAsync, () => _userSession.CanStartCalls);
            // The notifications go through the dispatcher so CanExecuteChanged handlers run on the
            // UI thread.
            _userSession.AccessChanged += () => _dispatcherService.Invoke(() =>
            {
                StartVoiceCallCommand.NotifyCanExecuteChanged();
                StartVideoCallCommand.NotifyCanExecuteChanged();
                StartSelfTestCallCommand.NotifyCanExecuteChanged();
            });

            _liveKitCallService.JoinRequestResolved += OnJoinRequestResolved;
            _meetings = meetings;

            ActiveCalls = activeCalls;
            // Without a store, ActiveCallBar and HappeningNow stay null; JoinActiveCallAsync
            // checks ActiveCallBar before touching it.
            if (activeCalls != null)
            {
                // Delegates let the child view models read the current user id when needed rather
                // than once at construction.
                Func<string> me = () => _userSession.CurrentUserId;
                Action<Action> ui = a => _dispatcherService.Invoke(a);
                ActiveCallBar = new ActiveCallBarViewModel(activeCalls, me, ui);
                HappeningNow = new HappeningNowViewModel(activeCalls, me, ui);

                // Both views route joins here; JoinActiveCallAsync catches its own failures and
                // reports them in dialogs.
                ActiveCallBar.JoinRequested += call => JoinActiveCallAsync(call);
                HappeningNow.JoinRequested += call => JoinActiveCallAsync(call);

                // Keep the bar's chat row in step with the selected chat.
                ActiveCallBar.ChatRowId = ChatVm.SelectedChatUser?.StringId;
                ChatVm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(ChatViewModel.SelectedChatUser))
                        ActiveCallBar.ChatRowId = ChatVm.SelectedChatUser?.StringId;
                };

                // Update the chat rows when the store changes and when chats are added.
                activeCalls.Changed += () => ui(() => activeCalls.UpdateRows(ChatVm.FilteredChats, me()));
                // A store change refreshes every filtered chat's row. A collection change
                // refreshes only newly added chats; removals need no update.
                ChatVm.FilteredChats.CollectionChanged += (_, e) =>
                {
                    if (e.NewItems != null)
                        activeCalls.UpdateRows(e.NewItems.OfType<ChatUser>(), me());
                };

                // The initial refresh is fire-and-forget so the constructor does not wait on the
                // network.
                activeCalls.StartSweeping();
                _ = activeCalls.RefreshAsync();
            }
        }

        public ActiveCallsStore ActiveCalls { get; }
        public ActiveCallBarViewModel ActiveCallBar { get; }
        public HappeningNowViewModel HappeningNow { get; }

        /// <summary>
        /// The offline check runs before IsJoining is set. Meetings join through the meeting
        /// service, and DM and group calls through a join request. A meeting without an event id
        /// or meeting service does nothing. IsJoining is always reset in finally.
        /// </summary>
        public async Task JoinActiveCallAsync(ActiveCallDto call)
        {
            if (!_connectivity.IsOnline)
            {
                _userDialogService.ShowError("You're offline — calls require an internet connection.", "Offline");
                return;
            }

            // IsJoining is set through the dispatcher and only after the offline check, so an
            // offline attempt never shows the joining state.
            if (ActiveCallBar != null) _dispatcherService.Invoke(() => ActiveCallBar.IsJoining = true);
            try
            {
                // The meeting branch needs the Meeting kind, a non-null EventId and a meeting
                // service; a missing user id is passed as an empty string.
                if (call.Kind == ActiveCallKind.Meeting && call.EventId is { } eventId && _meetings != null)
                {
                    var session = await _meetings.GetMeetingSessionAsync(eventId, _userSession.CurrentUserId ?? string.Empty);
                    _dispatcherService.Invoke(() => _liveKitCallLauncher.Launch(session));
                    return;
                }

                // The pattern binds first, so this reads (Dm or GroupCall) and a non-blank
                // conversation id. Other kinds, or a blank id, fall through without any dialog.
                if (call.Kind is ActiveCallKind.Dm or ActiveCallKind.GroupCall && !string.IsNullOrWhiteSpace(call.ConversationId))
                {
                    var ack = await _liveKitCallService.RequestJoinAsync(call.ConversationId);
                    // False means the acknowledgement carried a result HandleJoinAck does not
                    // handle. The store refresh is discarded rather than awaited so the dialog is
                    // not delayed.
                    if (!HandleJoinAck(ack))
                    {
                        _userDialogService.ShowError("This call has ended.", "Join Call");
                        _ = ActiveCalls?.RefreshAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                Log.Warning("[ActiveCalls] join failed for {Key}: {Type}", call.CallKey, ex.GetType().Name);
                _userDialogService.ShowError("Couldn't join the call. Check your connection and try again.", "Join Call");
            }
            finally
            {
                if (ActiveCallBar != null) _dispatcherService.Invoke(() => ActiveCallBar.IsJoining = false);
            }
        }

        /// <summary>
        /// Returns true when the acknowledgement was handled. Joined launches when a session is
        /// present. WaitingForApproval stores the request id and plays a ringtone whose failures
        /// are ignored. OwnerOffline shows an error but still returns true so callers do not try
        /// anything else. Any other result returns false, which makes StartCallAsync fall through
        /// to a fresh invite.
        /// </summary>
        private bool HandleJoinAck(JoinRequestAck ack)
        {
            switch (ack.Result)
            {
                case JoinCallRequestResult.Joined:
                    if (ack.Session != null)
                        _dispatcherService.Invoke(() => _liveKitCallLauncher.Launch(ack.Session));
                    return true;
                case JoinCallRequestResult.WaitingForApproval:
                    _pendingJoinRequestId = ack.RequestId;
                    try { _audioService.PlayRingtone(); } catch { }
                    return true;
                case JoinCallRequestResult.OwnerOffline:
                    _userDialogService.ShowError("The call owner is unavailable to approve your request.", "Join Call");
                    return true;
                default:
                    return false;
            }
        }

        private void OnJoinRequestResolved(string requestId, bool approved, LiveKitSessionResponse session)
        {
            // Resolutions for any other request, including ones arriving when nothing is pending,
            // are ignored.
            if (requestId != _pendingJoinRequestId)
                return;

            // The id is cleared before dispatching, so a second resolution for the same request is
            // ignored.
            _pendingJoinRequestId = null;
            _dispatcherService.Invoke(() =>
            {
                try { _audioService.StopRingtone(); } catch { }

                // Approval without a session is treated the same as a decline.
                if (approved && session != null)
                {
                    _liveKitCallLauncher.Launch(session);
                }
                else
                {
                    _userDialogService.ShowError("Your request to join the call was declined.", "Join Call");
                }
            });
        }

        private Task StartVoiceCallAsync() => StartCallAsync(false);
        private Task StartVideoCallAsync() => StartCallAsync(true);

        /// <summary>
        /// The self test needs no selected chat; any failure creating the session is shown with its
        /// exception message.
        /// </summary>
        private async Task StartSelfTestCallAsync()
        {
            if (!_connectivity.IsOnline)
            {
                _userDialogService.ShowError("You're offline — calls require an internet connection.", "Offline");
                return;
            }

            try
            {
                var session = await _liveKitService.CreateSelfTestSessionAsync();
                _liveKitCallLauncher.LaunchSelfTest(session);
            }
            catch (Exception ex)
            {
                _userDialogService.ShowError($"Unable to start the audio/video self test: {ex.Message}", "Self Test");
            }
        }

        /// <summary>
        /// With no selected chat this returns silently, before the offline check runs.
        /// </summary>
        private async Task StartCallAsync(bool isVideo)
        {
            var target = ChatVm.SelectedChatUser;
            if (target == null)
                return;

            if (!_connectivity.IsOnline)
            {
                _userDialogService.ShowError("You're offline — calls require an internet connection.", "Offline");
                return;
            }

            // For a group, it first tries to join a call already running; only an unhandled
            // acknowledgement goes on to start a new one.
            if (target.IsGroup)
            {
                var ack = await _liveKitCallService.RequestJoinAsync(target.StringId);
                if (HandleJoinAck(ack))
                    return;
            }

            // A DM always reaches here. A null session is the only failure reported, by a generic
            // error dialog.
            var session = await _liveKitCallService.InviteAsync(target.StringId, target.IsGroup, isVideo);
            if (session != null)
            {
                _liveKitCallLauncher.Launch(session);
            }
            else
            {
                _userDialogService.ShowError("Unable to start call. Please check your internet connection and ensure the server is running.", "Call Error");
            }
        }
    }
}
