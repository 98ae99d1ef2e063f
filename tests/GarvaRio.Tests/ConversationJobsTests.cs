using GarvaRio.Core.Services;
using GarvaRio.Core.ViewModels;
using GarvaRio.Stubs.Servers;
using GarvaRio.WPF.Services;
using Telnotor.Common.enums;
using Telnotor.Common.Models;
using Xunit;
using Fake = GarvaRio.Tests.SecurityAndCardsTests.Fake;

namespace GarvaRio.Tests;

/// <summary>
/// What people do inside a conversation, through the client's own services (SignalRChatService,
/// PollEventService, ConversationMuteService, MessageSearchViewModel, ProfilePreferencesService,
/// MeetingService) against the chat stand-in: cards, scheduled messages, pins, saved messages,
/// search, mutes, clearing, forwarding and read receipts.
/// </summary>
[Collection(StubServersCollection.Name)]
public sealed class ConversationJobsTests : StandInTests
{
    [Fact]
    public async Task APoll_MadeInTheGroup_IsVotedByAnother_AndTheCreatorSeesTheVote()
    {
        var (ashaChat, _) = await S.ConnectAsync(S.Asha);
        var (benChat, _) = await S.ConnectAsync(S.Ben);
        // Both users join the group so the poll created in it reaches Ben.
        await ashaChat.JoinGroupAsync(S.TeamId);
        await benChat.JoinGroupAsync(S.TeamId);
        // Subscribe before the poll is created so the first group message is the poll card.
        var arrived = StandIns.Next<ChatMessage>(h => benChat.GroupMessageReceived += (_, m) => h(m));

        var poll = await Cards(ashaChat, S.Asha).CreatePollAsync(S.TeamId, true, "Lunch?", new() { "Pizza", "Sushi" }, allowMultiple: false);
        var benCard = await arrived;
        Assert.Equal((poll.Id, MessageType.Poll), (benCard.Id, benCard.Type));

        var benCards = Cards(benChat, S.Ben);
        // Attaching Ben's card is what fills in its PollView. The vote waits until that view
        // exists.
        benCards.Attach(new[] { benCard });
        await StandIns.Until(benCard, () => benCard.PollView is not null);
        // The watch on the creator's card starts before the vote so the update cannot be missed.
        var seen = StandIns.Until(poll, () => poll.PollView?.Options.Single(o => o.Text == "Sushi").VotersText == S.Ben.DisplayName);
        await benCards.VoteAsync(benCard.PollView!.Options.Single(o => o.Text == "Sushi"));
        await seen;
        Assert.Equal(1, poll.PollView!.VoterCount);
    }

    [Fact]
    public async Task AnEventWithACall_IsAnswered_ItsCallIsOnTheGuestsCalendarToJoin_AndCancellingTheCallCancelsIt()
    {
        var (ashaChat, ashaTokens) = await S.ConnectAsync(S.Asha);
        var (benChat, benTokens) = await S.ConnectAsync(S.Ben);
        var arrived = StandIns.Next<ChatMessage>(h => benChat.MessageReceived += h);
        var start = DateTime.UtcNow.AddHours(1);

        var card = await Cards(ashaChat, S.Asha).CreateEventAsync(S.Ben.Id.ToString(), false, "Design review", "Screens",
            start, start.AddHours(1), "Room 2", withCall: true);
        var benCard = await arrived;
        var benCards = Cards(benChat, S.Ben);
        benCards.Attach(new[] { benCard });
        await StandIns.Until(benCard, () => benCard.EventView is not null);
        // The watch starts before the response is sent.
        var answered = StandIns.Until(card, () => card.EventView?.GoingNames == S.Ben.DisplayName);
        await benCards.RespondAsync(benCard, EventResponseKind.Going);
        await answered;

        var meetings = new MeetingService(benTokens);
        // The window runs from one hour before the start to three hours after, so it covers the
        // one-hour event.
        var entry = Assert.Single(await meetings.GetCalendarAsync(S.Ben.Id.ToString(), start.AddHours(-1), start.AddHours(3)));
        Assert.Equal((card.EventView!.CalendarEventId, "Design review"), (entry.EventId, entry.Title));
        var session = await meetings.GetMeetingSessionAsync(entry.EventId, S.Ben.Id.ToString());
        Assert.Equal((entry.RoomName, S.Ben.Id.ToString()), (session.RoomName, session.ParticipantIdentity));

        // The watch on Ben's card starts before the call is cancelled.
        var cancelled = StandIns.Until(benCard, () => benCard.EventView?.Cancelled == true);
        await new MeetingService(ashaTokens).CancelMeetingAsync(entry.EventId, S.Asha.Id.ToString());
        await cancelled;
    }

    [Fact]
    public async Task AScheduledMessage_GoesAtItsTime_AndACancelledOneNever()
    {
        var (ashaChat, _) = await S.ConnectAsync(S.Asha);
        var (benChat, _) = await S.ConnectAsync(S.Ben);
        var conversation = Direct(S.Asha, S.Ben);
        var arrived = StandIns.Next<ChatMessage>(h => benChat.MessageReceived += h);

        // The two messages are due 1 s and 1.5 s from now. The first is cancelled before its time,
        // so only the second can arrive.
        var dropped = await ashaChat.ScheduleMessageAsync(conversation, "Never mind", DateTime.UtcNow.AddSeconds(1));
        var kept = await ashaChat.ScheduleMessageAsync(conversation, "Stand-up in five", DateTime.UtcNow.AddSeconds(1.5));
        Assert.Equal(2, (await ashaChat.GetScheduledMessagesAsync(conversation))!.Count);
        Assert.True((await ashaChat.CancelScheduledMessageAsync(dropped!.Id!.Value))!.Ok);

        // The cancelled one was due first: the first to arrive is the other.
        var delivered = await arrived;
        Assert.Equal(("Stand-up in five", S.Asha.Id, conversation), (delivered.Content, delivered.SenderId, delivered.ConversationId));
        Assert.True(kept!.Ok);
        // Once the kept message has gone out, nothing remains scheduled.
        Assert.Empty((await ashaChat.GetScheduledMessagesAsync(conversation))!);
    }

    [Fact]
    public async Task AMessage_IsPinnedForBoth_SavedForOne_AndFoundBySearchPageByPage()
    {
        var (ashaChat, _) = await S.ConnectAsync(S.Asha);
        var (benChat, _) = await S.ConnectAsync(S.Ben);
        // The loop sends one more matching message than a page holds. With a page size of 20 that
        // is 21: 20 on the first page with more to come, then 1 more.
        for (int i = 0; i <= MessagesApi.SearchPageSize; i++)
            await benChat.SendDirectMessageAsync(S.Ben.Id.ToString(), S.Asha.Id.ToString(), $"Budget line {i}");
        // This message does not match the query, so the match count stays at page size plus one.
        await benChat.SendDirectMessageAsync(S.Ben.Id.ToString(), S.Asha.Id.ToString(), "Lunch?");
        var first = (await ashaChat.GetConversationHistoryAsync(S.Asha.Id.ToString(), S.Ben.Id.ToString(), false)).First();

        // The pin is watched from Ben's side because a pin applies to both people.
        var pinned = StandIns.Next<(string Conversation, List<PinnedMessage> Pins)>(h => benChat.PinsChanged += (c, p) => h((c, p)));
        Assert.True((await ashaChat.PinMessageAsync(first.Id))!.Ok);
        var (conversation, pins) = await pinned;
        var pin = Assert.Single(pins);
        Assert.Equal((first.ConversationId, first.Id, "Budget line 0", S.Asha.DisplayName), (conversation, pin.MessageId, pin.Preview, pin.PinnedByName));
        Assert.True((await ashaChat.SaveMessageAsync(first.Id))!.Ok);
        var saved = Assert.Single((await ashaChat.GetSavedMessagesAsync())!);
        // From Asha's side, the saved direct message is titled with Ben's name.
        Assert.Equal((first.Id, S.Ben.DisplayName, "Budget line 0"), (saved.MessageId, saved.ConversationTitle, saved.Preview));

        // The lower-case query is expected to match the "Budget line" messages.
        var search = new MessageSearchViewModel(ashaChat, Fake.InlineDispatcher()) { Query = "budget" };
        await search.SearchCommand.ExecuteAsync(null);
        Assert.Equal((MessagesApi.SearchPageSize, true), (search.Results.Count, search.HasMore));
        await search.MoreCommand.ExecuteAsync(null);
        // Distinct ids guard against the second page repeating hits from the first.
        Assert.Equal((MessagesApi.SearchPageSize + 1, false), (search.Results.Select(h => h.MessageId).Distinct().Count(), search.HasMore));
        Assert.All(search.Results, hit => Assert.Equal((S.Ben.Id.ToString(), S.Ben.DisplayName, S.Ben.DisplayName, true),
            (hit.TargetId, hit.ChatName, hit.SenderName, hit.Snippet.StartsWith("Budget line"))));
    }

    [Fact]
    public async Task AMute_MadeOnOneDevice_ReachesTheOtherDevice_AndMutesTheChatThereUntilItsEnd()
    {
        // Two connections for the same user stand for two devices.
        var (phone, _) = await S.ConnectAsync(S.Asha);
        var (desktop, _) = await S.ConnectAsync(S.Asha);
        var phoneMutes = new ConversationMuteService(phone);
        var desktopMutes = new ConversationMuteService(desktop);
        var heard = StandIns.Next<bool>(h => desktopMutes.Changed += () => h(true));

        await phoneMutes.MuteAsync(S.TeamId, isGroup: true, TimeSpan.FromHours(1));
        await heard;
        Assert.True(desktopMutes.IsMuted(S.TeamId, out var until) && until > DateTime.UtcNow);
    }

    [Fact]
    public async Task ClearingAChat_EmptiesItForTheOneWhoCleared_AndKeepsWhatArrivesAfterwards()
    {
        var (ashaChat, _) = await S.ConnectAsync(S.Asha);
        var (benChat, _) = await S.ConnectAsync(S.Ben);
        await benChat.SendDirectMessageAsync(S.Ben.Id.ToString(), S.Asha.Id.ToString(), "Old news");

        // The clear is made only on Asha's side.
        await ashaChat.ClearConversationAsync(S.Ben.Id.ToString(), isGroup: false);
        await benChat.SendDirectMessageAsync(S.Ben.Id.ToString(), S.Asha.Id.ToString(), "Fresh news");

        Assert.Equal("Fresh news", Assert.Single(await ashaChat.GetConversationHistoryAsync(S.Asha.Id.ToString(), S.Ben.Id.ToString(), false)).Content);
    }

    [Fact]
    public async Task AForwardedMessage_ReachesAGroupAndAPerson_AsTheForwardersCopy()
    {
        var (ashaChat, _) = await S.ConnectAsync(S.Asha);
        var (benChat, _) = await S.ConnectAsync(S.Ben);
        var (chiaraChat, _) = await S.ConnectAsync(S.Chiara);
        // Chiara joins the group so she receives the group copy as well as the direct one.
        await chiaraChat.JoinGroupAsync(S.TeamId);
        await benChat.SendDirectMessageAsync(S.Ben.Id.ToString(), S.Asha.Id.ToString(), "The plan");
        var original = Assert.Single(await ashaChat.GetConversationHistoryAsync(S.Asha.Id.ToString(), S.Ben.Id.ToString(), false));
        var inGroup = StandIns.Next<ChatMessage>(h => chiaraChat.GroupMessageReceived += (_, m) => h(m));
        var direct = StandIns.Next<ChatMessage>(h => chiaraChat.MessageReceived += h);

        // The "group:" prefix marks a group target. A bare id is a person.
        var results = await ashaChat.ForwardMessageAsync(original.Id, new[] { "group:" + S.TeamId, S.Chiara.Id.ToString() });

        Assert.All(results!, r => Assert.True(r.Ok, r.Error));
        foreach (var copy in new[] { await inGroup, await direct })
            Assert.Equal(("The plan", true, S.Asha.Id), (copy.Content, copy.IsForwarded, copy.SenderId));
    }

    [Fact]
    public async Task SeenBy_ShowsTheReader_WhoCanThenTurnReadReceiptsOff()
    {
        var (ashaChat, _) = await S.ConnectAsync(S.Asha);
        var (benChat, benTokens) = await S.ConnectAsync(S.Ben);
        await ashaChat.SendDirectMessageAsync(S.Asha.Id.ToString(), S.Ben.Id.ToString(), "Did you read this?");
        var message = Assert.Single(await benChat.GetConversationHistoryAsync(S.Ben.Id.ToString(), S.Asha.Id.ToString(), false));

        await benChat.MarkConversationReadAsync(message.ConversationId, message.Id);
        Assert.Equal(S.Ben.Id, Assert.Single((await ashaChat.GetSeenByAsync(message.Id))!.Seen).UserId);

        var preferences = new ProfilePreferencesService(benTokens);
        Assert.False(await preferences.SetReadReceiptsAsync(false));
        Assert.False(await preferences.GetReadReceiptsAsync());
    }

    /// <summary>
    /// The cards service gets a session holding only the user id, and a dispatcher that runs work
    /// on the calling thread.
    /// </summary>
    private static PollEventService Cards(SignalRChatService chat, StubUser user) =>
        new(chat, new UserSession { CurrentUserId = user.Id.ToString() }, Fake.InlineDispatcher());

    /// <summary>A direct conversation's id, made as the client makes it (ChatViewModel).</summary>
    internal static string Direct(StubUser a, StubUser b)
    {
        string x = a.Id.ToString(), y = b.Id.ToString();
        // The smaller id goes first, so both people get the same conversation id. For ids "b" and
        // "a", either argument order gives "a_b".
        return string.Compare(x, y) < 0 ? $"{x}_{y}" : $"{y}_{x}";
    }
}
