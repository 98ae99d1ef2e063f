namespace Telnotor.Identity.Client;

/// <summary>
/// Persists the OIDC token bundle (AccessToken + IdToken + RefreshToken + expiry) between
/// access-token refreshes. The ID token matters: RP-initiated logout in OIDC requires it as
/// an id_token_hint, and the refresh token is what the client uses to mint a new access
/// token without bothering the user.
/// </summary>
public interface ITokenStore
{
    /// <summary>
    /// Returns null when nothing is stored; the client treats a throwing read as an empty store.
    /// </summary>
    Task<TokenBundle?> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(TokenBundle tokens, CancellationToken ct = default);
    /// <summary>
    /// Called on logout and when the identity server rejects the refresh grant.
    /// </summary>
    Task ClearAsync(CancellationToken ct = default);
}
