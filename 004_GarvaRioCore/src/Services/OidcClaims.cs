using System.Security.Claims;

namespace GarvaRio.Core.Services;

/// <summary>
/// Resolves the stable Daltavan user id (JWT <c>sub</c>) from sign-in claims, falling back to
/// the name identifier, preferred user name, e-mail and finally the identity name.
/// </summary>
public static class OidcClaims
{
    /// <summary>
    /// The first claim found wins, even if its value is empty, because only a missing claim falls
    /// through. Returns null when no source yields a value.
    /// </summary>
    public static string? ExtractUserId(ClaimsPrincipal? user)
    {
        if (user is null)
            return null;

        return user.FindFirst("sub")?.Value
            ?? user.FindFirst(ClaimTypes.NameIdentifier)?.Value
            ?? user.FindFirst("preferred_username")?.Value
            ?? user.FindFirst("email")?.Value
            ?? user.Identity?.Name;
    }
}
