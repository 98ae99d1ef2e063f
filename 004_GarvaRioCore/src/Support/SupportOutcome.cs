namespace GarvaRio.Core.Support;

/// <summary>
/// The outcome of a support or feedback submission. A submission
/// that did not reach the server is <see cref="Offline"/> and, for support, queued
/// locally.
/// </summary>
public enum SupportOutcome
{
    /// <summary>
    /// Every member but Offline is a server answer; support submissions that end Offline are queued
    /// locally.
    /// </summary>
    Ok,
    Invalid,
    Forbidden,
    NotAvailable,
    TooLarge,
    RateLimited,

    /// <summary>Network error, timeout or any other non-delivery. No server response.</summary>
    Offline,

    ServerError,
}
