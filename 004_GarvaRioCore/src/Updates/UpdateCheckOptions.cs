using System;
using System.Collections.Generic;

namespace GarvaRio.Core.Updates;

/// <summary>
/// Endpoints + cadence for the update check.
/// </summary>
public sealed class UpdateCheckOptions
{
    /// <summary>
    /// Used unless ManifestUrl is set at initialisation.
    /// </summary>
    public const string DefaultManifestUrl =
        "https://chat.example/downloads/releases.json";

    /// <summary>
    /// The product whose releases are looked up in the manifest (<c>"chat"</c>). Required,
    /// there is no default.
    /// </summary>
    public required string Product { get; init; }

    /// <summary>
    /// Name used in user-facing text ("Please update now: &lt;name&gt; …"). Required for the
    /// same reason as <see cref="Product"/>.
    /// </summary>
    public required string ProductDisplayName { get; init; }

    /// <summary>Options for this program: the Chat feed and Chat's name.</summary>
    public static UpdateCheckOptions ForThisApp() =>
        new() { Product = ThisProduct.Name, ProductDisplayName = ThisProduct.DisplayName };

    /// <summary>Location of the signed release manifest.</summary>
    public Uri ManifestUrl { get; init; } = new(DefaultManifestUrl);

    /// <summary>Resolves relative download URLs.</summary>
    public Uri DownloadBaseUrl { get; init; } = new("https://chat.example/downloads/");

    /// <summary>Delay before the first check, so it never competes with startup.</summary>
    public TimeSpan FirstCheckDelay { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>Re-check while the program is open.</summary>
    public TimeSpan CheckInterval { get; init; } = TimeSpan.FromHours(24);

    /// <summary>
    /// Covers the whole manifest fetch, headers and body, through a linked cancellation token. The
    /// HttpClient the service creates itself has no timeout of its own.
    /// </summary>
    public TimeSpan ManifestTimeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>Which signing keys are accepted. Normally <see cref="ReleaseSigningKeys.Trusted"/>.</summary>
    public IReadOnlyDictionary<string, string> TrustedKeys { get; init; } = ReleaseSigningKeys.Trusted;
}
