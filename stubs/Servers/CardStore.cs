// Stands in for the chat server's poll and event records: each card message's poll (options, who chose
// what, open or closed) or event (when, where, its call, who answers what, cancelled), in memory for the
// life of the program. Used by the hub's card methods (ChatHub.Cards.cs). A refusal is a HubException,
// whose text the client shows.
using Microsoft.AspNetCore.SignalR;
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

/// <summary>The polls and events of the chat stand-in by card message id. Every member takes the one lock.</summary>
public sealed class CardStore
{
    private sealed class Poll
    {
        public required Guid MessageId { get; init; }
        public required Guid CreatorId { get; init; }
        public required string Question { get; init; }
        public required bool AllowMultiple { get; init; }
        public required List<(Guid Id, string Text)> Options { get; init; }
        public bool Closed { get; set; }
        /// <summary>Each voter's choices, in the order they first voted.</summary>
        public List<(Guid UserId, List<Guid> Choices)> Votes { get; } = new();
    }

    private sealed class ChatEvent
    {
        public required Guid MessageId { get; init; }
        public required string ConversationId { get; init; }
        public required Guid CreatorId { get; init; }
        public required string Title { get; set; }
        public string? Description { get; set; }
        public DateTime StartUtc { get; set; }
        public DateTime EndUtc { get; set; }
        public string? Location { get; set; }
        public string? RoomName { get; init; }
        public long? CalendarEventId { get; init; }
        public bool Cancelled { get; set; }
        /// <summary>Each person's answer, in the order they first answered.</summary>
        public List<(Guid UserId, EventResponseKind Response)> Responses { get; } = new();
    }

    private readonly UserDirectory _users;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, Poll> _polls = new();
    private readonly Dictionary<Guid, ChatEvent> _events = new();

    public CardStore(UserDirectory users) => _users = users;

    /// <summary>A new open poll on the card <paramref name="messageId"/>.</summary>
    public PollDto AddPoll(Guid messageId, Guid creatorId, string question, IEnumerable<string> options, bool allowMultiple)
    {
        var poll = new Poll
        {
            MessageId = messageId, CreatorId = creatorId, Question = question, AllowMultiple = allowMultiple,
            Options = options.Select(o => (Guid.NewGuid(), o)).ToList(),
        };
        lock (_gate)
        {
            _polls[messageId] = poll;
            return ToDto(poll);
        }
    }

    /// <summary>Makes <paramref name="choices"/> the voter's whole selection; none takes their vote back.</summary>
    public PollDto Vote(Guid messageId, Guid userId, List<Guid> choices)
    {
        lock (_gate)
        {
            var poll = _polls.GetValueOrDefault(messageId) ?? throw new HubException("Unknown poll.");
            if (poll.Closed) throw new HubException("This poll is closed.");
            choices = choices.Distinct().ToList();
            if (choices.Any(c => poll.Options.All(o => o.Id != c))) throw new HubException("That is not an option of this poll.");
            if (choices.Count > 1 && !poll.AllowMultiple) throw new HubException("This poll takes one choice.");
            int at = poll.Votes.FindIndex(v => v.UserId == userId);
            if (choices.Count == 0) { if (at >= 0) poll.Votes.RemoveAt(at); }
            else if (at >= 0) poll.Votes[at] = (userId, choices);
            else poll.Votes.Add((userId, choices));
            return ToDto(poll);
        }
    }

    public PollDto Close(Guid messageId, Guid userId)
    {
        lock (_gate)
        {
            var poll = _polls.GetValueOrDefault(messageId) ?? throw new HubException("Unknown poll.");
            if (poll.CreatorId != userId) throw new HubException("Only the person who made the poll can close it.");
            poll.Closed = true;
            return ToDto(poll);
        }
    }

    public PollDto? FindPoll(Guid messageId)
    {
        lock (_gate) return _polls.TryGetValue(messageId, out var poll) ? ToDto(poll) : null;
    }

    /// <summary>A new event on the card <paramref name="messageId"/>; its call, when it has one, is the calendar meeting given.</summary>
    public ChatEventDto AddEvent(Guid messageId, string conversationId, Guid creatorId, string title, string? description,
        DateTime startUtc, DateTime endUtc, string? location, MeetingStore.Meeting? call)
    {
        var ev = new ChatEvent
        {
            MessageId = messageId, ConversationId = conversationId, CreatorId = creatorId, Title = title, Description = description,
            StartUtc = startUtc, EndUtc = endUtc, Location = location, RoomName = call?.RoomName, CalendarEventId = call?.EventId,
        };
        lock (_gate)
        {
            _events[messageId] = ev;
            return ToDto(ev);
        }
    }

    /// <summary>Records the person's answer; refused once the event is cancelled or over.</summary>
    public ChatEventDto Respond(Guid messageId, Guid userId, EventResponseKind response)
    {
        lock (_gate)
        {
            var ev = OpenEvent(messageId);
            int at = ev.Responses.FindIndex(r => r.UserId == userId);
            if (at >= 0) ev.Responses[at] = (userId, response);
            else ev.Responses.Add((userId, response));
            return ToDto(ev);
        }
    }

    /// <summary>Changes what the event says (organiser only, while it is open).</summary>
    public ChatEventDto Edit(Guid messageId, Guid userId, string title, string? description, DateTime startUtc, DateTime endUtc,
        string? location)
    {
        lock (_gate)
        {
            var ev = ManagedEvent(messageId, userId);
            (ev.Title, ev.Description, ev.StartUtc, ev.EndUtc, ev.Location) = (title, description, startUtc, endUtc, location);
            return ToDto(ev);
        }
    }

    /// <summary>Cancels the event (organiser only, while it is open).</summary>
    public ChatEventDto Cancel(Guid messageId, Guid userId)
    {
        lock (_gate)
        {
            var ev = ManagedEvent(messageId, userId);
            ev.Cancelled = true;
            return ToDto(ev);
        }
    }

    public ChatEventDto? FindEvent(Guid messageId)
    {
        lock (_gate) return _events.TryGetValue(messageId, out var ev) ? ToDto(ev) : null;
    }

    private ChatEvent OpenEvent(Guid messageId)
    {
        var ev = _events.GetValueOrDefault(messageId) ?? throw new HubException("Unknown event.");
        if (ev.Cancelled) throw new HubException("This event was cancelled.");
        if (ev.EndUtc <= DateTime.UtcNow) throw new HubException("This event has ended.");
        return ev;
    }

    private ChatEvent ManagedEvent(Guid messageId, Guid userId)
    {
        var ev = OpenEvent(messageId);
        return ev.CreatorId == userId ? ev : throw new HubException("Only the organiser can change this event.");
    }

    private PollDto ToDto(Poll poll) => new(
        poll.MessageId, poll.CreatorId.ToString(), poll.Question, poll.AllowMultiple, poll.Closed,
        poll.Options.Select(o => new PollOptionDto(o.Id, o.Text,
            poll.Votes.Where(v => v.Choices.Contains(o.Id)).Select(v => Person(v.UserId)).ToList())).ToList());

    private ChatEventDto ToDto(ChatEvent ev) => new(
        ev.MessageId, ev.ConversationId, ev.CreatorId.ToString(), ev.Title, ev.Description, ev.StartUtc, ev.EndUtc,
        ev.Location, ev.RoomName, ev.CalendarEventId, ev.Cancelled,
        ev.Responses.Select(r => new EventResponseDto(r.UserId.ToString(), Person(r.UserId).Name, r.Response)).ToList());

    private PersonDto Person(Guid userId) => new(userId.ToString(), _users.Find(userId.ToString())?.DisplayName ?? string.Empty);
}
