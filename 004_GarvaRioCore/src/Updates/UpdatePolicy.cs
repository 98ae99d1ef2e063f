namespace GarvaRio.Core.Updates;

/// <summary>
/// Decides whether an evaluated manifest offers the running app an update and
/// whether that update is mandatory. Pure and platform-free.
/// </summary>
public static class UpdatePolicy
{
    /// <returns>The offered update, or <c>null</c> when the app is current or
    /// the manifest does not apply to this product/platform.</returns>
    public static UpdateOffer? Evaluate(
        ReleaseManifest? manifest, string product, string platform, string currentVersion)
    {
        // A missing manifest or an unparsable running version yields no offer rather than
        // throwing.
        if (manifest is null || !ReleaseVersion.TryParse(currentVersion, out var current))
            return null;

        // Product and platform match case-insensitively; a release whose version fails to parse
        // ranks as version 0.0.
        var latest = manifest.Releases
            .Where(r => string.Equals(r.Product, product, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(r.Platform, platform, StringComparison.OrdinalIgnoreCase)
                        && ReleaseManifestVerifier.IsUsable(r))
            .OrderByDescending(r => ReleaseVersion.TryParse(r.Version, out var v) ? v : new Version())
            .FirstOrDefault();

        if (latest is null) return null;

        ReleaseVersion.TryParse(latest.Version, out var latestVersion);
        if (latestVersion <= current) return null;

        // An unparsable or absent minimum leaves the update optional.
        var mandatory = ReleaseVersion.TryParse(latest.MinimumSupportedVersion, out var minimum)
                        && current < minimum;
        return new UpdateOffer(latest, currentVersion, mandatory);
    }
}
