using GarvaRio.Core.Security;

namespace GarvaRio.Core.Auth;

/// <summary>
/// Raises <see cref="AccessRemovedSignal"/> on every response that
/// <see cref="AccessRemovedSignal"/> reports as access-removed, whatever its status code,
/// and passes the response on unchanged.
/// </summary>
public sealed class AccessRemovedResponseHandler : DelegatingHandler
{
    public AccessRemovedResponseHandler(HttpMessageHandler inner) : base(inner) { }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The check runs on every response, including successes. The response is passed back as
        // is, and the caller still owns and disposes it.
        if (AccessRemovedSignal.IsAccessRemoved(response))
            AccessRemovedSignal.Raise();
        return response;
    }
}
