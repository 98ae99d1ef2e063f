namespace GarvaRio.Core.Calls;

/// <summary>
/// The third-party code the call pages load, pinned to exact versions.
///
/// LiveKit's browser build is fetched from a CDN. Pinned by version and integrity hash it
/// can't change under us or slip in altered script; only a copy that matches the recorded
/// hash is ever run. The unpkg URL is a fallback for accounts that block jsdelivr — the same
/// file, the same version, with the same integrity hash.
/// </summary>
public static class PinnedScripts
{
    /// <summary>
    /// This must match the version written into both URLs, and the integrity hash belongs to this
    /// exact build.
    /// </summary>
    public const string LiveKitVersion = "2.22.3";
    /// <summary>
    /// The browser refuses either copy unless its SHA-384 digest matches this value, so changing
    /// the version means replacing this too.
    /// </summary>
    public const string LiveKitIntegrity = "sha384-G/xxtkVytOx/ia9Q8MXxM+V0ohsaY1fZAgVP3iSGTPz4wJ0s3+ulJNKXh/gnzEDZ";

    public const string LiveKitPrimaryUrl =
        $"https://cdn.jsdelivr.net/npm/livekit-client@{LiveKitVersion}/dist/livekit-client.umd.js";

    /// <summary>
    /// Fallback for accounts that block jsdelivr: the same file and version from another CDN.
    /// </summary>
    public const string LiveKitFallbackUrl =
        $"https://unpkg.com/livekit-client@{LiveKitVersion}/dist/livekit-client.umd.js";

    /// <summary>
    /// The script tag for the primary URL. If it fails to load, its onerror handler adds a tag
    /// for the fallback URL, checked against the same integrity hash.
    /// </summary>
    public const string LiveKitScriptTag =
        $"<script src=\"{LiveKitPrimaryUrl}\" integrity=\"{LiveKitIntegrity}\" crossorigin=\"anonymous\" " +
        "onerror=\"this.onerror=null;var s=document.createElement('script');" +
        $"s.src='{LiveKitFallbackUrl}';s.integrity='{LiveKitIntegrity}';s.crossOrigin='anonymous';" +
        "document.head.appendChild(s);\"></script>";

    /// <summary>
    /// Pinned by the version in its path and loaded as an ES module.
    /// </summary>
    public const string TrackProcessorsModuleUrl =
        "https://cdn.jsdelivr.net/npm/@livekit/track-processors@0.3.3/+esm";
}
