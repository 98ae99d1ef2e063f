namespace GarvaRio.Core.Voice;

/// <summary>
/// Voice could not run for one of the two reasons the UI may show (<see cref="VoiceFailureReason"/>).
/// The message is already worded for the user.
/// </summary>
public sealed class VoiceUnavailableException : Exception
{
    public VoiceUnavailableException(VoiceFailureReason reason, string message)
        : base(message)
    {
        Reason = reason;
    }

    public VoiceFailureReason Reason { get; }
}
