namespace GarvaRio.Core.Services;

/// <summary>
/// The signed-in user's plan features as the portal grants them (<c>GET api/me/features</c>).
/// A flag the portal leaves out reads as <see cref="FeatureMode.Hidden"/>, the enum's member zero.
/// </summary>
public sealed class PortalFeatureFlags
{
    public FeatureMode Recording { get; set; }
    public FeatureMode Transcription { get; set; }
    public FeatureMode Mom { get; set; }
    public FeatureMode LiveCaptions { get; set; }
    public FeatureMode RemoteControl { get; set; }
    public FeatureMode Records { get; set; }
    public FeatureMode RecordsMeetings { get; set; }
    public FeatureMode RecordsAi { get; set; }
    public FeatureMode VoiceAssistant { get; set; }
}
