namespace GarvaRio.Core.Voice;

/// <summary>
/// Turns PCM frames into speech / silence decisions. Confined to the voice
/// session host thread: stateful and deliberately not thread-safe, since a second thread
/// would reorder its decisions.
/// </summary>
public interface IVoiceActivityDetector : IDisposable
{
    string Name { get; }

    /// <summary>Drops all accumulated state so the next clip starts clean.</summary>
    void Reset();

    /// <summary>
    /// Feed frames in capture order on the host thread, and call Reset before each new clip.
    /// </summary>
    VadSnapshot Process(ReadOnlySpan<short> pcm);
}
