namespace GarvaRio.Core.Voice;

/// <summary>
/// Turns one captured command clip into text. The app ships no recognizer of its own;
/// the implementation forwards the clip to a service.
/// </summary>
public interface ISpeechToTextProvider
{
    /// <summary>
    /// Transcribes a 16 kHz mono <c>audio/wav</c> clip. A blank <paramref name="languageCode"/>
    /// lets the service detect the language. Throws <see cref="VoiceUnavailableException"/> when
    /// recognition cannot be had; a cancelled <paramref name="ct"/> propagates as cancellation.
    /// </summary>
    Task<SttResult> TranscribeAsync(byte[] wavClip, string languageCode, string clientRequestId, CancellationToken ct = default);
}
