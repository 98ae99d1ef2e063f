/*
 * Creates the real detector on first use: the Silero one when TryCreate succeeds, otherwise the
 * energy detector. One lock guards creation and disposal, and Dispose clears the instance so a
 * later call builds a new one.
 */
namespace GarvaRio.Core.Voice;

/// <summary>Delays Silero model loading until the detector is first used.</summary>
public sealed class LazyVoiceActivityDetector(Action<string>? logWarning = null) : IVoiceActivityDetector
{
    private readonly object _gate = new();
    private IVoiceActivityDetector? _inner;

    private IVoiceActivityDetector Inner
    {
        get
        {
            lock (_gate)
                return _inner ??= (IVoiceActivityDetector?)SileroVoiceActivityDetector.TryCreate(logWarning)
                    ?? new EnergyVoiceActivityDetector();
        }
    }

    /// <summary>
    /// Reading Inner forces the model to load before the first Process call.
    /// </summary>
    public void EnsureLoaded() => _ = Inner;
    public string Name => Inner.Name;
    public void Reset() => Inner.Reset();
    public VadSnapshot Process(ReadOnlySpan<short> pcm) => Inner.Process(pcm);

    public void Dispose()
    {
        lock (_gate)
        {
            _inner?.Dispose();
            _inner = null;
        }
    }
}
