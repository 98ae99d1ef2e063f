namespace GarvaRio.Core.Updates;

/// <summary>
/// Why a manifest was or was not accepted. Recorded in the diagnostics log and
/// shown nowhere as-is.
/// </summary>
public enum ManifestStatus
{
    Valid,
    Malformed,

    /// <summary><c>keyId</c> not in the local signer set. Expected, not an error, during rotation.</summary>
    UnknownKey,

    /// <summary>
    /// Unlike UnknownKey, this is not marked as expected during key rotation.
    /// </summary>
    BadSignature,
}
