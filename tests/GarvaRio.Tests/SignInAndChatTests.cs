using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Services;
using GarvaRio.Stubs.Servers;
using GarvaRio.WPF.Security;
using Microsoft.Extensions.Logging.Abstractions;
using Telnotor.Common.enums;
using Telnotor.Common.Models;
using Telnotor.Identity.Client;
using Telnotor.Identity.Client.Wpf;
using Xunit;

namespace GarvaRio.Tests;

/// <summary>
/// Sign-in through the client's own OIDC code and LoopbackSystemBrowser against the identity
/// stand-in, the system browser being stubs/browser/follow-redirects (BROWSER, which xdg-open
/// honours); then chat through SignalRChatService against the chat stand-in. The stand-ins run
/// in-process on free loopback ports.
/// </summary>
[Collection(StubServersCollection.Name)]
public class SignInAndChatTests : IAsyncLifetime
{
    private RunningStubServers _servers = null!;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("BROWSER", FollowRedirectsScript());
        _servers = await StubServers.StartAsync(new StubServerOptions());
    }

    public async Task DisposeAsync() => await _servers.DisposeAsync();

    [Fact]
    public async Task SignIn_ThroughTheSystemBrowser_GivesTheUsersTokens()
    {
        var ben = _servers.Users.Users[1];
        _servers.Identity.SignInAs = ben;
        var store = new MemoryTokenStore();
        var auth = NewAuthClient(store);

        var result = await auth.LoginAsync(Bounded());

        Assert.False(result.IsError, result.Error);
        Assert.Equal(ben.Id.ToString(), result.User.FindFirst("sub")?.Value);
        Assert.Equal(ben.DisplayName, result.User.Identity?.Name);
        Assert.False(string.IsNullOrEmpty(result.RefreshToken));
        Assert.Equal(result.AccessToken, store.Saved?.AccessToken);
        Assert.Equal(result.AccessToken, await auth.GetAccessTokenAsync());
    }

    [Fact]
    public async Task DirectMessage_WithAttachment_ReachesTheOtherSignedInUser()
    {
        var (asha, ben) = (_servers.Users.Users[0], _servers.Users.Users[1]);
        SignalRChatService.ApiBaseUrl = _servers.ApiBaseUrl;
        var ashaChat = new SignalRChatService(await SignInAsync(asha));
        var benChat = new SignalRChatService(await SignInAsync(ben));
        try
        {
            Assert.Equal(asha.Id.ToString(), await ashaChat.ConnectAsync(asha.Id.ToString()));
            Assert.Equal(ben.Id.ToString(), await benChat.ConnectAsync(ben.Id.ToString()));
            var received = new TaskCompletionSource<ChatMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            benChat.MessageReceived += m => received.TrySetResult(m);

            var file = Path.Combine(Path.GetTempPath(), $"notes-{Guid.NewGuid():N}.txt");
            await File.WriteAllTextAsync(file, "minutes of Monday");
            string serverId;
            try { serverId = await ashaChat.UploadAttachmentAsync(file); }
            finally { File.Delete(file); }

            var clientId = Guid.NewGuid();
            await ashaChat.SendDirectMessageAsync(asha.Id.ToString(), ben.Id.ToString(), "Notes attached", MessageType.File,
                "notes.txt", serverId, clientMessageId: clientId);

            var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            string[] pair = { asha.Id.ToString(), ben.Id.ToString() };
            Array.Sort(pair, string.CompareOrdinal);
            Assert.Equal((clientId, asha.Id, "Notes attached", string.Join("_", pair)),
                (message.Id, message.SenderId, message.Content, message.ConversationId));
            Assert.Equal("minutes of Monday", System.Text.Encoding.UTF8.GetString(await benChat.DownloadAttachmentAsync(message.AttachmentUrl!)));

            var history = await benChat.GetConversationHistoryAsync(ben.Id.ToString(), asha.Id.ToString(), isGroup: false);
            Assert.Equal(clientId, Assert.Single(history).Id);
        }
        finally
        {
            await ashaChat.DisconnectAsync();
            await benChat.DisconnectAsync();
        }
    }

    [Fact]
    public async Task RegistrationGate_RefusesTheUnpaidSeat_AndAllowsItOnceTheTestSwitchesItToPaid()
    {
        var chiara = _servers.Users.Users[2];
        var gate = new PortalRegistrationGate(new PortalApiService(_servers.PortalApiUrl, await SignInAsync(chiara), new NullLogger()));

        var unpaid = await gate.EvaluateAsync();
        Assert.False(unpaid.Allowed);
        Assert.Equal(PortalRegistrationGate.SubscriptionEndedMessage, unpaid.FailureMessage);

        _servers.Portal.MarkPaid(chiara.Id, "Business");
        var paid = await gate.EvaluateAsync();
        Assert.True(paid.Allowed);
        Assert.Equal(PortalAccessLevel.Full, paid.Status!.EffectiveAccessLevel);
    }

    private TelnotorAuthClient NewAuthClient(ITokenStore store)
    {
        var browser = new LoopbackSystemBrowser("GarvaRio");
        return new TelnotorAuthClient(new RnIdentityOptions { Authority = _servers.IdentityAuthority }, store, browser,
            NullLogger<TelnotorAuthClient>.Instance, browser.RedirectUri);
    }

    /// <summary>Signs the user in and hands out their tokens the way the apps do.</summary>
    private async Task<IAccessTokenProvider> SignInAsync(StubUser user)
    {
        _servers.Identity.SignInAs = user;
        var auth = NewAuthClient(new MemoryTokenStore());
        var result = await auth.LoginAsync(Bounded());
        Assert.False(result.IsError, result.Error);
        return new TelnotorAuthAccessTokenProvider(auth, new NullLogger());
    }

    /// <summary>A browser that never comes back ends the sign-in here, not after its 5 minutes.</summary>
    private static CancellationToken Bounded() => new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    private static string FollowRedirectsScript()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var script = Path.Combine(dir.FullName, "stubs", "browser", "follow-redirects");
            if (File.Exists(script)) return script;
        }
        throw new FileNotFoundException("stubs/browser/follow-redirects");
    }

    private sealed class MemoryTokenStore : ITokenStore
    {
        public TokenBundle? Saved { get; private set; }
        public Task<TokenBundle?> LoadAsync(CancellationToken ct = default) => Task.FromResult(Saved);
        public Task SaveAsync(TokenBundle tokens, CancellationToken ct = default) { Saved = tokens; return Task.CompletedTask; }
        public Task ClearAsync(CancellationToken ct = default) { Saved = null; return Task.CompletedTask; }
    }

    private sealed class NullLogger : ILoggerService
    {
        public void LogInformation(string message) { }
        public void LogWarning(string message) { }
        public void LogError(string message, Exception? ex = null) { }
    }
}
