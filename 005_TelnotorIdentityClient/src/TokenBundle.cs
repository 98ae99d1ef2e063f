namespace Telnotor.Identity.Client;

/// <summary>
/// A loaded interactive session: the access token the API validates, the ID token used as
/// an end_session hint, the refresh token, and when the access token expires (so the
/// client can refresh proactively instead of discovering expiry via a 401).
/// </summary>
public sealed record TokenBundle(
    string AccessToken,
    string? IdToken,
    string? RefreshToken,
    DateTimeOffset AccessTokenExpiresUtc);
