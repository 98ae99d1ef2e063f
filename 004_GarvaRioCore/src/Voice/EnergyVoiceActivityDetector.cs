using System;

namespace GarvaRio.Core.Voice
{
    /// <summary>
    /// A deliberately simple <see cref="IVoiceActivityDetector"/>: an adaptive
    /// noise-floor gate with a trailing-silence window. Zero native dependencies,
    /// so it cannot fail to initialise on any platform.
    /// 
    /// Trade-off: no learned discrimination between voice and music or
    /// HVAC, so it can hold a turn open a bit longer and is more prone to both
    /// missed soft speech and false positives.
    /// </summary>
    public sealed class EnergyVoiceActivityDetector : IVoiceActivityDetector, IDisposable
    {
        private const int SampleRate = 16000;
        /// <summary>
        /// Samples that do not fill a frame stay buffered until the next Process call.
        /// </summary>
        private const int FrameSamples = 512;          // 32 ms @ 16 kHz

        private readonly double[] _frame = new double[FrameSamples];
        private int _buffered;
        private double _noiseFloor = 200;
        private bool _speechDetected;
        private long _totalFrames;
        private long _trailingSilenceFrames;
        private double _lastRms;

        public string Name => "energy";

        public void Reset()
        {
            _buffered = 0;
            // Must match the field initialiser so a reset detector behaves like a new one.
            _noiseFloor = 200;
            _speechDetected = false;
            _totalFrames = 0;
            _trailingSilenceFrames = 0;
            _lastRms = 0;
        }

        public VadSnapshot Process(ReadOnlySpan<short> pcm)
        {
            foreach (short s in pcm)
            {
                _frame[_buffered++] = s;
                if (_buffered == FrameSamples)
                {
                    RunFrame();
                    _buffered = 0;
                }
            }

            return new VadSnapshot(
                SpeechDetected: _speechDetected,
                TrailingSilence: TimeSpan.FromSeconds(_trailingSilenceFrames * FrameSamples / (double)SampleRate),
                TotalAudio: TimeSpan.FromSeconds(_totalFrames * FrameSamples / (double)SampleRate),
                LastProbability: Math.Min(1.0, _lastRms / 3000.0));
        }

        private void RunFrame()
        {
            double sum = 0;
            foreach (double s in _frame) sum += s * s;
            _lastRms = Math.Sqrt(sum / FrameSamples);

            // Adapt the floor only downward quickly / upward slowly, so a brief
            // loud peak can't permanently raise the bar.
            _noiseFloor = _lastRms < _noiseFloor
                ? _noiseFloor * 0.8 + _lastRms * 0.2
                : _noiseFloor * 0.995 + _lastRms * 0.005;

            // Speech needs at least 400 RMS and 3.5× the floor. With the initial floor of 200,
            // that means above 700.
            bool speaking = _lastRms > Math.Max(400, _noiseFloor * 3.5);
            _totalFrames++;

            if (speaking)
            {
                _speechDetected = true;
                _trailingSilenceFrames = 0;
            }
            else if (_speechDetected)
            {
                // Silence is counted only after the first speech and restarts at zero whenever
                // speech returns.
                _trailingSilenceFrames++;
            }
        }

        public void Dispose()
        {
            // Nothing native to release.
        }
    }
}
