using GarvaRio.Core.Voice;
using NAudio.Wave;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// Captures microphone audio as mono 16-bit PCM at 16 kHz and hands each recorded chunk to a
    /// callback (<see cref="IVoiceAudioCapture"/>). Uses <see cref="WaveInEvent"/>, which captures on a
    /// background thread.
    /// </summary>
    public sealed class WpfVoiceAudioCapture : IVoiceAudioCapture
    {
        private WaveInEvent? _waveIn;

        public Task<bool> EnsurePermissionAsync() => Task.FromResult(true);

        /// <summary>
        /// Each call creates a new WaveInEvent. Calling it again without StopAsync leaves the
        /// previous recorder running with no reference to it.
        /// </summary>
        public Task StartAsync(Action<ArraySegment<short>> onPcm, CancellationToken ct = default)
        {
            _waveIn = new WaveInEvent
            {
                WaveFormat = new WaveFormat(rate: 16000, bits: 16, channels: 1),
                BufferMilliseconds = 100 // small chunks
            };

            _waveIn.DataAvailable += (_, e) =>
            {
                // Each sample is 2 bytes, so a 100 ms buffer of 3200 bytes gives 1600 samples.
                int shorts = e.BytesRecorded / 2;
                if (shorts == 0) return;
                // A new array per chunk, because NAudio reuses e.Buffer for later chunks.
                var pcm = new short[shorts];
                Buffer.BlockCopy(e.Buffer, 0, pcm, 0, shorts * 2);
                onPcm(new ArraySegment<short>(pcm));
            };

            _waveIn.StartRecording();
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            // Detach the session first so a new start always gets a fresh instance, then stop and
            // dispose the old one on a worker thread; errors while stopping are swallowed.
            var waveIn = _waveIn;
            _waveIn = null;
            if (waveIn == null) return Task.CompletedTask;

            return Task.Run(() =>
            {
                using var stopped = new ManualResetEventSlim(false);
                // This handler is attached before stopping, so a stop that finishes straight away
                // is still caught.
                waveIn.RecordingStopped += (_, _) => stopped.Set();
                try { waveIn.StopRecording(); }
                catch { stopped.Set(); } // already not recording — still need the dispose below
                // Wait at most 2 seconds for the stop; dispose runs either way.
                stopped.Wait(TimeSpan.FromSeconds(2));

                try { waveIn.Dispose(); }
                catch { }
            });
        }
    }
}
