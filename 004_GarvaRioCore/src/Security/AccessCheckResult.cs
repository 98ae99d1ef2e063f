namespace GarvaRio.Core.Security;

/// <summary>
/// The outcome of a periodic entitlement re-check.
/// Unreachable / Unknown never blocks the app — only a confirmed Removed does.
/// </summary>
public enum AccessCheckResult
{
    /// <summary>The server confirmed the access is still valid.</summary>
    Ok,
    /// <summary>The server confirmed the access was deleted / deactivated — block the app.</summary>
    Removed,
    /// <summary>Network problem — keep the app usable.</summary>
    Unreachable,
    /// <summary>Any other response — keep the app usable.</summary>
    Unknown,
}
