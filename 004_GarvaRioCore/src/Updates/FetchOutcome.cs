namespace GarvaRio.Core.Updates;

/// <summary>
/// Differentiates "could not reach the server" from "server returned something unusable".
/// </summary>
public enum FetchOutcome
{
    /// <summary>
    /// Unreachable is member zero, so a default FetchOutcome means the server was not reached.
    /// </summary>
    Unreachable,
    Invalid,
    Verified,
}
