// Stands in for the chat server's per-person conversation records: where each person cleared a
// conversation (or joined a group without its history), their mutes, the pins of each conversation and
// each person's saved messages, all in memory for the life of the program. Used by the hub methods of
// ChatHub.Conversations.cs and by the history, search and media answers.
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

/// <summary>The conversation records of the chat stand-in. Every member takes the one lock.</summary>
public sealed class ConversationStore
{
    private readonly object _gate = new();
    private readonly Dictionary<(string ConversationId, Guid UserId), DateTime> _visibleFrom = new();
    private readonly Dictionary<(Guid UserId, string TargetId), MutedConversation> _mutes = new();
    private readonly List<ConversationPin> _pins = new();
    private readonly List<SavedMessage> _saved = new();

    /// <summary>The time before which the conversation's messages are hidden from the user; null: none are.</summary>
    public DateTime? VisibleFrom(string conversationId, Guid userId)
    {
        lock (_gate) return _visibleFrom.TryGetValue((conversationId, userId), out var from) ? from : null;
    }

    /// <summary>Hides what the conversation holds before <paramref name="fromUtc"/> from the user.</summary>
    public void HideBefore(string conversationId, Guid userId, DateTime fromUtc)
    {
        lock (_gate) _visibleFrom[(conversationId, userId)] = fromUtc;
    }

    public bool IsVisible(ChatMessage message, Guid userId) =>
        VisibleFrom(message.ConversationId, userId) is not { } from || message.Timestamp > from;

    public void Mute(Guid userId, MutedConversation mute)
    {
        lock (_gate) _mutes[(userId, mute.TargetId)] = mute;
    }

    public bool Unmute(Guid userId, string targetId)
    {
        lock (_gate) return _mutes.Remove((userId, targetId));
    }

    /// <summary>The user's mutes still running at <paramref name="nowUtc"/>.</summary>
    public List<MutedConversation> Mutes(Guid userId, DateTime nowUtc)
    {
        lock (_gate)
            return _mutes.Where(m => m.Key.UserId == userId && (m.Value.MutedUntilUtc is not { } until || until > nowUtc))
                .Select(m => m.Value)
                .ToList();
    }

    /// <summary>Pins the message in its conversation; false when it is pinned already.</summary>
    public bool Pin(ChatMessage message, Guid byUserId)
    {
        lock (_gate)
        {
            if (_pins.Any(p => p.MessageId == message.Id)) return false;
            _pins.Add(new ConversationPin
            {
                Id = Guid.NewGuid(), ConversationId = message.ConversationId, MessageId = message.Id, PinnedByUserId = byUserId,
            });
            return true;
        }
    }

    public bool Unpin(Guid messageId)
    {
        lock (_gate) return _pins.RemoveAll(p => p.MessageId == messageId) > 0;
    }

    /// <summary>The conversation's pins, newest first.</summary>
    public List<ConversationPin> Pins(string conversationId)
    {
        lock (_gate)
            return _pins.Where(p => p.ConversationId == conversationId).OrderByDescending(p => p.PinnedAtUtc).ToList();
    }

    /// <summary>Saves the message for the user; false when it is saved already.</summary>
    public bool Save(Guid userId, Guid messageId)
    {
        lock (_gate)
        {
            if (_saved.Any(s => s.UserId == userId && s.MessageId == messageId)) return false;
            _saved.Add(new SavedMessage { UserId = userId, MessageId = messageId });
            return true;
        }
    }

    public bool Unsave(Guid userId, Guid messageId)
    {
        lock (_gate) return _saved.RemoveAll(s => s.UserId == userId && s.MessageId == messageId) > 0;
    }

    /// <summary>The user's saved messages, the latest saved first.</summary>
    public List<SavedMessage> Saved(Guid userId)
    {
        lock (_gate) return _saved.Where(s => s.UserId == userId).OrderByDescending(s => s.SavedAtUtc).ToList();
    }
}
