namespace Telnotor.Identity.Client;

/// <summary>
/// Configuration for the EvreFen WPF host → Telnotor.Identity (OIDC) integration.
/// No client secret is configured here: the desktop binary cannot protect one.
/// </summary>
public class RnIdentityOptions
{
    /// <summary>
    /// The IdP authority — the BASE URL the discovery document is resolved against.
    /// Do NOT include /.well-known/openid-configuration here:
    /// the library appends it itself, so including it yields a doubled path and no discovery.
    /// </summary>
    public string Authority { get; set; } = string.Empty;

    /// <summary>The OAuth client id the flow runs under.</summary>
    public string ClientId { get; set; } = "telnotor-email-wpf";

    /// <summary>
    /// Space-separated scopes; offline_access yields the refresh token.
    /// </summary>
    public string Scopes { get; set; } = "openid profile email roles offline_access telnotor.api";

    /// <summary>
    /// Friendly machine name for this install.
    /// </summary>
    public string? DeviceName { get; set; }
}
