using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace GarvaRio.Core.Voice;

/// <summary>
/// Three-stage wake-word chain — a port of the openWakeWord pipeline:
/// raw 16-bit PCM → mel spectrogram → (76-frame window, stride 8) → 96-dim embedding →
/// (rolling 16 embeddings) → wake score.
/// </summary>
public sealed class WakeWordDetector : IDisposable
{
    public const int ChunkSamples = 1280;   // 80 ms at 16 kHz

    /// <summary>
    /// The chain yields one mel row per 160 samples (10 ms), so 1280 samples give 8 rows, matching
    /// the embedding stride. The 480 extra samples, three rows' worth, are taken from before each
    /// batch as context for its first frames.
    /// </summary>
    private const int MelLookbackSamples = 160 * 3;   // 480
    private const int MelBands = 32;
    /// <summary>
    /// 970 rows at 10 ms each ≈ 9.7 s.
    /// </summary>
    private const int MelBufferMaxRows = 970;         // ≈ 10 s
    private const int EmbeddingDim = 96;
    private const int EmbeddingWindowMelRows = 76;    // ≈ 775 ms
    private const int EmbeddingStrideMelRows = 8;     // ≈ 80 ms
    /// <summary>
    /// 120 embeddings at one per 80 ms = 9.6 s.
    /// </summary>
    private const int FeatureBufferMaxRows = 120;     // ≈ 10 s
    private const int RawBufferMaxSamples = 160_000;  // 10 s

    private readonly InferenceSession _melspec;
    private readonly InferenceSession _embedding;
    private readonly InferenceSession _classifier;
    private readonly string _melspecInput;
    private readonly string _embeddingInput;
    private readonly string _classifierInput;
    private readonly int _classifierWindow;

    // State
    private readonly List<short> _rawBuffer = new(RawBufferMaxSamples);
    private readonly List<float[]> _melBuffer = new();
    private readonly List<float[]> _featureBuffer = new();
    private int _accumulatedSamples;
    private int _realEmbeddings;
    private short[] _remainder = Array.Empty<short>();

    private WakeWordDetector(
        InferenceSession melspec, InferenceSession embedding, InferenceSession classifier)
    {
        _melspec = melspec;
        _embedding = embedding;
        _classifier = classifier;
        _melspecInput = melspec.InputMetadata.Keys.First();
        _embeddingInput = embedding.InputMetadata.Keys.First();
        _classifierInput = classifier.InputMetadata.Keys.First();
        var dims = classifier.InputMetadata.Values.First().Dimensions;
        // Dimension 1 is the number of embeddings the classifier takes. A dynamic or absent size
        // (zero, negative or too few dimensions) falls back to 16.
        _classifierWindow = dims.Length >= 2 && dims[1] > 0 ? dims[1] : 16;

        // The mel buffer starts with one embedding window of rows filled with 1.0, so the
        // first real frames have full lookback.
        for (var i = 0; i < EmbeddingWindowMelRows; i++)
        {
            var row = new float[MelBands];
            Array.Fill(row, 1f);
            _melBuffer.Add(row);
        }
    }

    /// <summary>Builds a detector from the embedded melspectrogram + embedding models and a
    /// classifier model (the embedded <c>hey_astra.onnx</c>, or the one passed in, whose batch
    /// dimension may be dynamic).</summary>
    /// <returns>null when the chain cannot be loaded.</returns>
    public static WakeWordDetector? TryCreate(Stream? classifierModel = null, Action<string>? logWarning = null)
    {
        // Declared outside the try so the catch can dispose whichever sessions were created before
        // a later load failed.
        InferenceSession? melspec = null, embedding = null, classifier = null;
        try
        {
            melspec = LoadEmbedded("melspectrogram.onnx");
            embedding = LoadEmbedded("embedding_model.onnx");
            // The passed stream is read from its current position to the end and is not disposed
            // here; the caller keeps ownership.
            classifier = classifierModel is not null
                ? CreateWithLowPower(ReadAll(classifierModel))
                : LoadEmbedded("hey_astra.onnx");
            return new WakeWordDetector(melspec, embedding, classifier);
        }
        catch (Exception ex)
        {
            // Any load failure, including a missing resource, ends as null with only the message
            // logged.
            logWarning?.Invoke("Wake-word chain unavailable: " + ex.Message);
            melspec?.Dispose();
            embedding?.Dispose();
            classifier?.Dispose();
            return null;
        }
    }

    /// <summary>Pushes 16-bit PCM chunks and returns 0–1 wake scores, one per real inference
    /// step (i.e. once per 1280 raw samples). Partial chunks are buffered, so chunk size is
    /// free.</summary>
    public IReadOnlyList<float> Process(ReadOnlySpan<short> samples)
    {
        // Prepend any partial remainder from the previous call.
        short[] input;
        if (_remainder.Length > 0)
        {
            input = new short[_remainder.Length + samples.Length];
            _remainder.CopyTo(input, 0);
            samples.CopyTo(input.AsSpan(_remainder.Length));
            _remainder = Array.Empty<short>();
        }
        else
        {
            input = samples.ToArray();
        }

        // Only whole chunks are buffered; the tail past the last chunk boundary waits in
        // _remainder. For example, with nothing pending, 2000 samples buffer 1280 and keep 720,
        // which the next call prepends.
        if (_accumulatedSamples + input.Length >= ChunkSamples)
        {
            var over = (_accumulatedSamples + input.Length) % ChunkSamples;
            if (over != 0)
            {
                BufferRaw(input.AsSpan(0, input.Length - over));
                _accumulatedSamples += input.Length - over;
                _remainder = input.AsSpan(input.Length - over).ToArray();
            }
            else
            {
                BufferRaw(input);
                _accumulatedSamples += input.Length;
            }
        }
        else
        {
            _accumulatedSamples += input.Length;
            BufferRaw(input);
        }

        var scores = new List<float>();
        // After the branch above, the count is either a whole number of chunks or below one chunk,
        // so this holds exactly when at least one complete chunk was buffered.
        if (_accumulatedSamples >= ChunkSamples && _accumulatedSamples % ChunkSamples == 0)
        {
            AppendMelFrames(_accumulatedSamples);

            // Walks the completed chunks oldest first: chunk i, counted back from the newest, ends
            // its window 8·i rows before the buffer end. With two chunks and 200 mel rows, the
            // windows are rows 116–191 and then 124–199. This keeps the feature buffer in time
            // order, so Score reads the newest.
            for (var i = _accumulatedSamples / ChunkSamples - 1; i >= 0; i--)
            {
                var ndx = -EmbeddingStrideMelRows * i;
                var end = ndx == 0 ? _melBuffer.Count : _melBuffer.Count + ndx;
                var start = end - EmbeddingWindowMelRows;
                if (start < 0) continue;   // embedding model needs a full 76-row window

                AppendEmbedding(start, end);
                // Counts real embeddings since construction or Reset. Scores start only once a
                // full classifier window of them exists; with a window of 16, the first score
                // comes after 16 chunks, about 1.28 s of audio.
                _realEmbeddings++;

                if (_realEmbeddings >= _classifierWindow)
                    scores.Add(Score());
            }

            _accumulatedSamples = 0;

            // Trimmed only after scoring, so the buffer may exceed 120 rows within one call; Score
            // reads just the last _classifierWindow rows.
            if (_featureBuffer.Count > FeatureBufferMaxRows)
                _featureBuffer.RemoveRange(0, _featureBuffer.Count - FeatureBufferMaxRows);
        }

        return scores;
    }

    /// <summary>Clears buffered audio + inference state (for example across listener sessions).</summary>
    public void Reset()
    {
        _rawBuffer.Clear();
        _melBuffer.Clear();
        _featureBuffer.Clear();
        _remainder = Array.Empty<short>();
        _accumulatedSamples = 0;
        _realEmbeddings = 0;
        // Must match the constructor's prefill, or the first windows after Reset would differ from
        // those of a new detector.
        for (var i = 0; i < EmbeddingWindowMelRows; i++)
        {
            var row = new float[MelBands];
            Array.Fill(row, 1f);
            _melBuffer.Add(row);
        }
    }

    public void Dispose()
    {
        _melspec.Dispose();
        _embedding.Dispose();
        _classifier.Dispose();
    }

    // ---- stage 1: raw → mel ---------------------------------------------------------------

    private void BufferRaw(ReadOnlySpan<short> samples)
    {
        foreach (var s in samples) _rawBuffer.Add(s);
        // Drops the oldest samples so at most 10 s is kept.
        if (_rawBuffer.Count > RawBufferMaxSamples)
            _rawBuffer.RemoveRange(0, _rawBuffer.Count - RawBufferMaxSamples);
    }

    private void AppendMelFrames(int nSamples)
    {
        // Each mel value is scaled as x / 10 + 2, the normalisation openWakeWord applies.
        var take = Math.Min(_rawBuffer.Count, nSamples + MelLookbackSamples);
        // Normally this is the new samples plus 480 of lookback (1280 → 1760). Right after start
        // or Reset the raw buffer holds less, so take shrinks to what exists.
        var window = new float[take];
        for (var i = 0; i < take; i++)
            window[i] = _rawBuffer[_rawBuffer.Count - take + i];

        var tensor = new DenseTensor<float>(window, [1, take]);
        using var outputs = _melspec.Run([NamedOnnxValue.CreateFromTensor(_melspecInput, tensor)]);
        var values = outputs.First().AsEnumerable<float>().ToArray();
        // The output is read as flat rows of 32 bands; trailing values short of a full row are
        // dropped.
        var frames = values.Length / MelBands;
        for (var i = 0; i < frames; i++)
        {
            var row = new float[MelBands];
            for (var b = 0; b < MelBands; b++)
                row[b] = values[i * MelBands + b] / 10.0f + 2.0f;
            _melBuffer.Add(row);
        }

        // Keeps the newest rows, since the embedding windows only read near the end.
        if (_melBuffer.Count > MelBufferMaxRows)
            _melBuffer.RemoveRange(0, _melBuffer.Count - MelBufferMaxRows);
    }

    // ---- stage 2: mel window → embedding --------------------------------------------------

    private void AppendEmbedding(int start, int end)
    {
        var window = new float[EmbeddingWindowMelRows * MelBands];
        for (var r = 0; r < EmbeddingWindowMelRows; r++)
            for (var b = 0; b < MelBands; b++)
                window[r * MelBands + b] = _melBuffer[start + r][b];

        // Shape [1, 76, 32, 1] is one window with rows in time order, 32 bands and one channel,
        // matching the row-major copy above.
        var tensor = new DenseTensor<float>(window, [1, EmbeddingWindowMelRows, MelBands, 1]);
        using var outputs = _embedding.Run([NamedOnnxValue.CreateFromTensor(_embeddingInput, tensor)]);
        _featureBuffer.Add(outputs.First().AsEnumerable<float>().ToArray());
    }

    // ---- stage 3: rolling embeddings → wake score -----------------------------------------

    private float Score()
    {
        var flat = new float[_classifierWindow * EmbeddingDim];
        // The caller guarantees at least _classifierWindow rows through the _realEmbeddings check;
        // rows are copied oldest first.
        var offset = _featureBuffer.Count - _classifierWindow;
        for (var r = 0; r < _classifierWindow; r++)
            for (var c = 0; c < EmbeddingDim; c++)
                flat[r * EmbeddingDim + c] = _featureBuffer[offset + r][c];

        var tensor = new DenseTensor<float>(flat, [1, _classifierWindow, EmbeddingDim]);
        using var outputs = _classifier.Run([NamedOnnxValue.CreateFromTensor(_classifierInput, tensor)]);
        // Only the first output element is used as the score.
        return outputs.First().AsEnumerable<float>().First();
    }

    // ---- ONNX helpers ---------------------------------------------------------------------

    /// <summary>Session options for an always-on background model: single-threaded and without
    /// native thread spinning, so idle wake detection does not keep CPU cores busy. Exposed for
    /// other background model sessions in this library.</summary>
    internal static SessionOptions LowPowerOptions()
    {
        var options = new SessionOptions
        {
            IntraOpNumThreads = 1,
            InterOpNumThreads = 1,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
        };
        options.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
        options.AddSessionConfigEntry("session.inter_op.allow_spinning", "0");
        return options;
    }

    private static InferenceSession LoadEmbedded(string fileName)
    {
        // Resource names are the default namespace plus folder path, so renaming either breaks
        // this lookup. It then throws FileNotFoundException and TryCreate returns null.
        using var stream = typeof(WakeWordDetector).Assembly.GetManifestResourceStream(
            "GarvaRio.Core.Voice.Assets." + fileName)
            ?? throw new FileNotFoundException("Embedded model missing: " + fileName);
        using var options = LowPowerOptions();
        return new InferenceSession(ReadAll(stream), options);
    }

    private static InferenceSession CreateWithLowPower(byte[] model)
    {
        using var options = LowPowerOptions();
        return new InferenceSession(model, options);
    }

    private static byte[] ReadAll(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }
}

/// <summary>
/// Turns a stream of wake-word scores into discrete "Hey Astra" events, with a threshold, a
/// short debounce, and a refractory period. Pure logic — no audio, no ONNX.
/// </summary>
public sealed class WakeWordListener
{
    public float Threshold { get; }
    /// <summary>Consecutive above-threshold scores (one per ~80 ms) required to fire — 2 is
    /// ~160 ms of sustained speech, which kills single-frame noise spikes.</summary>
    public int DebounceFrames { get; }
    /// <summary>Scores ignored right after a fire; longer than the wake phrase so one utterance
    /// cannot fire twice. At ~80 ms per score this is ~2 s.</summary>
    public int RefractoryFrames { get; }

    public event Action? WakeDetected;

    /// <summary>
    /// The defaults fire on one score of 0.5 or more, then ignore the next 25 scores, about 2 s at
    /// 80 ms each.
    /// </summary>
    public WakeWordListener(float threshold = 0.5f, int debounceFrames = 1, int refractoryFrames = 25)
    {
        // Both ends are excluded: scores run 0–1, so 0 would fire on any score and 1 only on an
        // exact 1.
        if (threshold <= 0f || threshold >= 1f) throw new ArgumentOutOfRangeException(nameof(threshold));
        if (debounceFrames < 1) throw new ArgumentOutOfRangeException(nameof(debounceFrames));
        if (refractoryFrames < 0) throw new ArgumentOutOfRangeException(nameof(refractoryFrames));
        Threshold = threshold;
        DebounceFrames = debounceFrames;
        RefractoryFrames = refractoryFrames;
    }

    /// <summary>Feeds one score; returns true (and raises WakeDetected) when the wake word fires.</summary>
    public bool Update(float score)
    {
        // The cool-down counts scores, not time, and the streak is cleared so it cannot carry
        // across it.
        if (_refractoryRemaining > 0)
        {
            _refractoryRemaining--;
            _consecutive = 0;
            return false;
        }

        // A score equal to the threshold counts; a NaN score compares false and breaks the streak.
        if (score >= Threshold)
        {
            _consecutive++;
            if (_consecutive >= DebounceFrames)
            {
                _consecutive = 0;
                _refractoryRemaining = RefractoryFrames;
                // The handler runs synchronously before true is returned.
                WakeDetected?.Invoke();
                return true;
            }
        }
        else
        {
            _consecutive = 0;
        }

        return false;
    }

    public void Reset()
    {
        // Also ends any cool-down, so the next session can fire on its first score.
        _consecutive = 0;
        _refractoryRemaining = 0;
    }

    private int _consecutive;
    private int _refractoryRemaining;
}

/// <summary>
/// Wires the wake-word chain to the shared <see cref="IVoiceAudioCapture"/>: while running,
/// microphone PCM chunks are scored and a detection raises <see cref="WakeDetected"/>.
/// </summary>
public sealed class WakeWordMonitor : IDisposable
{
    private readonly IVoiceAudioCapture _capture;
    private readonly Action<string>? _logWarning;
    private WakeWordDetector? _detector;
    private WakeWordListener? _listener;
    private readonly object _gate = new();
    private bool _running;
    private bool _unavailable;
    private int _framesSincePeakLog;
    private float _peakSinceLog;
    private int _peakLevelSinceLog;
    private int _lastChunkSize;

    /// <summary>Diagnostics: peak score and input level since the last summary.</summary>
    public Action<string>? LogInfo { get; set; }

    /// <summary>True when the wake-word classifier model is embedded in this assembly.</summary>
    public static bool IsModelBundled =>
        typeof(WakeWordDetector).Assembly.GetManifestResourceNames()
            .Any(n => n.EndsWith(".hey_astra.onnx", StringComparison.OrdinalIgnoreCase));

    public WakeWordMonitor(IVoiceAudioCapture capture, Action<string>? logWarning = null)
    {
        _capture = capture;
        _logWarning = logWarning;
    }

    /// <summary>Raised on the capture thread when the wake word is detected; listening has
    /// already been asked to stop.</summary>
    public event Action? WakeDetected;

    /// <summary>True once the model chain failed to load — wake support is off for this run.</summary>
    public bool IsUnavailable => _unavailable;

    public bool IsRunning { get { lock (_gate) return _running; } }

    /// <summary>Starts listening for the wake word; the first call loads the model chain.
    /// Returns true when listening is active. No-op (false) when the chain is unavailable or
    /// the microphone permission is denied.</summary>
    public async Task<bool> StartAsync()
    {
        lock (_gate)
            if (_running || _unavailable) return _running;

        if (_detector is null)
        {
            // Loading runs on the thread pool so the caller's thread stays free.
            var loaded = await Task.Run(() => WakeWordDetector.TryCreate(logWarning: _logWarning));
            // Another StartAsync may have loaded a chain during the await; the first to take the
            // lock keeps its chain and any later copy is disposed.
            lock (_gate)
                if (_detector is null)
                {
                    if (loaded is null)
                    {
                        // This is permanent for this instance: later StartAsync calls return false
                        // without retrying the load.
                        _unavailable = true;
                        LogInfo?.Invoke("Wake-word chain failed to load — wake support unavailable");
                        return false;
                    }
                    _detector = loaded;
                    _listener = new WakeWordListener();   // threshold 0.5, single-frame debounce
                    LogInfo?.Invoke($"Wake-word chain loaded (threshold {_listener.Threshold:F2}, debounce {_listener.DebounceFrames})");
                }
                else
                    loaded?.Dispose();
        }

        // Checked again because state may have changed during the load. _running is set before the
        // awaits so a concurrent call returns early instead of starting capture a second time.
        lock (_gate)
        {
            if (_running || _unavailable) return _running;
            _running = true;
        }

        try
        {
            if (!await _capture.EnsurePermissionAsync())
            {
                // Cleared so a later call can retry once permission is granted.
                lock (_gate) _running = false;
                LogInfo?.Invoke("Wake listening not started: microphone permission denied");
                return false;
            }
            await _capture.StartAsync(OnPcm);
            _framesSincePeakLog = 0;
            _peakSinceLog = 0;
            LogInfo?.Invoke("Wake listening started");
            return true;
        }
        catch (Exception ex)
        {
            // Microphone could not be opened — stay idle.
            _logWarning?.Invoke("Wake listening could not start: " + ex.Message);
            // Cleared so a later call can retry.
            lock (_gate) _running = false;
            return false;
        }
    }

    /// <summary>Stops listening and resets the detector's buffered state.</summary>
    public async Task StopAsync()
    {
        lock (_gate)
        {
            // Cleared before awaiting the capture stop so OnPcm drops chunks that arrive
            // meanwhile.
            if (!_running) return;
            _running = false;
        }
        await _capture.StopAsync();
        // Reset after capture stops so the next session starts without stale audio or a pending
        // cool-down.
        _detector?.Reset();
        _listener?.Reset();
        LogInfo?.Invoke("Wake listening stopped");
    }

    private void OnPcm(ArraySegment<short> chunk)
    {
        WakeWordDetector? detector;
        WakeWordListener? listener;
        // Only the snapshot is taken under the lock; inference runs outside it so StartAsync and
        // StopAsync are not held up.
        lock (_gate)
        {
            if (!_running) return;
            detector = _detector;
            listener = _listener;
        }
        if (detector is null || listener is null) return;

        // Input health: peak absolute sample in this chunk (0 = dead mic/silence, ~1000+ = speech-level).
        var peakAbs = 0;
        for (var i = 0; i < chunk.Count; i++)
        {
            // Widened to int before Math.Abs, since Math.Abs on short.MinValue (−32768) throws
            // OverflowException; as an int it becomes 32768.
            var a = Math.Abs((int)chunk.Array![chunk.Offset + i]);
            if (a > peakAbs) peakAbs = a;
        }
        if (peakAbs > _peakLevelSinceLog) _peakLevelSinceLog = peakAbs;
        _lastChunkSize = chunk.Count;

        foreach (var score in detector.Process(chunk))
        {
            if (score > _peakSinceLog) _peakSinceLog = score;
            // One summary per 25 scores, about 2 s, after which all peaks restart from zero.
            if (++_framesSincePeakLog >= 25)   // ~2 s of inference at 80 ms/frame
            {
                LogInfo?.Invoke($"Wake peak score {_peakSinceLog:F2} (input peak {_peakLevelSinceLog}/32767, chunk {_lastChunkSize})");
                _framesSincePeakLog = 0;
                _peakSinceLog = 0;
                _peakLevelSinceLog = 0;
            }
            if (listener.Update(score))
            {
                LogInfo?.Invoke($"Wake fired (score {score:F2})");
                // StopAsync clears _running under the lock before its first await, so later chunks
                // are already dropped when WakeDetected runs. Returning here skips any remaining
                // scores from this chunk.
                _ = StopAsync();   // stop before the handler opens the mic for a voice exchange
                WakeDetected?.Invoke();
                return;
            }
        }
    }

    public void Dispose()
    {
        _detector?.Dispose();
        _detector = null;
    }
}

/// <summary>Encodes 16-bit PCM samples (16 kHz mono) as a MIME <c>audio/wav</c> blob.</summary>
public static class WavEncoder
{
    private const int SampleRate = 16_000;
    private const short Channels = 1;
    private const short BitsPerSample = 16;

    public static byte[] Encode(ReadOnlySpan<short> pcm)
    {
        // Each sample takes two bytes after a 44-byte header; one second (16,000 samples) gives
        // 32,000 data bytes and a 32,044-byte file.
        var dataSize = pcm.Length * 2;
        var bytes = new byte[44 + dataSize];
        var span = bytes.AsSpan();
        "RIFF"u8.CopyTo(span);
        // The RIFF size is the file length minus its first 8 bytes, which is 36 + data, or 32,036
        // for one second.
        BitConverter.TryWriteBytes(span[4..], 36 + dataSize);
        "WAVE"u8.CopyTo(span[8..]);
        "fmt "u8.CopyTo(span[12..]);
        BitConverter.TryWriteBytes(span[16..], 16);                         // PCM chunk size
        BitConverter.TryWriteBytes(span[20..], (short)1);                   // audio format: PCM
        BitConverter.TryWriteBytes(span[22..], Channels);
        BitConverter.TryWriteBytes(span[24..], SampleRate);
        // 16,000 × 1 × 2 = 32,000 bytes per second.
        BitConverter.TryWriteBytes(span[28..], SampleRate * Channels * 2);  // byte rate
        // Two bytes per frame for mono 16-bit.
        BitConverter.TryWriteBytes(span[32..], (short)(Channels * 2));      // block align
        BitConverter.TryWriteBytes(span[34..], BitsPerSample);
        "data"u8.CopyTo(span[36..]);
        BitConverter.TryWriteBytes(span[40..], dataSize);
        for (var i = 0; i < pcm.Length; i++)
            BitConverter.TryWriteBytes(span[(44 + i * 2)..], pcm[i]);
        return bytes;
    }
}
