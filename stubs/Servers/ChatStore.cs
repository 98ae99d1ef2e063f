// Stands in for the chat server's database: messages, attachments, read marks and who is connected,
// all in memory for the life of the program. Used by the hub (ChatHub*.cs) and the chat routes.
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

/// <summary>The chat stand-in's in-memory store. Every member takes the one lock.</summary>
public sealed class ChatStore
{
    /// <summary>An uploaded attachment, kept under its server id (guid[.ext]).</summary>
    public sealed record StoredFile(byte[] Bytes, string FileName, string ContentType);

    private readonly object _gate = new();
    private readonly Dictionary<Guid, ChatMessage> _messages = new();
    private readonly Dictionary<string, StoredFile> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, HashSet<string>> _connections = new();
    private readonly Dictionary<(string ConversationId, Guid UserId), (DateTime UpTo, DateTime At)> _readUpTo = new();

    /// <summary>
    /// The conversation id of a direct chat: "{smaller}_{larger}" of the lowercase ids, compared as
    /// the client compares them (ChatViewModel).
    /// </summary>
    public static string DirectConversationId(Guid a, Guid b)
    {
        string x = a.ToString(), y = b.ToString();
        return string.Compare(x, y) < 0 ? $"{x}_{y}" : $"{y}_{x}";
    }

    /// <summary>The two user ids of a direct conversation id, or null for a group id.</summary>
    public static (Guid, Guid)? DirectParticipants(string conversationId)
    {
        var parts = conversationId.Split('_');
        return parts.Length == 2 && Guid.TryParse(parts[0], out var a) && Guid.TryParse(parts[1], out var b) ? (a, b) : null;
    }

    /// <summary>Stores the message; false when one with the same id is already stored (a resend).</summary>
    public bool Add(ChatMessage message)
    {
        lock (_gate) return _messages.TryAdd(message.Id, message);
    }

    public ChatMessage? Find(Guid messageId)
    {
        lock (_gate) return _messages.GetValueOrDefault(messageId);
    }

    /// <summary>The conversation's messages, oldest first, after <paramref name="sinceUtc"/> when given.</summary>
    public List<ChatMessage> History(string conversationId, DateTime? sinceUtc)
    {
        lock (_gate)
            return _messages.Values
                .Where(m => m.ConversationId == conversationId && (sinceUtc is null || m.Timestamp > sinceUtc))
                .OrderBy(m => m.Timestamp)
                .ToList();
    }

    /// <summary>Every conversation id that holds at least one message.</summary>
    public List<string> ConversationIds()
    {
        lock (_gate) return _messages.Values.Select(m => m.ConversationId).Distinct().ToList();
    }

    public bool Remove(Guid messageId)
    {
        lock (_gate) return _messages.Remove(messageId);
    }

    public void Edit(ChatMessage message, string newContent)
    {
        lock (_gate)
        {
            message.Content = newContent;
            message.IsEdited = true;
        }
    }

    /// <summary>Adds the user's emoji, or takes it away when present; returns the new full list.</summary>
    public List<MessageReaction> ToggleReaction(ChatMessage message, Guid userId, string emoji)
    {
        lock (_gate)
        {
            // A new list each time, so a list already handed out is never changed under a reader.
            var reactions = message.Reactions.ToList();
            int removed = reactions.RemoveAll(r => r.UserId == userId && r.Emoji == emoji);
            if (removed == 0) reactions.Add(new MessageReaction { UserId = userId, Emoji = emoji });
            message.Reactions = reactions;
            return reactions;
        }
    }

    /// <summary>
    /// Moves the user's read mark to <paramref name="upToUtc"/>; an older mark never moves it back.
    /// Returns the mark now in force.
    /// </summary>
    public DateTime MarkRead(string conversationId, Guid userId, DateTime upToUtc)
    {
        lock (_gate)
        {
            var key = (conversationId, userId);
            if (_readUpTo.TryGetValue(key, out var mark) && mark.UpTo >= upToUtc) return mark.UpTo;
            _readUpTo[key] = (upToUtc, DateTime.UtcNow);
            return upToUtc;
        }
    }

    /// <summary>The user's read mark in the conversation and when they set it; null when they have read nothing.</summary>
    public (DateTime UpTo, DateTime At)? ReadMark(string conversationId, Guid userId)
    {
        lock (_gate) return _readUpTo.TryGetValue((conversationId, userId), out var mark) ? mark : null;
    }

    public void SaveFile(string id, StoredFile file)
    {
        lock (_gate) _files[id] = file;
    }

    public StoredFile? ReadFile(string id)
    {
        lock (_gate) return _files.GetValueOrDefault(id);
    }

    public void Connect(Guid userId, string connectionId)
    {
        lock (_gate)
        {
            if (!_connections.TryGetValue(userId, out var set)) _connections[userId] = set = new HashSet<string>();
            set.Add(connectionId);
        }
    }

    public void Disconnect(Guid userId, string connectionId)
    {
        lock (_gate)
        {
            if (_connections.TryGetValue(userId, out var set) && set.Remove(connectionId) && set.Count == 0)
                _connections.Remove(userId);
        }
    }

    public List<string> ConnectionsOf(Guid userId)
    {
        lock (_gate) return _connections.TryGetValue(userId, out var set) ? set.ToList() : new List<string>();
    }

    public bool IsOnline(Guid userId)
    {
        lock (_gate) return _connections.ContainsKey(userId);
    }
}
