using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Security;
using GarvaRio.Core.Services;
using GarvaRio.Core.Voice;

namespace GarvaRio.Core.ViewModels;

/// <summary>
/// Every event handler is marshalled through the dispatcher, so property notifications and the
/// wake-gate check always run on the dispatcher's thread.
/// </summary>
public sealed class VoiceAssistantViewModel : ViewModelBase
{
    private readonly VoiceSessionManager _session;
    private readonly FeatureAccessService _features;
    private readonly IChatVoiceActionService _actions;
    private readonly ITextToSpeechService _tts;
    private readonly IDispatcherService _dispatcher;
    private readonly ICallStateService _callState;
    private readonly IVoicePreferences _prefs;
    // Language the user is speaking, resolved from their chosen preference.
    private string Lang => VoiceLanguage.Resolve(_prefs.Language);
    private readonly WakeWordMonitor? _wakeMonitor;
    // Set by Suspend/Resume; holds wake-word listening off while true.
    private bool _wakeInterrupted;
    /// <summary>
    /// Holds the last gate line written, so repeated calls with unchanged gates log nothing.
    /// </summary>
    private string? _lastLoggedGates;

    public VoiceAssistantViewModel(
        VoiceSessionManager session,
        FeatureAccessService features,
        IChatVoiceActionService actions,
        ITextToSpeechService tts,
        IDispatcherService dispatcher,
        ICallStateService callState,
        IVoicePreferences prefs,
        WakeWordMonitor? wakeMonitor = null)
    {
        _session = session;
        _features = features;
        _actions = actions;
        _tts = tts;
        _dispatcher = dispatcher;
        _callState = callState;
        _prefs = prefs;
        _wakeMonitor = wakeMonitor;

        MicCommand = new AsyncRelayCommand(ToggleMicAsync);

        // Plan and preference changes can both flip IsAvailable and the wake gate, so each one
        // re-raises it and re-checks listening.
        _features.FeaturesChanged += () => _dispatcher.Invoke(() =>
        {
            OnPropertyChanged(nameof(IsAvailable));
            _ = UpdateWakeListeningAsync();
        });

        _prefs.Changed += () => _dispatcher.Invoke(() =>
        {
            OnPropertyChanged(nameof(IsAvailable));
            _ = UpdateWakeListeningAsync();
        });
        _session.StateChanged += state => _dispatcher.Invoke(() => ApplySessionState(state));

        // Call-state changes are only observed when a monitor exists. Without one,
        // OnCallStateChangedAsync never runs.
        if (_wakeMonitor is not null)
        {
            _wakeMonitor.WakeDetected += () => _dispatcher.Invoke(() => _ = OnWakeAsync());
            _callState.Changed += () => _dispatcher.Invoke(() => _ = OnCallStateChangedAsync());
        }
    }

    /// <summary>The voice feature is available (plan + local opt-in toggle).</summary>
    public bool IsAvailable => _features.CanUseVoice && _prefs.VoiceEnabled;

    private bool _isSessionActive;
    public bool IsSessionActive
    {
        get => _isSessionActive;
        private set { _isSessionActive = value; OnPropertyChanged(); }
    }

    private string _statusText = string.Empty;
    public string StatusText
    {
        get => _statusText;
        private set { _statusText = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasStatus)); }
    }
    public bool HasStatus => _statusText.Length > 0;

    private string _transcriptText = string.Empty;
    public string TranscriptText
    {
        get => _transcriptText;
        private set { _transcriptText = value; OnPropertyChanged(); }
    }

    public System.Windows.Input.ICommand MicCommand { get; }

    /// <summary>Played on wake-word detection, before the session — so the user knows when to speak.</summary>
    public System.Action? WakeChime { get; set; }

    // ---------------------------------------------------------------------
    // Wake-word listening. Needs the plan flag, the voice and wake-word
    // toggles — and not to be in a call.
    // ---------------------------------------------------------------------

    private bool ShouldWakeListen =>
        _wakeMonitor is not null
        && !_wakeInterrupted
        && IsAvailable
        && _prefs.WakeWordEnabled
        && !_callState.IsCallActive;

    /// <summary>
    /// This starts the monitor only when every gate passes and no session holds the mic. Otherwise
    /// it stops a running monitor, so it can be called after any change.
    /// </summary>
    public async Task UpdateWakeListeningAsync()
    {
        if (_wakeMonitor is null) return;

        // "Always listening" is easy to mistake for a bug when it is off — say which gate failed.
        var gates = $"model={WakeWordMonitor.IsModelBundled} "
            + $"planFlag={_features.CanUseVoice} "
            + $"voiceOn={_prefs.VoiceEnabled} "
            + $"wakeToggle={_prefs.WakeWordEnabled} "
            + $"suspended={_wakeInterrupted} inCall={_callState.IsCallActive} "
            + $"sessionRunning={_session.IsRunning} unavailable={_wakeMonitor.IsUnavailable} "
            + $"-> listen={ShouldWakeListen}";
        // Logs once per distinct gate state, not on every re-check.
        if (gates != _lastLoggedGates)
        {
            _lastLoggedGates = gates;
            _wakeMonitor.LogInfo?.Invoke($"Wake gates: {gates}");
        }

        // Never opens the mic while a command session owns it.
        if (ShouldWakeListen && !_session.IsRunning)
        {
            await _wakeMonitor.StartAsync();
        }
        else if (_wakeMonitor.IsRunning)
        {
            await _wakeMonitor.StopAsync();
        }
    }

    /// <summary>Releases the microphone while the user is driving call setup.</summary>
    public async Task SuspendWakeListeningAsync()
    {
        // The flag is set before the await, so a re-check that runs during StopAsync sees the gate
        // closed and does not restart capture.
        _wakeInterrupted = true;
        if (_wakeMonitor is not null) await _wakeMonitor.StopAsync();
    }

    public Task ResumeWakeListeningAsync()
    {
        // Cleared first because ShouldWakeListen reads it.
        _wakeInterrupted = false;
        return UpdateWakeListeningAsync();
    }

    private async Task OnCallStateChangedAsync()
    {
        if (_callState.IsCallActive && _session.IsRunning)
        {
            // Entering a call is as binding as the mic toggle — end the session rather than let the
            // mic carry on listening into the call.
            _session.CancelSession();
            // ApplySessionState keeps the old text for non-listening states, so "Listening…" would
            // otherwise stay on screen.
            StatusText = string.Empty;
        }
        await UpdateWakeListeningAsync();
    }

    // ---------------------------------------------------------------------
    // Session control
    // ---------------------------------------------------------------------

    private async Task OnWakeAsync()
    {
        // A manual session is already underway — a double keyword match must not open a second mic.
        if (_session.IsRunning) return;
        if (_callState.IsCallActive)
        {
            // A wake word during a call would stream the user's voice to the STT provider as though
            // it were a command — suppress the session.
            await UpdateWakeListeningAsync();   // stops the mic capture
            return;
        }
        // The session takes the mic from wake-word listening instead of competing for it.
        if (_wakeMonitor is not null) await _wakeMonitor.StopAsync();
        try
        {
            WakeChime?.Invoke();
            await RunVoiceFlowAsync();
        }
        finally
        {
            // Gates may have changed while the session ran, so listening is re-checked afterwards.
            await UpdateWakeListeningAsync();
        }
    }

    /// <summary>Drives the UI from session state.</summary>
    private void ApplySessionState(VoiceSessionState state)
    {
        // Any state other than Idle counts as an active session.
        IsSessionActive = state != VoiceSessionState.Idle;
        // The default arm keeps the current text, so Idle leaves the outcome text set by
        // RunVoiceFlowAsync.
        StatusText = state switch
        {
            VoiceSessionState.Listening => "Listening…",
            VoiceSessionState.Processing => "Processing…",
            _ => StatusText
        };
    }

    private async Task ToggleMicAsync()
    {
        // A tap while a session runs only cancels it. Wake listening is restored by the flow that
        // started that session.
        if (_session.IsRunning)
        {
            _session.CancelSession();
            return;
        }

        if (_callState.IsCallActive)
        {
            StatusText = VoiceStrings.Get("NotDuringCall", Lang);
            return;
        }

        // An explicit tap takes the mic from wake-word listening instead of competing for it.
        if (_wakeMonitor is not null) await _wakeMonitor.StopAsync();
        // The finally reopens wake listening even when the flow throws or is cancelled.
        try
        {
            await RunVoiceFlowAsync();
        }
        finally
        {
            // One place restarts this — the gate may have changed while the session owned the mic.
            await UpdateWakeListeningAsync();
        }
    }

    private async Task RunVoiceFlowAsync()
    {
        // Chat text is never transcribed, logged or spoken aloud while the window is locked.
        if (!NotificationPrivacy.ShowMessageText)
        {
            StatusText = "Unlock Telnotor to use Astra.";
            return;
        }

        _tts.Stop();                 // a fresh session cancels any response still being spoken
        // Cleared so text from the previous session is not shown during this one.
        TranscriptText = string.Empty;
        StatusText = string.Empty;

        // The preference value "auto" becomes null, so no preferred language is passed to the
        // session.
        _session.PreferredLanguage = _prefs.Language == "auto" ? null : _prefs.Language;
        var outcome = await _session.RunSessionAsync();
        // A null outcome leaves the transcript and status cleared.
        if (outcome is null) return;

        TranscriptText = outcome.Transcript ?? string.Empty;

        switch (outcome.Kind)
        {
            case VoiceOutcomeKind.Command:
                StatusText = VoiceStrings.Get("Executing", Lang);
                // A Command outcome is relied on to carry an intent.
                await ExecuteIntentAsync(outcome.Intent!);
                break;
            case VoiceOutcomeKind.NotUnderstood:
                StatusText = VoiceStrings.Get("DidntGetThat", Lang);
                // Only NotUnderstood is spoken. NoSpeech, Cancelled and Failed are shown only.
                await SpeakIfEnabledAsync(StatusText);
                break;
            case VoiceOutcomeKind.NoSpeech:
                StatusText = VoiceStrings.Get("HeardNothing", Lang);
                break;
            case VoiceOutcomeKind.Cancelled:
                StatusText = VoiceStrings.Get("Cancelled", Lang);
                break;
            case VoiceOutcomeKind.Failed:
                // The session's own message wins when it has one.
                StatusText = outcome.Message ?? VoiceStrings.Get("Unavailable", Lang);
                break;
        }
    }

    // ---------------------------------------------------------------------
    // Command execution
    // ---------------------------------------------------------------------

    private async Task ExecuteIntentAsync(VoiceIntent intent)
    {
        VoiceActionResult result;
        try
        {
            // Help is answered locally, with the same text shown and spoken. ReadLatest always
            // asks for the latest 5.
            result = intent.Kind switch
            {
                VoiceIntentKind.OpenChatWith => await _actions.OpenChatWithAsync(intent.Entity!),
                VoiceIntentKind.ShowUnread => await _actions.ShowUnreadAsync(),
                VoiceIntentKind.ReadLatest => await _actions.ReadLatestAsync(5),
                VoiceIntentKind.SendMessageTo => await _actions.SendMessageAsync(intent.Entity!, intent.Message!),
                VoiceIntentKind.ReplySaying => await _actions.ReplyAsync(intent.Message!),
                VoiceIntentKind.SearchMessages => await _actions.SearchChatsAsync(intent.Entity!),
                VoiceIntentKind.Help => new VoiceActionResult(true, VoiceStrings.Get("Help", Lang), VoiceStrings.Get("Help", Lang)),
                VoiceIntentKind.ShowAllChats => await _actions.ShowAllChatsAsync(),
                VoiceIntentKind.OpenCalendar => await _actions.OpenCalendarAsync(),
                VoiceIntentKind.CallPerson => await _actions.StartCallAsync(intent.Entity!, video: false, Lang),
                VoiceIntentKind.VideoCallPerson => await _actions.StartCallAsync(intent.Entity!, video: true, Lang),
                _ => new VoiceActionResult(false, VoiceStrings.Get("DidntGetThat", Lang))
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of being reported as "that didn't work".
            throw;
        }
        catch (Exception)
        {
            // Never surface a raw exception to the user.
            result = new VoiceActionResult(false, VoiceStrings.Get("ThatDidntWork", Lang));
        }

        StatusText = result.StatusText;
        // A result without spoken text is shown but not spoken.
        if (result.SpokenText is { Length: > 0 })
            await SpeakIfEnabledAsync(result.SpokenText);
    }

    private async Task SpeakIfEnabledAsync(string text)
    {
        // Read on every reply, so turning spoken responses off applies to the next one.
        if (!_prefs.SpokenResponses) return;
        try
        {
            await _tts.SpeakAsync(text, Lang);
        }
        catch
        {
            // Speech is a convenience — never let a TTS failure break the session.
        }
    }
}
