namespace GarvaRio.Core.Auth;

/// <summary>
/// Liefert das aktuelle Access Token fuer die API-Clients; wird von
/// <see cref="BearerTokenHandler"/> vor jedem Request ohne Authorization-Header abgefragt.
/// </summary>
public interface IAccessTokenProvider
{
    /// <summary>
    /// May return null or empty, and the request then goes without a token.
    /// </summary>
    Task<string?> GetAccessTokenAsync(CancellationToken ct = default);
}
