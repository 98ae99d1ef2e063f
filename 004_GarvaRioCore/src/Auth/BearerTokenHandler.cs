using System.Net.Http.Headers;
using GarvaRio.Core.Security;

namespace GarvaRio.Core.Auth;
/// <summary>
/// Haengt das Bearer-Token vor dem Absenden an, sofern der Request noch keinen
/// Authorization-Header hat - egal welche Service-Client-Klasse aufruft. Darunter liegt
/// immer ein <see cref="CorrelationLoggingHandler"/>.
/// </summary>
public sealed class BearerTokenHandler : DelegatingHandler
{
    private readonly IAccessTokenProvider _tokenProvider;
    /// <summary>
    /// The logging handler is always wrapped inside this one, so its header and timing apply to the
    /// request after the token is added. With no inner handler, a new HttpClientHandler ends the
    /// chain.
    /// </summary>
    public BearerTokenHandler(IAccessTokenProvider tokenProvider,
        HttpMessageHandler? innerHandler = null)
        : base(new CorrelationLoggingHandler(innerHandler ?? new HttpClientHandler()))
    {
        _tokenProvider = tokenProvider;
    }
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A header the caller set wins, and the provider is not asked. A null or empty token sends
        // the request without authorization.
        if (request.Headers.Authorization is null)
        {
            var token = await _tokenProvider.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (AccessRemovedSignal.IsAccessRemoved(response))
            AccessRemovedSignal.Raise();
        return response;
    }
}
