/*
 * Runs an embedded ONNX voice-activity model over 16 kHz PCM. Process scales samples to floats and
 * collects them into 512-sample frames. RunFrame feeds each frame to the model together with the
 * previous 64 samples and the recurrent state, then updates the speech flags with hysteresis.
 * Snapshot converts frame counts into durations, and TryCreate returns null on any load or
 * signature failure.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace GarvaRio.Core.Voice;

/// <summary>
/// Optional Silero VAD backed by an embedded ONNX model. TryCreate returns null when the model or
/// native runtime is unavailable, so callers can fall back to energy detection.
/// </summary>
public sealed class SileroVoiceActivityDetector : IVoiceActivityDetector
{
    private const int SampleRate = 16_000;
    private const int FrameSamples = 512; // 32 ms at 16 kHz
    private const int ContextSamples = 64;
    private const double StartThreshold = 0.5;
    private const double ContinueThreshold = 0.35;

    private readonly InferenceSession _session;
    private readonly bool _scalarSampleRate;
    /// <summary>
    /// Recurrent model state shaped [2, 1, 128]; each frame's output becomes the next frame's
    /// input, and Reset zeroes it.
    /// </summary>
    private readonly float[] _state = new float[2 * 1 * 128];
    private readonly float[] _context = new float[ContextSamples];
    private readonly float[] _frameBuffer = new float[FrameSamples];
    /// <summary>
    /// Number of samples in _frameBuffer; a partial frame waits for the next Process call.
    /// </summary>
    private int _buffered;
    private bool _inSpeech;
    private bool _speechDetected;
    private long _totalFrames;
    private long _trailingSilenceFrames;
    private double _lastProbability;

    public string Name => "silero";

    private SileroVoiceActivityDetector(InferenceSession session, bool scalarSampleRate)
    {
        _session = session;
        _scalarSampleRate = scalarSampleRate;
    }

    public static SileroVoiceActivityDetector? TryCreate(Action<string>? logWarning = null)
    {
        try
        {
            using var stream = typeof(SileroVoiceActivityDetector).Assembly.GetManifestResourceStream(
                "GarvaRio.Core.Voice.Assets.silero_vad.onnx");
            if (stream is null)
            {
                logWarning?.Invoke("Silero VAD resource missing from Core assembly.");
                return null;
            }
            using var bytes = new MemoryStream((int)stream.Length);
            stream.CopyTo(bytes);
            using var options = WakeWordDetector.LowPowerOptions();
            var session = new InferenceSession(bytes.ToArray(), options);
            // The sr input is sent as a scalar when its metadata has zero dimensions, otherwise as
            // a one-element vector.
            bool scalarSampleRate = session.InputMetadata.TryGetValue("sr", out var sampleRate)
                                    && sampleRate.Dimensions.Length == 0;
            // The model can't be driven without input and state inputs, so the session is disposed
            // and null is returned.
            if (!session.InputMetadata.ContainsKey("input") || !session.InputMetadata.ContainsKey("state"))
            {
                logWarning?.Invoke("Silero VAD model has an unexpected input signature; using energy fallback.");
                session.Dispose();
                return null;
            }
            return new SileroVoiceActivityDetector(session, scalarSampleRate);
        }
        catch (Exception ex)
        {
            // Any exception while loading, including a missing native runtime, yields null so the
            // caller can fall back.
            logWarning?.Invoke($"Silero VAD unavailable ({ex.GetType().Name}: {ex.Message}); using energy fallback.");
            return null;
        }
    }

    public void Reset()
    {
        Array.Clear(_state);
        Array.Clear(_context);
        _buffered = 0;
        _inSpeech = false;
        _speechDetected = false;
        _totalFrames = 0;
        _trailingSilenceFrames = 0;
        _lastProbability = 0;
    }

    public VadSnapshot Process(ReadOnlySpan<short> pcm)
    {
        foreach (short sample in pcm)
        {
            // Scales 16-bit samples into [-1, 1): -32768 maps to -1.0.
            _frameBuffer[_buffered++] = sample / 32768f;
            // One inference runs per full frame; for example, 1000 samples from empty run one
            // frame and leave 488 buffered.
            if (_buffered != FrameSamples) continue;
            RunFrame();
            _buffered = 0;
        }
        return Snapshot();
    }

    private void RunFrame()
    {
        // Model input is 576 floats: the 64-sample context followed by the new frame.
        var input = new float[ContextSamples + FrameSamples];
        _context.CopyTo(input, 0);
        _frameBuffer.CopyTo(input, ContextSamples);
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input", new DenseTensor<float>(input, [1, input.Length])),
            NamedOnnxValue.CreateFromTensor("state", new DenseTensor<float>((float[])_state.Clone(), [2, 1, 128])),
            NamedOnnxValue.CreateFromTensor("sr", new DenseTensor<long>(new long[] { SampleRate },
                _scalarSampleRate ? [] : [1])),
        };
        using var outputs = _session.Run(inputs);
        foreach (var output in outputs)
        {
            if (output.Name == "output")
            {
                _lastProbability = output.AsEnumerable<float>().First();
            }
            else if (output.Name is "stateN" or "state")
            {
                var state = output.AsEnumerable<float>().ToArray();
                state.CopyTo(_state, 0);
            }
        }
        // The last 64 samples of this input become the context for the next frame.
        Array.Copy(input, input.Length - ContextSamples, _context, 0, ContextSamples);

        // Hysteresis: starting speech needs a probability above 0.5, continuing only above 0.35,
        // so 0.4 keeps speech going but never starts it.
        bool active = _lastProbability > (_inSpeech ? ContinueThreshold : StartThreshold);
        _inSpeech = active;
        _totalFrames++;
        if (active)
        {
            _speechDetected = true;
            _trailingSilenceFrames = 0;
        }
        else if (_speechDetected)
        {
            // Silence is counted only after speech has been seen, and any active frame resets the
            // count.
            _trailingSilenceFrames++;
        }
    }

    /// <summary>
    /// Each frame is 512 / 16000 s = 32 ms, so 25 trailing silent frames give 0.8 s.
    /// </summary>
    private VadSnapshot Snapshot() => new(
        _speechDetected,
        TimeSpan.FromSeconds(_trailingSilenceFrames * FrameSamples / (double)SampleRate),
        TimeSpan.FromSeconds(_totalFrames * FrameSamples / (double)SampleRate),
        _lastProbability);

    public void Dispose() => _session.Dispose();
}
