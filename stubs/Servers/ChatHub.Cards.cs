// Stands in for the chat server's poll and event cards on the hub ({ApiBaseUrl}/chathub), as the
// client's SignalRChatService and PollEventService call them; the records are in CardStore. A card is a
// ChatMessage of type Poll or Event, sent to the conversation like a normal message, its content the
// card's JSON as it was made; what it holds now is read with GetPolls / GetEvents and pushed on change.
//
//   CreatePoll(targetId, isGroup, question, options, allowMultiple) -> PollCreatedDto
//   VotePoll(messageId, optionIds) -> PollDto          the voter's whole selection; none takes the vote back
//   ClosePoll(messageId) -> PollDto                    the poll's creator only
//   GetPolls(messageIds) -> List<PollDto>              the polls among them the caller can see
//   CreateEvent(targetId, isGroup, title, description, startUtc, endUtc, location, withCall) -> EventCreatedDto
//                                                      withCall books its call as a calendar meeting (MeetingStore)
//   RespondEvent(messageId, response) -> ChatEventDto
//   EditEvent(messageId, title, description, startUtc, endUtc, location) / CancelEvent(messageId) -> ChatEventDto
//                                                      the organiser only; the call's meeting moves or is cancelled with it
//   GetEvents(messageIds) -> List<ChatEventDto>
// Every change goes to the conversation as PollUpdated(PollDto) / EventUpdated(ChatEventDto).
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Telnotor.Common.enums;
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

public sealed partial class ChatHub
{
    private static readonly JsonSerializerOptions CardJson = new(JsonSerializerDefaults.Web);

    private CardStore Cards => Context.GetHttpContext()!.RequestServices.GetRequiredService<CardStore>();
    private MeetingStore Meetings => Context.GetHttpContext()!.RequestServices.GetRequiredService<MeetingStore>();

    #region Polls

    public async Task<PollCreatedDto> CreatePoll(string targetId, bool isGroup, string question, List<string> options, bool allowMultiple)
    {
        var me = Me;
        var conversationId = PostableConversation(targetId, isGroup, me);
        question = question?.Trim() ?? string.Empty;
        var choices = options.Select(o => o?.Trim() ?? string.Empty).Where(o => o.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (question.Length == 0) throw new HubException("Ask a question.");
        if (choices.Count < 2) throw new HubException("A poll needs at least two different options.");

        var message = NewMessage(_store, me, conversationId, string.Empty, MessageType.Poll, null, null, null, null);
        var poll = Cards.AddPoll(message.Id, me.Id, question, choices, allowMultiple);
        message.Content = JsonSerializer.Serialize(poll, CardJson);
        _store.Add(message);
        await DeliverAsync(Clients, _store, message, Context.ConnectionId);
        return new PollCreatedDto(message, poll);
    }

    public async Task<PollDto> VotePoll(Guid messageId, List<Guid> optionIds)
    {
        var me = Me;
        var message = VisibleMessage(messageId, me);
        var poll = Cards.Vote(message.Id, me.Id, optionIds ?? new List<Guid>());
        await Audience(message.ConversationId).SendAsync("PollUpdated", poll);
        return poll;
    }

    public async Task<PollDto> ClosePoll(Guid messageId)
    {
        var me = Me;
        var message = VisibleMessage(messageId, me);
        var poll = Cards.Close(message.Id, me.Id);
        await Audience(message.ConversationId).SendAsync("PollUpdated", poll);
        return poll;
    }

    public List<PollDto> GetPolls(List<Guid> messageIds)
    {
        var me = Me;
        return messageIds.Where(id => _store.Find(id) is { } m && IsInConversation(m.ConversationId, me))
            .Select(Cards.FindPoll).OfType<PollDto>().ToList();
    }

    #endregion

    #region Events

    public async Task<EventCreatedDto> CreateEvent(string targetId, bool isGroup, string title, string? description,
        DateTime startUtc, DateTime endUtc, string? location, bool withCall)
    {
        var me = Me;
        var conversationId = PostableConversation(targetId, isGroup, me);
        (title, var start, var end) = CheckedEvent(title, startUtc, endUtc);

        var message = NewMessage(_store, me, conversationId, string.Empty, MessageType.Event, null, null, null, null);
        MeetingStore.Meeting? call = null;
        if (withCall)
        {
            lock (Meetings.Gate)
            {
                call = new MeetingStore.Meeting
                {
                    EventId = Meetings.NextId(), EventMessageId = message.Id, OrganizerId = me.Id, OrganizerName = me.DisplayName,
                    ConversationId = conversationId,
                    Attendees = PeopleOf(conversationId, _users).Where(p => p != me.Id).ToHashSet(),
                    Title = title, Description = description, StartUtc = start, EndUtc = end,
                };
                Meetings.Add(call);
            }
        }
        var ev = Cards.AddEvent(message.Id, conversationId, me.Id, title, description, start, end, location, call);
        message.Content = JsonSerializer.Serialize(ev, CardJson);
        _store.Add(message);
        await DeliverAsync(Clients, _store, message, Context.ConnectionId);
        return new EventCreatedDto(message, ev);
    }

    public async Task<ChatEventDto> RespondEvent(Guid messageId, EventResponseKind response)
    {
        var me = Me;
        var message = VisibleMessage(messageId, me);
        if (!Enum.IsDefined(response)) throw new HubException("Unknown answer.");
        var ev = Cards.Respond(message.Id, me.Id, response);
        await Audience(message.ConversationId).SendAsync("EventUpdated", ev);
        return ev;
    }

    public async Task<ChatEventDto> EditEvent(Guid messageId, string title, string? description, DateTime startUtc, DateTime endUtc,
        string? location)
    {
        var me = Me;
        var message = VisibleMessage(messageId, me);
        var (checkedTitle, start, end) = CheckedEvent(title, startUtc, endUtc);
        var ev = Cards.Edit(message.Id, me.Id, checkedTitle, description, start, end, location);
        lock (Meetings.Gate)
        {
            if (ev.CalendarEventId is { } id && Meetings.Find(id) is { } call)
            {
                (call.Title, call.Description) = (ev.Title, ev.Description);
                Meetings.Reschedule(call, start, end);
            }
        }
        await Audience(message.ConversationId).SendAsync("EventUpdated", ev);
        return ev;
    }

    public async Task<ChatEventDto> CancelEvent(Guid messageId)
    {
        var me = Me;
        var message = VisibleMessage(messageId, me);
        var ev = Cards.Cancel(message.Id, me.Id);
        lock (Meetings.Gate)
        {
            if (ev.CalendarEventId is { } id && Meetings.Find(id) is { } call) Meetings.Cancel(call);
        }
        await Audience(message.ConversationId).SendAsync("EventUpdated", ev);
        return ev;
    }

    public List<ChatEventDto> GetEvents(List<Guid> messageIds)
    {
        var me = Me;
        return messageIds.Where(id => _store.Find(id) is { } m && IsInConversation(m.ConversationId, me))
            .Select(Cards.FindEvent).OfType<ChatEventDto>().ToList();
    }

    private static (string Title, DateTime StartUtc, DateTime EndUtc) CheckedEvent(string title, DateTime startUtc, DateTime endUtc)
    {
        title = title?.Trim() ?? string.Empty;
        if (title.Length == 0) throw new HubException("Give the event a title.");
        var (start, end) = (AsUtc(startUtc), AsUtc(endUtc));
        if (end <= start) throw new HubException("The event must end after it starts.");
        return (title, start, end);
    }

    #endregion

    #region Card helpers

    /// <summary>The conversation the caller may post a card in; throws when there is none.</summary>
    private string PostableConversation(string targetId, bool isGroup, StubUser me)
    {
        var conversationId = ConversationOf(targetId, isGroup, me);
        if (isGroup && !MemberGroup(targetId, me).CanPost(me.Id))
            throw new HubException("Only the channel's owner can post in an announcement channel.");
        return conversationId;
    }

    /// <summary>The people of a conversation: both of a direct chat, or the group's members.</summary>
    internal static IEnumerable<Guid> PeopleOf(string conversationId, UserDirectory users) =>
        ChatStore.DirectParticipants(conversationId) is { } pair
            ? new[] { pair.Item1, pair.Item2 }.Distinct()
            : users.FindGroup(conversationId)?.Members ?? Enumerable.Empty<Guid>();

    /// <summary>A time the client meant as UTC: a local one converted, one of no kind taken as UTC.</summary>
    internal static DateTime AsUtc(DateTime time) => time.Kind switch
    {
        DateTimeKind.Local => time.ToUniversalTime(),
        DateTimeKind.Unspecified => DateTime.SpecifyKind(time, DateTimeKind.Utc),
        _ => time,
    };

    #endregion
}
