namespace GarvaRio.Core.Voice;

/// <summary>
/// What the speech-to-text service heard in one clip: the text, the language it detected (null
/// when it did not say) and the length of the audio it was given.
/// </summary>
public sealed record SttResult(string Transcript, string? Language, double DurationSeconds);
