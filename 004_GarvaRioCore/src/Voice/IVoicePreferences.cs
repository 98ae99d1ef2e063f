namespace GarvaRio.Core.Voice;

/// <summary>
/// The user's spoken-command settings. Per installation, not per profile, and
/// never on any account or network.
/// </summary>
public interface IVoicePreferences
{
    /// <summary>Whether spoken commands are offered at all. Off unless the user turns it on.</summary>
    bool VoiceEnabled { get; set; }

    /// <summary>Recognition language: BCP 47 (<c>en-US</c>) or the follow-the-interface marker.</summary>
    string Language { get; set; }

    /// <summary>Whether results are spoken aloud, on top of being shown.</summary>
    bool SpokenResponses { get; set; }

    /// <summary>The listen-for-the-wake-word toggle.</summary>
    bool WakeWordEnabled { get; set; }

    /// <summary>
    /// Raised without arguments; handlers must re-read whichever of the four settings they depend
    /// on.
    /// </summary>
    event Action Changed;
}
