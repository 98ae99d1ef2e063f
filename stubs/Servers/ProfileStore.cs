// Stands in for the chat server's profile records: each person's chosen status (Online, Busy,
// AppearOffline, ...), their status message and its expiry, and whether they send read receipts, in
// memory for the life of the program. Used by the hub's presence and profile methods
// (ChatHub.Profile.cs) and the profile routes (MessagesApi).
using Telnotor.Common.enums;

namespace GarvaRio.Stubs.Servers;

/// <summary>The profile records of the chat stand-in. Every member takes the one lock.</summary>
public sealed class ProfileStore
{
    /// <summary>A status message; <see cref="ExpiryUtc"/> is as the client sent it ("o" form, or "" for none).</summary>
    public sealed record StatusMessage(string Text, string ExpiryUtc)
    {
        /// <summary>The expiry as a UTC time; null when there is none.</summary>
        public DateTime? ExpiresUtc => DateTime.TryParse(ExpiryUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var expiry)
            ? expiry.ToUniversalTime()
            : null;
    }

    private readonly object _gate = new();
    private readonly Dictionary<Guid, UserStatus> _status = new();
    private readonly Dictionary<Guid, StatusMessage> _messages = new();
    private readonly HashSet<Guid> _noReadReceipts = new();

    /// <summary>The status the user chose; Online until they choose another.</summary>
    public UserStatus Status(Guid userId)
    {
        lock (_gate) return _status.GetValueOrDefault(userId, UserStatus.Online);
    }

    public void SetStatus(Guid userId, UserStatus status)
    {
        lock (_gate) _status[userId] = status;
    }

    /// <summary>The user's status message; null when they have none or it has expired.</summary>
    public StatusMessage? Message(Guid userId, DateTime nowUtc)
    {
        lock (_gate)
        {
            if (!_messages.TryGetValue(userId, out var message)) return null;
            return message.ExpiresUtc <= nowUtc ? null : message;
        }
    }

    /// <summary>Sets the status message; an empty text clears it.</summary>
    public void SetMessage(Guid userId, string text, string expiryUtc)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(text)) _messages.Remove(userId);
            else _messages[userId] = new StatusMessage(text, expiryUtc ?? string.Empty);
        }
    }

    /// <summary>Whether the user lets others see when they read; true until they turn it off.</summary>
    public bool SendsReadReceipts(Guid userId)
    {
        lock (_gate) return !_noReadReceipts.Contains(userId);
    }

    public void SetReadReceipts(Guid userId, bool send)
    {
        lock (_gate)
        {
            if (send) _noReadReceipts.Remove(userId);
            else _noReadReceipts.Add(userId);
        }
    }
}
