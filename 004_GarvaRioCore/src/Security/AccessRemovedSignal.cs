using System.Net;

namespace GarvaRio.Core.Security;

/// <summary>
/// Recognises the answer the server gives a device whose access has been removed, and carries that
/// news to the screens that can act on it. Kept in Core so presentation can react without taking a
/// reference to the networking layer.
/// </summary>
public static class AccessRemovedSignal
{
    /// OAuth error code echoed as the challenge parameter.
    public const string ErrorCode = "access_removed";

    /// Raised once per event. Subscribers are expected to be invocable from any thread.
    public static event Action? Raised;

    /// <summary>
    /// Only a 401 whose WWW-Authenticate parameter contains the code counts, matched
    /// case-sensitively. Any other 401 is not a removal.
    /// </summary>
    public static bool IsAccessRemoved(System.Net.Http.HttpResponseMessage response) =>
        response.StatusCode == HttpStatusCode.Unauthorized
        && response.Headers.WwwAuthenticate.Any(h =>
            (h.Parameter ?? string.Empty).Contains(ErrorCode, StringComparison.Ordinal));

    /// <summary>
    /// Subscribers run on the calling thread. With none subscribed, nothing happens.
    /// </summary>
    public static void Raise() => Raised?.Invoke();
}
