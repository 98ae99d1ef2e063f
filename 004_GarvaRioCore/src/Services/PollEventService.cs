using Microsoft.AspNetCore.SignalR;
using Telnotor.Common.Models;
using GarvaRio.Core.Interfaces;
using Serilog;

namespace GarvaRio.Core.Services;

/// <summary>
/// Poll and event cards in chat: creates them and carries out votes, responses, edits, closing
/// and cancelling, all through <see cref="IChatService"/>, and keeps each card's view
/// (<see cref="ChatMessage.PollView"/>, <see cref="ChatMessage.EventView"/>) current.
///
/// <para>
/// Cards are known once <see cref="Attach"/>ed (or created here). Their views are fetched in one
/// batch (<see cref="IChatService.GetPollsAsync"/>, <see cref="IChatService.GetEventsAsync"/>),
/// replaced by every <see cref="IChatService.PollUpdated"/> / <see cref="IChatService.EventUpdated"/>
/// push and by each action's answer, and fetched again after a reconnect, when pushes may have
/// been missed. Views are set on the UI thread.
/// </para>
/// <para>
/// The actions throw on failure, including a server that answers nothing; the caller shows
/// <see cref="FriendlyError"/>.
/// </para>
/// </summary>
public sealed class PollEventService
{
    private readonly IChatService _chat;
    private readonly IUserSession _session;
    private readonly IDispatcherService _dispatcher;
    private readonly object _lock = new();
    /// <summary>Card messages by id; a message loaded again replaces the older instance.</summary>
    private readonly Dictionary<Guid, ChatMessage> _cards = new();

    public PollEventService(IChatService chat, IUserSession session, IDispatcherService dispatcher)
    {
        _chat = chat;
        _session = session;
        _dispatcher = dispatcher;
        _chat.PollUpdated += dto => Show(Find(dto.MessageId), dto);
        _chat.EventUpdated += dto => Show(Find(dto.MessageId), dto);
        _chat.Reconnected += () =>
        {
            List<ChatMessage> known;
            lock (_lock)
                known = _cards.Values.ToList();
            _ = RefreshAsync(known);
        };
    }

    /// <summary>
    /// What to tell the user: the server's own reason when it refused the action (a
    /// <see cref="HubException"/> it raised on purpose), <paramref name="fallback"/> for anything
    /// else, whose cause stays in the log.
    /// </summary>
    public static string FriendlyError(Exception ex, string fallback)
    {
        if (ex is HubException && OutboxFailure.IsPermanent(ex)
            && ex.Message.Contains("HubException: ", StringComparison.Ordinal))
        {
            var reason = OutboxFailure.Reason(ex);
            if (reason.Length > 0) return reason;
        }
        return fallback;
    }

    /// <summary>
    /// Follows the poll and event cards among <paramref name="messages"/> and fetches the views of
    /// those that have none yet.
    /// </summary>
    public void Attach(IEnumerable<ChatMessage> messages)
    {
        var unseen = new List<ChatMessage>();
        lock (_lock)
        {
            foreach (var message in messages.Where(m => m.IsCard))
            {
                _cards[message.Id] = message;
                if (message.PollView == null && message.EventView == null) unseen.Add(message);
            }
        }
        if (unseen.Count > 0) _ = RefreshAsync(unseen);
    }

    public async Task<ChatMessage> CreatePollAsync(string targetId, bool isGroup, string question,
        List<string> options, bool allowMultiple)
    {
        var created = await _chat.CreatePollAsync(targetId, isGroup, question, options, allowMultiple)
                      ?? throw NoAnswer();
        Follow(created.Message);
        Show(created.Message, created.Poll);
        return created.Message;
    }

    public async Task<ChatMessage> CreateEventAsync(string targetId, bool isGroup, string title,
        string description, DateTime startUtc, DateTime endUtc, string location, bool withCall)
    {
        var created = await _chat.CreateEventAsync(targetId, isGroup, title, description, startUtc, endUtc,
                          location, withCall)
                      ?? throw NoAnswer();
        Follow(created.Message);
        Show(created.Message, created.Event);
        return created.Message;
    }

    public async Task EditEventAsync(ChatMessage message, string title, string description,
        DateTime startUtc, DateTime endUtc, string location)
        => Show(message, await _chat.EditEventAsync(message.Id, title, description, startUtc, endUtc, location)
                         ?? throw NoAnswer());

    public async Task ClosePollAsync(ChatMessage message)
        => Show(message, await _chat.ClosePollAsync(message.Id) ?? throw NoAnswer());

    public async Task RespondAsync(ChatMessage message, EventResponseKind response)
        => Show(message, await _chat.RespondEventAsync(message.Id, response) ?? throw NoAnswer());

    public async Task CancelEventAsync(ChatMessage message)
        => Show(message, await _chat.CancelEventAsync(message.Id) ?? throw NoAnswer());

    /// <summary>
    /// A tap on <paramref name="option"/>: sends the whole selection the poll should hold after it
    /// (<see cref="PollView.ChoicesAfterTapping"/>), so a tap on a chosen option takes it back.
    /// </summary>
    public async Task VoteAsync(PollOptionView option)
    {
        var message = Find(option.MessageId);
        var poll = message?.PollView ?? throw new InvalidOperationException("The poll is not loaded.");
        var dto = await _chat.VotePollAsync(option.MessageId, poll.ChoicesAfterTapping(option.OptionId))
                  ?? throw NoAnswer();
        Show(message, dto);
    }

    private string Me => _session.CurrentUserId ?? string.Empty;

    private static InvalidOperationException NoAnswer() => new("The server gave no answer.");

    private ChatMessage? Find(Guid messageId)
    {
        lock (_lock)
            return _cards.GetValueOrDefault(messageId);
    }

    private void Follow(ChatMessage message)
    {
        lock (_lock)
            _cards[message.Id] = message;
    }

    private void Show(ChatMessage? message, PollDto dto)
    {
        if (message == null) return;
        var view = PollView.From(dto, Me);
        _dispatcher.Invoke(() => message.PollView = view);
    }

    private void Show(ChatMessage? message, ChatEventDto dto)
    {
        if (message == null) return;
        var view = EventView.From(dto, Me);
        _dispatcher.Invoke(() => message.EventView = view);
    }

    /// <summary>Fetches the views of <paramref name="cards"/>; a failed fetch leaves them as they are.</summary>
    private async Task RefreshAsync(IReadOnlyCollection<ChatMessage> cards)
    {
        try
        {
            var pollIds = cards.Where(m => m.IsPoll).Select(m => m.Id).ToList();
            var eventIds = cards.Where(m => m.IsEvent).Select(m => m.Id).ToList();
            if (pollIds.Count > 0 && await _chat.GetPollsAsync(pollIds) is { } polls)
                foreach (var poll in polls) Show(Find(poll.MessageId), poll);
            if (eventIds.Count > 0 && await _chat.GetEventsAsync(eventIds) is { } events)
                foreach (var ev in events) Show(Find(ev.MessageId), ev);
        }
        catch (Exception ex)
        {
            Log.Information("[Polls/Events] refreshing cards failed: {Type}", ex.GetType().Name);
        }
    }
}
