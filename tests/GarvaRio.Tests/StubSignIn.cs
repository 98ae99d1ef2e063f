using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;
using GarvaRio.Stubs.Servers;
using GarvaRio.WPF.Security;
using IdentityModel.OidcClient;
using Microsoft.Extensions.Logging.Abstractions;
using Telnotor.Identity.Client;
using Telnotor.Identity.Client.Wpf;
using Xunit;
using Fake = GarvaRio.Tests.SecurityAndCardsTests.Fake;

namespace GarvaRio.Tests;

/// <summary>
/// Signs a stand-in user in the way the apps do: TelnotorAuthClient over LoopbackSystemBrowser, the
/// system browser being stubs/browser/follow-redirects (BROWSER), tokens handed out through
/// TelnotorAuthAccessTokenProvider.
/// </summary>
internal static class StubSignIn
{
    /// <summary>Points BROWSER at the follow-redirects script; call before the first sign-in.</summary>
    public static void UseFollowRedirectsBrowser()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var script = Path.Combine(dir.FullName, "stubs", "browser", "follow-redirects");
            if (!File.Exists(script)) continue;
            Environment.SetEnvironmentVariable("BROWSER", script);
            return;
        }
        throw new FileNotFoundException("stubs/browser/follow-redirects");
    }

    public static async Task<IAccessTokenProvider> AsAsync(RunningStubServers servers, StubUser user)
    {
        var auth = NewClient(servers, new MemoryTokenStore());
        await LoginAsync(servers, auth, user);
        return new TelnotorAuthAccessTokenProvider(auth, Fake.Of<ILoggerService>().Proxy);
    }

    /// <summary>The apps' OIDC client at the identity stand-in, keeping its tokens in <paramref name="store"/>.</summary>
    public static TelnotorAuthClient NewClient(RunningStubServers servers, ITokenStore store)
    {
        var browser = new LoopbackSystemBrowser("GarvaRio");
        return new TelnotorAuthClient(new RnIdentityOptions { Authority = servers.IdentityAuthority }, store,
            browser, NullLogger<TelnotorAuthClient>.Instance, browser.RedirectUri);
    }

    /// <summary>Signs <paramref name="user"/> in through <paramref name="auth"/>; the sign-in must succeed.</summary>
    public static async Task<LoginResult> LoginAsync(RunningStubServers servers, TelnotorAuthClient auth, StubUser user)
    {
        servers.Identity.SignInAs = user;
        // A browser that never comes back ends the sign-in here, not after its 5 minutes.
        var result = await auth.LoginAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
        Assert.False(result.IsError, result.Error);
        return result;
    }

    /// <summary>Tokens kept in memory; <see cref="Saved"/> is what the client saved last.</summary>
    public sealed class MemoryTokenStore : ITokenStore
    {
        public TokenBundle? Saved { get; private set; }
        public Task<TokenBundle?> LoadAsync(CancellationToken ct = default) => Task.FromResult(Saved);
        public Task SaveAsync(TokenBundle tokens, CancellationToken ct = default) { Saved = tokens; return Task.CompletedTask; }
        public Task ClearAsync(CancellationToken ct = default) { Saved = null; return Task.CompletedTask; }
    }
}
