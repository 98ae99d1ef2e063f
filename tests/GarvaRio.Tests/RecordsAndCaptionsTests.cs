using GarvaRio.Core.Records;
using GarvaRio.Core.Services;
using Xunit;

namespace GarvaRio.Tests;

/// <summary>
/// The plan-bound features through the client's own clients (MeetingFilingClient, PortalApiService,
/// LiveCaptionClient) against the chat and portal stand-ins: refused while the billing stand-in answers
/// unpaid, and, once the test switches the seat to paid (FeaturesChanged reaches the user), a chat
/// window filed into the vault, found and linked.
/// </summary>
[Collection(StubServersCollection.Name)]
public sealed class RecordsAndCaptionsTests : StandInTests
{
    [Fact]
    public async Task AChatWindow_IsRefusedUnpaid_ThenFiledOnceThePlanChangeReachesTheUser_FoundInTheVault_AndLinked()
    {
        var (ashaChat, tokens) = await S.ConnectAsync(S.Asha);
        await ashaChat.SendDirectMessageAsync(S.Asha.Id.ToString(), S.Ben.Id.ToString(), "Contract terms agreed");
        var conversation = ConversationJobsTests.Direct(S.Asha, S.Ben);
        var filing = new MeetingFilingClient(tokens);
        var data = (await filing.GetContextAsync())!.MasterData;
        // Only a workspace with CanFile can take the filing.
        var workspace = data.Workspaces.Single(w => w.CanFile);
        var folder = data.Folders.First(f => f.WorkspaceId == workspace.Id);
        var (from, to) = (DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));

        // The seat starts unpaid, so the first attempt is refused with a reason naming the plan.
        var (refused, reason) = await filing.FileChatAsync(conversation, from, to, workspace.Id, folder.Id, null, "Internal");
        Assert.Null(refused);
        Assert.Contains("plan", reason);

        // The handler is attached before MarkPaid, so the change cannot slip past.
        var featuresChanged = StandIns.Next<bool>(h => ashaChat.FeaturesChanged += () => h(true));
        S.Servers.Portal.MarkPaid(S.Asha.Id, "Business");
        // Filing is retried only once the plan change has reached this client; an earlier retry
        // could still be refused.
        await featuresChanged;
        // Attached before filing, since the status change can arrive before FileChatAsync returns.
        var changed = StandIns.Next<FilingStatusChangedDto>(h => ashaChat.FilingStatusChanged += h);
        var (filed, error) = await filing.FileChatAsync(conversation, from, to, workspace.Id, folder.Id, null, "Internal");
        Assert.Null(error);
        Assert.Equal("Success", filed!.Status);
        Assert.Equal((filed.Id, "Success"), ((await changed).FilingId, (await changed).Status));
        Assert.Equal(filed.Id, Assert.Single(await filing.GetChatStatusAsync(conversation)).Id);

        var portal = new PortalApiService(S.Servers.PortalApiUrl, tokens);
        // The chat was with Ben, so searching his name finds the filed record.
        var hit = Assert.Single((await portal.SearchRecordsAsync(S.Ben.DisplayName))!);
        Assert.Equal(filed.RecordId, hit.RecordId);
        Assert.True(await portal.LinkRecordAsync(hit.RecordId, null, conversation));
    }

    [Fact]
    public async Task LiveCaptions_AreRefusedAsNotInThePlan_WhileTheSeatIsUnpaid()
    {
        var (_, tokens) = await S.ConnectAsync(S.Asha);
        await using var captions = new LiveCaptionClient(S.Servers.ApiBaseUrl, tokens);
        var failed = StandIns.Next<string>(h => captions.Failed += h);
        var notEntitled = StandIns.Next<bool>(h => captions.NotEntitled += () => h(true));

        // A refused start returns false and also raises both Failed and NotEntitled.
        Assert.False(await captions.StartAsync("en-IN"));
        Assert.Contains("plan does not include them", await failed);
        await notEntitled;
    }
}
