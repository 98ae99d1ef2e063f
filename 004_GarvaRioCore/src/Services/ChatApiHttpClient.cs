using GarvaRio.Core.Auth;

namespace GarvaRio.Core.Services;

/// <summary>
/// The HTTP client of the call clients (<see cref="LiveKitService"/>, <see cref="CallHistoryService"/>,
/// <see cref="ChatGuestService"/>): based at <see cref="SignalRChatService.ApiBaseUrl"/> as it stands
/// when the service is built, with the provider's bearer token on every request when one is given.
/// </summary>
internal static class ChatApiHttpClient
{
    internal static HttpClient Create(IAccessTokenProvider? tokenProvider)
    {
        // The trailing slash keeps relative routes under the base path.
        var baseUri = new Uri(SignalRChatService.ApiBaseUrl.EndsWith("/", StringComparison.Ordinal)
            ? SignalRChatService.ApiBaseUrl
            : SignalRChatService.ApiBaseUrl + "/");
        return tokenProvider is not null
            ? new HttpClient(new BearerTokenHandler(tokenProvider)) { BaseAddress = baseUri }
            : new HttpClient { BaseAddress = baseUri };
    }
}
