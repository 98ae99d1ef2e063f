using System.Collections.Generic;

namespace GarvaRio.Core.Updates;

/// <summary>
/// The public keys this build trusts to sign update manifests, by key id.
/// <para>
/// This is the ONLY part of the update chain that lives on every client, and it is a single point:
/// ship it wrong and nothing can ever be updated again on installed copies.
/// </para>
/// </summary>
public static class ReleaseSigningKeys
{
    /// <summary>
    /// Current signing key. Rotating means adding a new key id here — never editing an existing entry.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Trusted =
        new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["mx-release-2026-11"] = "zgm39hcksiDF5cvuvfjwaNI7kX1of0VjK/h8kJdkuDA=",
        };
}
