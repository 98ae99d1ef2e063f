using GarvaRio.Core.Interfaces;

namespace GarvaRio.Core.Services;

/// <summary>
/// Per-user feature flags from the portal, so the client can show, disable, or
/// hide functionality by what the user's package includes.
/// </summary>
public sealed class FeatureAccessService
{
    private readonly PortalApiService _portal;
    private readonly ILoggerService? _logger;
    private PortalFeatureFlags? _flags;

    public FeatureAccessService(PortalApiService portal, ILoggerService? logger = null)
    {
        _portal = portal;
        _logger = logger;
    }

    /// <summary>Raised (on the caller's context) after a successful refresh that
    /// changed the flags, so a view can re-apply its gates.</summary>
    public event Action? FeaturesChanged;

    /// <summary>True once flags have been fetched at least once this session.</summary>
    public bool Loaded => _flags != null;

    /// <summary>
    /// Until the first successful refresh, Recording, Transcription and Mom read as Enabled and the
    /// other flags read as Hidden. If the first refresh fails, these defaults stay in place.
    /// </summary>
    public FeatureMode Recording => _flags?.Recording ?? FeatureMode.Enabled;
    public FeatureMode Transcription => _flags?.Transcription ?? FeatureMode.Enabled;
    public FeatureMode Mom => _flags?.Mom ?? FeatureMode.Enabled;
    public FeatureMode LiveCaptions => _flags?.LiveCaptions ?? FeatureMode.Hidden;
    public FeatureMode Records => _flags?.Records ?? FeatureMode.Hidden;
    public FeatureMode RecordsMeetings => _flags?.RecordsMeetings ?? FeatureMode.Hidden;
    public FeatureMode VoiceAssistant => _flags?.VoiceAssistant ?? FeatureMode.Hidden;

    public bool CanRecord => Recording == FeatureMode.Enabled;
    public bool CanTranscribe => Transcription == FeatureMode.Enabled;
    public bool CanGenerateMom => Mom == FeatureMode.Enabled;
    public bool CanLiveCaption => LiveCaptions == FeatureMode.Enabled;
    public FeatureMode RemoteControl => _flags?.RemoteControl ?? FeatureMode.Hidden;

    /// <summary>May the user GIVE control to a peer (start assisting them)?</summary>
    public bool CanGiveRemoteControl => RemoteControl == FeatureMode.Enabled;

    // --- Records (officialized meetings), gated SEPARATELY from the snapshot
    //     recording above. Saving a summary needs both flags.
    public bool CanFileMeetings => Records == FeatureMode.Enabled && RecordsMeetings == FeatureMode.Enabled;

    /// <summary>Gates the AI triage recommendation.</summary>
    public bool CanRecommendWithAi => (_flags?.RecordsAi ?? FeatureMode.Hidden) == FeatureMode.Enabled;

    /// <summary>May this user use the voice assistant? Gated by this plan flag.</summary>
    public bool CanUseVoice => VoiceAssistant == FeatureMode.Enabled;

    /// <summary>True when the feature should be shown at all.</summary>
    public static bool IsVisible(FeatureMode mode) => mode != FeatureMode.Hidden;

    /// <summary>The user-facing reason a feature is off. Null when there is none.</summary>
    public static string? UpgradeHint(FeatureMode mode) => mode switch
    {
        FeatureMode.Hidden => "This feature is not available for your account.",
        FeatureMode.Upsell => "Not included in your current plan — contact your administrator to upgrade.",
        _ => null,
    };

    /// <summary>Refreshes the flags from the portal. A failed read keeps the
    /// previously known flags rather than snapping everything back to
    /// "enabled" — a transient outage must not re-enable a disabled feature.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var flags = await _portal.GetMyFeaturesAsync(cancellationToken);
        // A null result counts as a failed read. Neither the stored flags nor any listener is
        // touched.
        if (flags == null)
        {
            _logger?.LogWarning("[Features] Refresh failed; keeping the previously known flags");
            return;
        }
        // The first load always counts as a change. After that, only these nine fields are
        // compared, so a flag left out of this list never raises FeaturesChanged when it alone
        // changes.
        var changed = _flags == null
            || _flags.Recording != flags.Recording
            || _flags.Transcription != flags.Transcription
            || _flags.Mom != flags.Mom
            || _flags.LiveCaptions != flags.LiveCaptions
            || _flags.RemoteControl != flags.RemoteControl
            || _flags.Records != flags.Records
            || _flags.RecordsMeetings != flags.RecordsMeetings
            || _flags.RecordsAi != flags.RecordsAi
            || _flags.VoiceAssistant != flags.VoiceAssistant;
        // The new object is stored even when nothing changed, so the properties always read the
        // latest answer.
        _flags = flags;
        if (changed)
        {
            _logger?.LogInformation($"[Features] recording={flags.Recording} transcription={flags.Transcription} mom={flags.Mom} liveCaptions={flags.LiveCaptions} remoteControl={flags.RemoteControl} voiceAssistant={flags.VoiceAssistant} records={flags.Records} recordsAi={flags.RecordsAi}");
            // Raised only after _flags is replaced, so handlers that read the properties see the
            // new values.
            FeaturesChanged?.Invoke();
        }
    }
}
