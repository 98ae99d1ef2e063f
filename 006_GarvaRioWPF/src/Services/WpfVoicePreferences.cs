/*
 * Exposes voice settings as typed properties over the shared string preference store, storing
 * booleans as "true" or "false" and reading any other stored text as false. Every setter saves
 * first and then raises Changed, even when the value is unchanged, so listeners re-read the
 * properties after each assignment.
 */
using System.Text.Json;
using GarvaRio.Core.Voice;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// Persisted voice settings under LocalAppData (see <see cref="IVoicePreferences"/>).
    /// </summary>
    public sealed class WpfVoicePreferences : IVoicePreferences
    {
        public event Action? Changed;

        public bool VoiceEnabled
        {
            get => WpfPreferences.Get("Voice.Enabled", "true") == "true";
            set { WpfPreferences.Set("Voice.Enabled", value ? "true" : "false"); Changed?.Invoke(); }
        }

        public string Language
        {
            // Defaults to "auto" when no language has been saved.
            get => WpfPreferences.Get("Voice.Language", "auto");
            set { WpfPreferences.Set("Voice.Language", value); Changed?.Invoke(); }
        }

        public bool SpokenResponses
        {
            get => WpfPreferences.Get("Voice.SpokenResponses", "true") == "true";
            set { WpfPreferences.Set("Voice.SpokenResponses", value ? "true" : "false"); Changed?.Invoke(); }
        }

        public bool WakeWordEnabled
        {
            get => WpfPreferences.Get("Voice.WakeWord", "false") == "true";
            set { WpfPreferences.Set("Voice.WakeWord", value ? "true" : "false"); Changed?.Invoke(); }
        }
    }
}
