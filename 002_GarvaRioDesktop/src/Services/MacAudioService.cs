using System;
using System.Threading;
using System.Threading.Tasks;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.Desktop.Services;

/// <summary>
/// Voice notes, playback, the ringtone and the message sound through the native audio layer
/// (<see cref="MacNative"/>). Playback and recording progress are polled every 250 ms. Without the
/// native library nothing plays or records: playback reports itself stopped at once, and a
/// recording leaves no file.
/// </summary>
public sealed class MacAudioService : IAudioService
{
    private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(250);

    private readonly object _gate = new();
    private Timer? _playTimer;
    private Timer? _recordTimer;
    private double _duration;

    public event EventHandler<TimeSpan>? RecordingProgressChanged;
    public event EventHandler<double>? PlaybackProgressChanged;
    public event EventHandler<double>? PlaybackDurationAvailable;
    public event EventHandler? PlaybackStopped;

    public void StartRecording(string filePath)
    {
        if (!MacNative.RecordStart(filePath))
        {
            Program.Log("[Audio] recording could not start");
            return;
        }
        lock (_gate)
        {
            _recordTimer?.Dispose();
            _recordTimer = new Timer(_ => RecordingProgressChanged?.Invoke(this, TimeSpan.FromSeconds(MacNative.RecordTime)),
                null, Tick, Tick);
        }
    }

    /// <summary>The native stop closes the file; it runs off the caller's thread.</summary>
    public Task StopRecordingAsync()
    {
        lock (_gate)
        {
            _recordTimer?.Dispose();
            _recordTimer = null;
        }
        return Task.Run(MacNative.RecordStop);
    }

    public void PlayAudio(string filePath)
    {
        // A new clip replaces the one playing.
        StopTimer();
        var duration = MacNative.AudioPlay(filePath);
        if (duration < 0)
        {
            Program.Log("[Audio] playback unavailable");
            PlaybackStopped?.Invoke(this, EventArgs.Empty);
            return;
        }
        lock (_gate)
        {
            _duration = duration;
            _playTimer = new Timer(_ => PollPlayback(), null, Tick, Tick);
        }
        PlaybackDurationAvailable?.Invoke(this, duration);
    }

    public void StopAudio()
    {
        MacNative.AudioStop();
        if (StopTimer()) PlaybackStopped?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The native player's state 0 is idle: the clip ended or was stopped.</summary>
    private void PollPlayback()
    {
        try
        {
            var position = MacNative.AudioPosition;
            PlaybackProgressChanged?.Invoke(this, position);
            if (MacNative.AudioState > 0 && position < _duration) return;
        }
        catch (Exception ex)
        {
            Program.Log("[Audio] playback state unreadable: " + ex.Message);
        }
        if (StopTimer()) PlaybackStopped?.Invoke(this, EventArgs.Empty);
    }

    /// <returns>True when a playback was being followed.</returns>
    private bool StopTimer()
    {
        lock (_gate)
        {
            if (_playTimer is null) return false;
            _playTimer.Dispose();
            _playTimer = null;
            return true;
        }
    }

    /// <summary>The native ringtone loops until stopped; null picks its built-in tone.</summary>
    public void PlayRingtone() => MacNative.RingStart(null);

    public void StopRingtone() => MacNative.RingStop();

    public void PlayMessageNotification() => MacNative.Beep();
}
