namespace GarvaRio.Core.Voice;

/// <summary>
/// Captures the microphone as 16 kHz mono PCM call frames.
/// </summary>
public interface IVoiceAudioCapture
{
    /// <summary>Asks for microphone access, or confirms access the user already granted.</summary>
    Task<bool> EnsurePermissionAsync();

    /// <summary>
    /// onPcm gets 16 kHz mono samples as an ArraySegment, so honour its Offset and Count.
    /// </summary>
    Task StartAsync(Action<ArraySegment<short>> onPcm, CancellationToken ct = default);
    Task StopAsync();
}
