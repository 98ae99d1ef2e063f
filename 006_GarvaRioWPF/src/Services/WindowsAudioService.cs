using System.IO;
using GarvaRio.Core.Interfaces;
using GarvaRio.WPF.Helpers;
using NAudio.Wave;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// NAudio audio for the WPF head: voice notes recorded from the default microphone into a
    /// 16 kHz mono WAV file, playback of downloaded clips with progress, a looping ringtone and a
    /// short message chime. The ringtone and chime are tones made here, so no sound file ships.
    /// </summary>
    public sealed class WindowsAudioService : IAudioService, IDisposable
    {
        private static readonly WaveFormat RecordFormat = new(16000, 16, 1);
        private static readonly WaveFormat ToneFormat = new(22050, 16, 1);

        private readonly object _gate = new();
        private WaveIn? _recorder;
        private TaskCompletionSource? _recordingStopped;

        private WaveOut? _player;

        private WaveOut? _ringer;

        public event EventHandler<TimeSpan>? RecordingProgressChanged;
        public event EventHandler<double>? PlaybackProgressChanged;
        public event EventHandler<double>? PlaybackDurationAvailable;
        public event EventHandler? PlaybackStopped;

        public void StartRecording(string filePath)
        {
            lock (_gate)
            {
                // A recording still running is finished first, so only one file is ever open.
                _recorder?.StopRecording();

                var writer = new WaveFileWriter(filePath, RecordFormat);
                var recorder = new WaveIn { WaveFormat = RecordFormat, BufferMilliseconds = 100 };
                var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                recorder.DataAvailable += (_, e) =>
                {
                    writer.Write(e.Buffer, 0, e.BytesRecorded);
                    RecordingProgressChanged?.Invoke(this, writer.TotalTime);
                };
                recorder.RecordingStopped += (_, _) =>
                {
                    // The WAV header is written on dispose, so the file is complete only after this.
                    writer.Dispose();
                    recorder.Dispose();
                    stopped.TrySetResult();
                };

                _recorder = recorder;
                _recordingStopped = stopped;
                recorder.StartRecording();
            }
        }

        public Task StopRecordingAsync()
        {
            TaskCompletionSource? stopped;
            lock (_gate)
            {
                stopped = _recordingStopped;
                _recorder?.StopRecording();
                _recorder = null;
                _recordingStopped = null;
            }
            return stopped?.Task ?? Task.CompletedTask;
        }

        public void PlayAudio(string filePath)
        {
            StopAudio();
            var reader = new AudioFileReader(filePath);
            var player = new WaveOut();
            player.Init(reader);
            var progress = new Timer(_ =>
            {
                // The reader may be gone by the time a queued tick runs.
                try { PlaybackProgressChanged?.Invoke(this, reader.CurrentTime.TotalSeconds); }
                catch (ObjectDisposedException) { }
            }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(250));
            player.PlaybackStopped += (_, _) => OnPlaybackStopped(player, reader, progress);
            lock (_gate) _player = player;

            PlaybackDurationAvailable?.Invoke(this, reader.TotalTime.TotalSeconds);
            player.Play();
        }

        public void StopAudio()
        {
            WaveOut? player;
            lock (_gate) player = _player;
            // Stop raises PlaybackStopped, which releases the player and the file.
            player?.Stop();
        }

        /// <summary>
        /// Stop reports the end later, often after a newer clip has taken over: each player releases
        /// its own file and progress timer here, and only the current one reports the stop.
        /// </summary>
        private void OnPlaybackStopped(WaveOut player, AudioFileReader reader, Timer progress)
        {
            bool current;
            lock (_gate)
            {
                current = ReferenceEquals(player, _player);
                if (current) _player = null;
            }
            progress.Dispose();
            reader.Dispose();
            player.Dispose();
            if (current) PlaybackStopped?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Rings until <see cref="StopRingtone"/>: two short bursts of a 440+480 Hz tone every three seconds.</summary>
        public void PlayRingtone()
        {
            lock (_gate)
            {
                // Already ringing: a second incoming call does not start a second ringer.
                if (_ringer is not null) return;

                var pattern = new MemoryStream();
                AppendTone(pattern, 440, 480, 0.4);
                AppendTone(pattern, 0, 0, 0.2);
                AppendTone(pattern, 440, 480, 0.4);
                AppendTone(pattern, 0, 0, 2.0);
                pattern.Position = 0;

                var ringer = new WaveOut();
                ringer.Init(new LoopStream(new RawSourceWaveStream(pattern, ToneFormat)));
                _ringer = ringer;
                ringer.Play();
            }
        }

        public void StopRingtone()
        {
            WaveOut? ringer;
            lock (_gate)
            {
                ringer = _ringer;
                _ringer = null;
            }
            if (ringer is null) return;
            ringer.Stop();
            ringer.Dispose();
        }

        /// <summary>A two-note chime (880 Hz then 660 Hz), played once.</summary>
        public void PlayMessageNotification()
        {
            var chime = new MemoryStream();
            AppendTone(chime, 880, 0, 0.12);
            AppendTone(chime, 660, 0, 0.18);
            chime.Position = 0;

            var player = new WaveOut();
            player.Init(new RawSourceWaveStream(chime, ToneFormat));
            player.PlaybackStopped += (_, _) => player.Dispose();
            player.Play();
        }

        /// <summary>
        /// Appends 16-bit mono samples of one or two mixed sine tones (0 Hz for silence), faded in
        /// and out over 10 ms so the bursts do not click.
        /// </summary>
        private static void AppendTone(Stream stream, double hz1, double hz2, double seconds)
        {
            int rate = ToneFormat.SampleRate;
            int count = (int)(rate * seconds);
            int fade = rate / 100;
            var samples = new byte[count * 2];
            for (int i = 0; i < count; i++)
            {
                double t = (double)i / rate;
                double value = (hz1 > 0 ? Math.Sin(2 * Math.PI * hz1 * t) : 0) + (hz2 > 0 ? Math.Sin(2 * Math.PI * hz2 * t) : 0);
                double envelope = Math.Min(1.0, Math.Min(i, count - i) / (double)fade);
                short sample = (short)(value / 2 * envelope * short.MaxValue * 0.5);
                samples[2 * i] = (byte)sample;
                samples[2 * i + 1] = (byte)(sample >> 8);
            }
            stream.Write(samples, 0, samples.Length);
        }

        public void Dispose()
        {
            StopRingtone();
            StopAudio();
            _ = StopRecordingAsync();
        }
    }
}
