using GarvaRio.Core.ViewModels;
using Telnotor.Common.enums;
using Telnotor.Common.Models;
using Xunit;

namespace GarvaRio.Tests;

/// <summary>
/// Groups, channels and what people show of themselves, through SignalRChatService and
/// ChannelsViewModel against the chat stand-in.
/// </summary>
[Collection(StubServersCollection.Name)]
public sealed class GroupsAndPresenceTests : StandInTests
{
    [Fact]
    public async Task AGroup_ReachesItsMembers_ANewMemberWithoutHistorySeesOnlyWhatFollows_AndIsRemoved()
    {
        var (ashaChat, _) = await S.ConnectAsync(S.Asha);
        var (benChat, _) = await S.ConnectAsync(S.Ben);
        var (chiaraChat, _) = await S.ConnectAsync(S.Chiara);
        // The handler is attached before the group is created, so a notification that arrives
        // while CreateGroupAsync is still awaiting is not missed.
        var benHears = StandIns.Next<ChatUser>(h => benChat.GroupCreated += h);

        // Chiara is not named here; she only hears of the group when she is added below.
        var group = await ashaChat.CreateGroupAsync("Launch", S.Asha.Id.ToString(), new() { S.Ben.Id.ToString() });
        Assert.Equal((group.Id, "Launch", true), ((await benHears).Id, group.DisplayName, group.IsGroup));
        await benChat.JoinGroupAsync(group.StringId);
        await ashaChat.SendGroupMessageAsync(S.Asha.Id.ToString(), group.StringId, "Before Chiara");

        var added = StandIns.Next<(string Group, ChatUser User)>(h => benChat.MemberAdded += (g, u) => h((g, u)));
        var chiaraHears = StandIns.Next<ChatUser>(h => chiaraChat.GroupCreated += h);
        // canSeeHistory: false is what makes the single-message check below hold; "Before Chiara"
        // must stay hidden from her.
        Assert.True(await ashaChat.AddMemberToGroupAsync(group.StringId, S.Chiara.Id.ToString(), canSeeHistory: false));
        Assert.Equal((group.StringId, S.Chiara.Id), ((await added).Group, (await added).User.Id));
        Assert.Equal(group.Id, (await chiaraHears).Id);
        await ashaChat.SendGroupMessageAsync(S.Asha.Id.ToString(), group.StringId, "Welcome, Chiara");
        // Assert.Single fails if "Before Chiara" leaked into her history, so this one line checks
        // both the new message and the hidden old one.
        Assert.Equal("Welcome, Chiara",
            Assert.Single(await chiaraChat.GetConversationHistoryAsync(S.Chiara.Id.ToString(), group.StringId, true)).Content);
        // Three members: Asha, Ben and Chiara.
        Assert.Equal(3, (await benChat.GetGroupMembersAsync(group.StringId)).Count);

        var removed = StandIns.Next<(string Group, string User)>(h => chiaraChat.MemberRemoved += (g, u) => h((g, u)));
        // Ben did not create the group, yet his removal succeeds.
        Assert.True(await benChat.RemoveMemberFromGroupAsync(group.StringId, S.Chiara.Id.ToString()));
        Assert.Equal((group.StringId, S.Chiara.Id.ToString()), await removed);
        // Back to two members: Asha and Ben.
        Assert.Equal(2, (await ashaChat.GetGroupMembersAsync(group.StringId)).Count);
    }

    [Fact]
    public async Task AnAnnouncementChannel_IsJoinedFromTheList_AndItsOwnersPostReachesTheMemberWhoJoined()
    {
        var (ashaChat, _) = await S.ConnectAsync(S.Asha);
        var (benChat, _) = await S.ConnectAsync(S.Ben);
        var ashaChannels = new ChannelsViewModel(ashaChat) { NewName = " # news ", NewIsAnnouncement = true };
        await ashaChannels.CreateCommand.ExecuteAsync(null);
        var created = Assert.Single(ashaChannels.Channels);
        Assert.Equal(("news", true, true), (created.Name, created.IsMember, created.IsAnnouncement));

        var benChannels = new ChannelsViewModel(benChat);
        await benChannels.LoadAsync();
        Assert.False(Assert.Single(benChannels.Channels).IsMember);
        await benChannels.JoinCommand.ExecuteAsync(benChannels.Channels[0]);
        Assert.Equal((true, 2), (benChannels.Channels[0].IsMember, benChannels.Channels[0].MemberCount));

        await benChat.JoinGroupAsync(created.Id.ToString());
        var got = StandIns.Next<ChatMessage>(h => benChat.GroupMessageReceived += (_, m) => h(m));
        await ashaChat.SendGroupMessageAsync(S.Asha.Id.ToString(), created.Id.ToString(), "Release on Friday");
        Assert.Equal("Release on Friday", (await got).Content);
    }

    [Fact]
    public async Task StatusStatusMessageAndPhotoChanges_ReachAnotherUser_AndLeavingShowsOffline()
    {
        var (ashaChat, _) = await S.ConnectAsync(S.Asha);
        var (benChat, _) = await S.ConnectAsync(S.Ben);
        var ben = S.Ben.Id.ToString();
        var busy = StandIns.Next<(string User, string Status)>(h => ashaChat.UserStatusChanged += (u, s) => h((u, s)), v => v == (ben, "Busy"));
        await benChat.ChangeStatusAsync(ben, "Busy");
        await busy;

        var message = StandIns.Next<(string User, string Text)>(h => ashaChat.StatusMessageChanged += (u, m, _) => h((u, m)));
        await benChat.ChangeStatusMessageAsync(ben, "In the lab", DateTime.UtcNow.AddHours(2));
        Assert.Equal((ben, "In the lab"), await message);
        var benRow = (await ashaChat.GetAllUsersAsync(S.Asha.Id.ToString())).Single(u => u.StringId == ben);
        Assert.Equal((UserStatus.Busy, "In the lab"), (benRow.Status, benRow.StatusMessage));

        var photo = StandIns.Next<string>(h => ashaChat.ProfilePictureUpdated += (u, _) => h(u));
        Assert.True(await benChat.UpdateProfilePictureAsync(ben));
        Assert.Equal(ben, await photo);

        var offline = StandIns.Next<(string User, string Status)>(h => ashaChat.UserStatusChanged += (u, s) => h((u, s)), v => v == (ben, "Offline"));
        await benChat.DisconnectAsync();
        await offline;
    }
}
