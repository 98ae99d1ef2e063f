using System.Speech.Synthesis;
using GarvaRio.Core.Voice;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// Speaks short confirmations aloud via the OS text-to-speech engine (<see cref="ITextToSpeechService"/>).
    /// </summary>
    public sealed class WpfTextToSpeechService : ITextToSpeechService, IDisposable
    {
        private readonly SpeechSynthesizer _synth = new();
        private string? _voiceLanguage;

        public Task SpeakAsync(string text, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(text)) return Task.CompletedTask;

            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Starting a new utterance cancels any that is still queued or playing. An earlier
            // caller's task then finishes when its SpeakCompleted arrives.
            _synth.SpeakAsyncCancelAll();
            // The handler ignores completions of other prompts and removes itself once this
            // prompt completes.
            var prompt = new Prompt(text);
            _synth.SpeakCompleted += onDone;
            _synth.SpeakAsync(prompt);

            // Cancelling finishes the task normally rather than as cancelled. The registration is
            // never disposed.
            ct.Register(() =>
            {
                try { _synth.SpeakAsyncCancel(prompt); } catch { }
                tcs.TrySetResult();
            });

            return tcs.Task;

            void onDone(object? s, SpeakCompletedEventArgs e)
            {
                if (!ReferenceEquals(e.Prompt, prompt)) return;
                _synth.SpeakCompleted -= onDone;
                tcs.TrySetResult();
            }
        }

        /// <summary>
        /// Speaks <paramref name="text"/> in the chat language: picks an installed TTS voice matching
        /// <paramref name="languageCode"/>'s culture (so a Hindi/Marathi/Kannada reply is spoken with a
        /// native voice), falling back to an English voice when none is installed for that culture.
        /// </summary>
        public Task SpeakAsync(string text, string? languageCode, CancellationToken ct = default)
        {
            TrySelectVoice(languageCode);
            return SpeakAsync(text, ct);
        }

        /// <summary>
        /// The chosen voice is cached per language, so the lookup only runs again when the language
        /// changes. If selection fails, the cache is left as it was and the lookup is tried on the
        /// next call.
        /// </summary>
        private void TrySelectVoice(string? languageCode)
        {
            // A null or unrecognised code falls back to en-IN.
            var language = VoiceLanguage.Normalize(languageCode) ?? "en-IN";
            if (language == _voiceLanguage) return;

            try
            {
                var culture = VoiceLanguage.Culture(language);
                var voice = _synth.GetInstalledVoices(culture)
                                  .FirstOrDefault(v => v.Enabled);

                // Without a Marathi voice, Marathi text (Devanagari) is spoken with a Hindi voice
                // rather than with an English one.
                if (voice is null && language == "mr-IN")
                    voice = _synth.GetInstalledVoices(VoiceLanguage.Culture("hi-IN")).FirstOrDefault(v => v.Enabled);

                if (voice is not null) _synth.SelectVoice(voice.VoiceInfo.Name);
                else _synth.SelectVoiceByHints(VoiceGender.NotSet, VoiceAge.NotSet, 0, System.Globalization.CultureInfo.GetCultureInfo("en-IN"));

                _voiceLanguage = language;
            }
            catch
            {
                // No suitable voice — keep speaking with whatever is currently selected.
            }
        }

        public void Stop()
        {
            try { _synth.SpeakAsyncCancelAll(); } catch { }
        }

        public void Dispose() => _synth.Dispose();
    }
}
