// Settings of the stand-in servers (see StubServers): where each listens and whom the identity
// stand-in signs in. The names follow the app's own settings keys.
namespace GarvaRio.Stubs.Servers;

/// <summary>Where the stand-ins listen. An address left null gets a free port on the loopback address.</summary>
public sealed class StubServerOptions
{
    /// <summary>The chat server (the app's ApiBaseUrl), e.g. http://localhost:5001/.</summary>
    public string? ApiBaseUrl { get; set; }

    /// <summary>The identity server (the app's Identity:Authority); also the token issuer, verbatim.</summary>
    public string? IdentityAuthority { get; set; }

    /// <summary>The AI gateway (the app's AiGatewayUrl).</summary>
    public string? AiGatewayUrl { get; set; }

    /// <summary>The portal (the app's PortalApiUrl).</summary>
    public string? PortalApiUrl { get; set; }

    /// <summary>The user the identity stand-in signs in, by id or email (Identity:SignInAs); null: the first user.</summary>
    public string? SignInAs { get; set; }

    /// <summary>Where the identity stand-in keeps its signing key between runs; null: a new key per run.</summary>
    public string? SigningKeyFile { get; set; }

    /// <summary>The users file; null: users.json beside the program.</summary>
    public string? UsersFile { get; set; }
}
