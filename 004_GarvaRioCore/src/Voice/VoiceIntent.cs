namespace GarvaRio.Core.Voice;

/// <summary>
/// One understood command: what to do, the person or topic it names (<see cref="Entity"/>) and,
/// for sends and replies, the message text.
/// </summary>
public sealed record VoiceIntent(VoiceIntentKind Kind, string? Entity = null, string? Message = null);
