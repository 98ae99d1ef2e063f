/*
 * Contract for recording audio to a file, playing audio files with progress, duration and stop
 * events, and playing ringtone and message-notification sounds.
 */
namespace GarvaRio.Core.Interfaces;

public interface IAudioService
{
    void StartRecording(string filePath);
    Task StopRecordingAsync();
    event EventHandler<TimeSpan>? RecordingProgressChanged;
    void PlayAudio(string filePath);
    void StopAudio();
    event EventHandler<double>? PlaybackProgressChanged;
    event EventHandler<double>? PlaybackDurationAvailable;
    event EventHandler PlaybackStopped;
    void PlayRingtone();
    void StopRingtone();
    void PlayMessageNotification();
}
