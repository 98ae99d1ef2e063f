using GarvaRio.Core.Auth;
using GarvaRio.Core.Services;
using GarvaRio.Stubs.Servers;
using Telnotor.Common.enums;
using Telnotor.Common.Models;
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
        StubSignIn.UseFollowRedirectsBrowser();
        _servers = await StubServers.StartAsync(new StubServerOptions());
    }

    public async Task DisposeAsync() => await _servers.DisposeAsync();

    [Fact]
    public async Task SignIn_ThroughTheSystemBrowser_GivesTheUsersTokens()
    {
        var ben = _servers.Users.Users[1];
        var store = new StubSignIn.MemoryTokenStore();
        var auth = StubSignIn.NewClient(_servers, store);

        var result = await StubSignIn.LoginAsync(_servers, auth, ben);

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
        var ashaChat = new SignalRChatService(await StubSignIn.AsAsync(_servers, asha));
        var benChat = new SignalRChatService(await StubSignIn.AsAsync(_servers, ben));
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
        var gate = new PortalRegistrationGate(new PortalApiService(_servers.PortalApiUrl, await StubSignIn.AsAsync(_servers, chiara)));

        var unpaid = await gate.EvaluateAsync();
        Assert.False(unpaid.Allowed);
        Assert.Equal(PortalRegistrationGate.SubscriptionEndedMessage, unpaid.FailureMessage);

        _servers.Portal.MarkPaid(chiara.Id, "Business");
        var paid = await gate.EvaluateAsync();
        Assert.True(paid.Allowed);
        Assert.Equal(PortalAccessLevel.Full, paid.Status!.EffectiveAccessLevel);
    }
}
