using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;
using GarvaRio.Stubs.Servers;
using GarvaRio.WPF.Security;
using Microsoft.Extensions.Logging.Abstractions;
using Telnotor.Identity.Client;
using Telnotor.Identity.Client.Wpf;
using Xunit;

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
        servers.Identity.SignInAs = user;
        var browser = new LoopbackSystemBrowser("GarvaRio");
        var auth = new TelnotorAuthClient(new RnIdentityOptions { Authority = servers.IdentityAuthority }, new MemoryTokenStore(),
            browser, NullLogger<TelnotorAuthClient>.Instance, browser.RedirectUri);
        // A browser that never comes back ends the sign-in here, not after its 5 minutes.
        var result = await auth.LoginAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
        Assert.False(result.IsError, result.Error);
        return new TelnotorAuthAccessTokenProvider(auth, new QuietLogger());
    }

    private sealed class MemoryTokenStore : ITokenStore
    {
        private TokenBundle? _saved;
        public Task<TokenBundle?> LoadAsync(CancellationToken ct = default) => Task.FromResult(_saved);
        public Task SaveAsync(TokenBundle tokens, CancellationToken ct = default) { _saved = tokens; return Task.CompletedTask; }
        public Task ClearAsync(CancellationToken ct = default) { _saved = null; return Task.CompletedTask; }
    }

    private sealed class QuietLogger : ILoggerService
    {
        public void LogInformation(string message) { }
        public void LogWarning(string message) { }
        public void LogError(string message, Exception? ex = null) { }
    }
}
