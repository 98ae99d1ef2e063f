// The stand-in servers once started (see StubServers): their addresses, the identity stand-in for a
// test that switches the signed-in user, and the stop.
namespace GarvaRio.Stubs.Servers;

/// <summary>The started stand-ins; disposing stops them all.</summary>
public sealed class RunningStubServers : IAsyncDisposable
{
    private readonly IReadOnlyList<WebApplication> _apps;

    internal RunningStubServers(IReadOnlyList<WebApplication> apps, string apiBaseUrl, string identityAuthority,
        string aiGatewayUrl, string portalApiUrl, IdentityServer identity, PortalServer portal, UserDirectory users)
    {
        _apps = apps;
        ApiBaseUrl = apiBaseUrl;
        IdentityAuthority = identityAuthority;
        AiGatewayUrl = aiGatewayUrl;
        PortalApiUrl = portalApiUrl;
        Identity = identity;
        Portal = portal;
        Users = users;
    }

    /// <summary>For the app's ApiBaseUrl (ends with '/').</summary>
    public string ApiBaseUrl { get; }

    /// <summary>For the app's Identity:Authority.</summary>
    public string IdentityAuthority { get; }

    /// <summary>For the app's AiGatewayUrl.</summary>
    public string AiGatewayUrl { get; }

    /// <summary>For the app's PortalApiUrl.</summary>
    public string PortalApiUrl { get; }

    public IdentityServer Identity { get; }

    /// <summary>The billing stand-in, for a test that switches a user to paid.</summary>
    public PortalServer Portal { get; }

    public UserDirectory Users { get; }

    /// <summary>Completes when any of the servers is shut down (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => Task.WhenAny(_apps.Select(a => a.WaitForShutdownAsync()));

    public async ValueTask DisposeAsync()
    {
        foreach (var app in _apps)
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }
}
