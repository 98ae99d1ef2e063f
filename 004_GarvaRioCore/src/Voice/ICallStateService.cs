namespace GarvaRio.Core.Voice;

/// <summary>
/// App-local call state, used to refuse a second call while one already exists.
/// Registered by the head, which knows about its own call overlay.
/// </summary>
public interface ICallStateService
{
    /// <summary>True while a voice or video call session exists on this device.</summary>
    bool IsCallActive { get; }

    /// <summary>
    /// Raised without arguments; handlers re-read IsCallActive to learn the new state.
    /// </summary>
    event Action Changed;
}
