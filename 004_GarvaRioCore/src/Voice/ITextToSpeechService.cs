namespace GarvaRio.Core.Voice;

/// <summary>
/// Speaks short replies aloud through the platform's speech engine. A new utterance replaces one
/// still playing; the returned task ends when speaking ends or is cancelled.
/// </summary>
public interface ITextToSpeechService
{
    Task SpeakAsync(string text, CancellationToken ct = default);

    /// <summary>Speaks with a voice for <paramref name="languageCode"/> (see <see cref="VoiceLanguage"/>),
    /// falling back to English when the platform has none.</summary>
    Task SpeakAsync(string text, string? languageCode, CancellationToken ct = default);

    /// <summary>Stops anything being spoken.</summary>
    void Stop();
}
