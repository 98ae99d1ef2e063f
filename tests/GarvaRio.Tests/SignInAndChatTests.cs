using GarvaRio.Core.Services;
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
public class SignInAndChatTests : StandInTests
{
    [Fact]
    public async Task SignIn_ThroughTheSystemBrowser_GivesTheUsersTokens()
    {
        var ben = S.Ben;
        var store = new StubSignIn.MemoryTokenStore();
        var auth = StubSignIn.NewClient(S.Servers, store);

        var result = await StubSignIn.LoginAsync(S.Servers, auth, ben);

        Assert.Equal(ben.Id.ToString(), result.User.FindFirst("sub")?.Value);
        Assert.Equal(ben.DisplayName, result.User.Identity?.Name);
        Assert.False(string.IsNullOrEmpty(result.RefreshToken));
        Assert.Equal(result.AccessToken, store.Saved?.AccessToken);
        // The provider serves the same access token that the login returned and the store saved.
        Assert.Equal(result.AccessToken, await auth.GetAccessTokenAsync());
    }

    [Fact]
    public async Task DirectMessage_WithAttachment_ReachesTheOtherSignedInUser()
    {
        var (asha, ben) = (S.Asha, S.Ben);
        var (ashaChat, _) = await S.ConnectAsync(asha);
        var (benChat, _) = await S.ConnectAsync(ben);
        // The handler is attached before anything is sent, so a push that arrives quickly is still
        // caught. The wait fails after StandIns.Bound.
        var received = StandIns.Next<ChatMessage>(h => benChat.MessageReceived += h);

        var file = Path.Combine(Path.GetTempPath(), $"notes-{Guid.NewGuid():N}.txt");
        await File.WriteAllTextAsync(file, "minutes of Monday");
        string serverId;
        // The temp file is deleted even if the upload throws. The download below still returns its
        // text, so the server keeps its own copy.
        try { serverId = await ashaChat.UploadAttachmentAsync(file); }
        finally { File.Delete(file); }

        // The id is chosen by the client. The asserts below show it comes back unchanged as the
        // message Id, both on the push and in the history.
        var clientId = Guid.NewGuid();
        await ashaChat.SendDirectMessageAsync(asha.Id.ToString(), ben.Id.ToString(), "Notes attached", MessageType.File,
            "notes.txt", serverId, clientMessageId: clientId);

        var message = await received;
        Assert.Equal((clientId, asha.Id, "Notes attached", ConversationJobsTests.Direct(asha, ben)),
            (message.Id, message.SenderId, message.Content, message.ConversationId));
        Assert.Equal("minutes of Monday", System.Text.Encoding.UTF8.GetString(await benChat.DownloadAttachmentAsync(message.AttachmentUrl!)));
        var media = Assert.Single(await ashaChat.GetSharedMediaAsync(message.ConversationId));
        Assert.Equal(("notes.txt", serverId), (media.AttachmentFileName, media.AttachmentUrl));

        var history = await benChat.GetConversationHistoryAsync(ben.Id.ToString(), asha.Id.ToString(), isGroup: false);
        Assert.Equal(clientId, Assert.Single(history).Id);
    }

    [Fact]
    public async Task RegistrationGate_RefusesTheUnpaidSeat_AndAllowsItOnceTheTestSwitchesItToPaid()
    {
        var chiara = S.Chiara;
        var gate = new PortalRegistrationGate(new PortalApiService(S.Servers.PortalApiUrl, await StubSignIn.AsAsync(S.Servers, chiara)));

        var unpaid = await gate.EvaluateAsync();
        Assert.False(unpaid.Allowed);
        Assert.Equal(PortalRegistrationGate.SubscriptionEndedMessage, unpaid.FailureMessage);

        // The same gate object is evaluated again, so the paid status must come from this second
        // call.
        S.Servers.Portal.MarkPaid(chiara.Id, "Business");
        var paid = await gate.EvaluateAsync();
        Assert.True(paid.Allowed);
        Assert.Equal(PortalAccessLevel.Full, paid.Status!.EffectiveAccessLevel);
    }
}
