namespace GarvaRio.Core.Voice;

/// <summary>
/// Session mode, chosen by the caller and never by Whisper. A session in
/// <see cref="Transcribe"/> cannot become a session in <see cref="Translate"/>, and vice
/// versa — there is no code path that reads a detected language and switches mode.
/// Translation is English-only.
/// </summary>
public enum VoiceSttMode
{
    /// <summary>
    /// Transcribe is member zero, so a default mode transcribes instead of translating.
    /// </summary>
    Transcribe,
    Translate,
}
