using System;
using GarvaRio.Core.Voice;

namespace GarvaRio.Desktop.Services;

/// <summary>
/// The voice-command settings of this Mac, in the app's preferences file (see
/// <see cref="IVoicePreferences"/>). Every change raises <see cref="Changed"/> after it is saved.
/// </summary>
public sealed class MacVoicePreferences : IVoicePreferences
{
    public event Action? Changed;

    /// <summary>Off unless the user turns it on.</summary>
    public bool VoiceEnabled
    {
        get => MacPreferences.GetBool("Voice.Enabled", false);
        set { MacPreferences.SetBool("Voice.Enabled", value); Changed?.Invoke(); }
    }

    /// <summary>"auto" follows the interface language.</summary>
    public string Language
    {
        get => MacPreferences.Get("Voice.Language", "auto");
        set { MacPreferences.Set("Voice.Language", value); Changed?.Invoke(); }
    }

    public bool SpokenResponses
    {
        get => MacPreferences.GetBool("Voice.SpokenResponses", true);
        set { MacPreferences.SetBool("Voice.SpokenResponses", value); Changed?.Invoke(); }
    }

    public bool WakeWordEnabled
    {
        get => MacPreferences.GetBool("Voice.WakeWord", false);
        set { MacPreferences.SetBool("Voice.WakeWord", value); Changed?.Invoke(); }
    }
}
