namespace GarvaRio.Core.Voice;

/// <summary>
/// Only these states exist, and only a session that is actually listening may be told
/// about speech. Every audio, network and recognition completion
/// re-checks the current state plus a session id before it does anything, so an event
/// from a session that already ended is ignored.
/// </summary>
public enum VoiceSessionState
{
    /// <summary>
    /// Idle is member zero, so a new or default session state is not listening.
    /// </summary>
    Idle,
    Listening,
    Processing,
}
