namespace GarvaRio.Core.Voice;

/// <summary>
/// How one listening turn ended. <see cref="Intent"/> is set for <see cref="VoiceOutcomeKind.Command"/>;
/// <see cref="Message"/> is a user-worded reason for <see cref="VoiceOutcomeKind.Failed"/>, or null
/// when the generic "unavailable" text applies.
/// </summary>
public sealed record VoiceSessionOutcome(
    VoiceOutcomeKind Kind,
    string? Transcript = null,
    VoiceIntent? Intent = null,
    string? Message = null);
