namespace GarvaRio.Core.Voice;

/// <summary>
/// How a listening turn ended, delivered through a local callback. The
/// recognizer decides Command versus NotUnderstood, because the input language is not known
/// until it has listened and the command words have to be that language's.
/// </summary>
public enum VoiceOutcomeKind
{
    Command,
    NotUnderstood,
    /// <summary>
    /// NoSpeech differs from NotUnderstood: nothing was heard, versus heard but not matched.
    /// </summary>
    NoSpeech,
    Cancelled,
    Failed,
}
