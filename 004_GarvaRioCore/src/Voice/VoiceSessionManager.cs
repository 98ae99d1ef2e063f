namespace GarvaRio.Core.Voice;

/// <summary>
/// Runs one spoken-command turn: opens the microphone, lets the voice-activity
/// detector decide when the user has finished, sends the clip as <c>audio/wav</c> to the
/// speech-to-text provider and reads the command out of the transcript
/// (<see cref="VoiceIntentParser"/>). One session at a time; every audio callback checks the
/// session id and state first, so audio from a session that already ended is ignored.
/// <para>
/// A turn ends after <see cref="EndOfTurnSilence"/> of silence following speech, as
/// <see cref="VoiceOutcomeKind.NoSpeech"/> when nothing was said within
/// <see cref="NoSpeechTimeout"/>, and in any case after <see cref="MaxTurn"/> of audio (or that
/// much wall-clock time plus <see cref="NoSpeechTimeout"/>, should the microphone deliver nothing).
/// </para>
/// </summary>
public sealed class VoiceSessionManager
{
    public static readonly TimeSpan EndOfTurnSilence = TimeSpan.FromMilliseconds(800);
    public static readonly TimeSpan NoSpeechTimeout = TimeSpan.FromSeconds(6);
    public static readonly TimeSpan MaxTurn = TimeSpan.FromSeconds(15);

    private readonly IVoiceAudioCapture _capture;
    private readonly IVoiceActivityDetector _vad;
    private readonly ISpeechToTextProvider _stt;
    private readonly object _gate = new();
    private int _sessionId;
    private VoiceSessionState _state;
    private CancellationTokenSource? _cts;

    public VoiceSessionManager(IVoiceAudioCapture capture, IVoiceActivityDetector vad, ISpeechToTextProvider stt)
    {
        _capture = capture;
        _vad = vad;
        _stt = stt;
    }

    /// <summary>Raised on whichever thread changed the state; listeners marshal it themselves.</summary>
    public event Action<VoiceSessionState>? StateChanged;

    public bool IsRunning { get; private set; }

    /// <summary>
    /// The recognition language for the next session (a BCP 47 code), or null to let the
    /// recognizer detect it.
    /// </summary>
    public string? PreferredLanguage { get; set; }

    /// <summary>Ends the running session; its <see cref="RunSessionAsync"/> returns Cancelled.</summary>
    public void CancelSession()
    {
        lock (_gate) _cts?.Cancel();
    }

    /// <summary>
    /// Runs one turn and says how it ended. Returns null when a session is already running.
    /// Never throws: a recognizer that cannot be reached ends as <see cref="VoiceOutcomeKind.Failed"/>.
    /// </summary>
    public async Task<VoiceSessionOutcome?> RunSessionAsync()
    {
        CancellationTokenSource cts;
        int id;
        lock (_gate)
        {
            if (IsRunning) return null;
            IsRunning = true;
            id = ++_sessionId;
            cts = _cts = new CancellationTokenSource();
        }
        var ct = cts.Token;
        var captureStarted = false;
        try
        {
            if (!await _capture.EnsurePermissionAsync())
                return new VoiceSessionOutcome(VoiceOutcomeKind.Failed,
                    Message: "Microphone access is off. Allow it in your system settings to use voice commands.");
            if (ct.IsCancellationRequested) return new VoiceSessionOutcome(VoiceOutcomeKind.Cancelled);

            // Listening: frames go to the detector until it reports the end of the turn.
            var pcm = new List<short>(16_000 * 5);
            var speechSoFar = false;
            var turn = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_gate) _vad.Reset();
            SetState(id, VoiceSessionState.Listening);

            void OnPcm(ArraySegment<short> frame)
            {
                lock (_gate)
                {
                    if (id != _sessionId || _state != VoiceSessionState.Listening || turn.Task.IsCompleted) return;
                    pcm.AddRange(frame);
                    var vad = _vad.Process(frame);
                    speechSoFar = vad.SpeechDetected;
                    if (vad.SpeechDetected && vad.TrailingSilence >= EndOfTurnSilence)
                        turn.TrySetResult(true);
                    else if (!vad.SpeechDetected && vad.TotalAudio >= NoSpeechTimeout)
                        turn.TrySetResult(false);
                    else if (vad.TotalAudio >= MaxTurn)
                        turn.TrySetResult(vad.SpeechDetected);
                }
            }

            // Marked first, so whatever a failed start did open is stopped again.
            captureStarted = true;
            try
            {
                await _capture.StartAsync(OnPcm, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return new VoiceSessionOutcome(VoiceOutcomeKind.Cancelled);
            }
            catch (Exception)
            {
                return new VoiceSessionOutcome(VoiceOutcomeKind.Failed, Message: "The microphone could not be opened.");
            }

            try
            {
                await turn.Task.WaitAsync(MaxTurn + NoSpeechTimeout, ct);
            }
            catch (TimeoutException)
            {
                // The microphone stopped delivering audio; whatever was heard so far is the turn.
                lock (_gate) turn.TrySetResult(speechSoFar);
            }
            catch (OperationCanceledException)
            {
                return new VoiceSessionOutcome(VoiceOutcomeKind.Cancelled);
            }

            // The turn is complete, so OnPcm appends nothing more.
            short[] clip;
            lock (_gate) clip = pcm.ToArray();
            SetState(id, VoiceSessionState.Processing);
            captureStarted = false;
            await StopCaptureAsync();
            if (!turn.Task.Result) return new VoiceSessionOutcome(VoiceOutcomeKind.NoSpeech);

            // Processing: the clip goes to the recognizer, then the command is read out of it.
            SttResult heard;
            try
            {
                heard = await _stt.TranscribeAsync(WavEncoder.Encode(clip), PreferredLanguage ?? string.Empty,
                    Guid.NewGuid().ToString("N"), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return new VoiceSessionOutcome(VoiceOutcomeKind.Cancelled);
            }
            catch (VoiceUnavailableException ex)
            {
                // Only a missing entitlement carries the server's own wording; "unavailable" stays generic.
                return new VoiceSessionOutcome(VoiceOutcomeKind.Failed,
                    Message: ex.Reason == VoiceFailureReason.NotEntitled ? ex.Message : null);
            }
            if (ct.IsCancellationRequested) return new VoiceSessionOutcome(VoiceOutcomeKind.Cancelled);

            var transcript = heard.Transcript?.Trim() ?? string.Empty;
            if (transcript.Length == 0) return new VoiceSessionOutcome(VoiceOutcomeKind.NoSpeech);

            var language = VoiceLanguage.Normalize(heard.Language) ?? VoiceLanguage.Resolve(PreferredLanguage);
            var intent = VoiceIntentParser.Parse(transcript, language);
            return intent.Kind switch
            {
                VoiceIntentKind.None => new VoiceSessionOutcome(VoiceOutcomeKind.NotUnderstood, transcript),
                VoiceIntentKind.Cancel => new VoiceSessionOutcome(VoiceOutcomeKind.Cancelled, transcript),
                _ => new VoiceSessionOutcome(VoiceOutcomeKind.Command, transcript, intent),
            };
        }
        finally
        {
            if (captureStarted) await StopCaptureAsync();
            SetState(id, VoiceSessionState.Idle);
            lock (_gate)
            {
                _cts = null;
                IsRunning = false;
            }
            cts.Dispose();
        }
    }

    private async Task StopCaptureAsync()
    {
        try { await _capture.StopAsync(); }
        catch { /* the microphone is released by the platform either way; the turn goes on */ }
    }

    /// <summary>
    /// Raised outside the lock: a listener that marshals synchronously to the UI thread must not
    /// wait on a thread that holds it.
    /// </summary>
    private void SetState(int id, VoiceSessionState state)
    {
        lock (_gate)
        {
            if (id != _sessionId || _state == state) return;
            _state = state;
        }
        StateChanged?.Invoke(state);
    }
}
