// Stands in for the chat server's call records: the calls in progress (who owns, who rings, who is
// in), the join requests waiting for an owner, the breakout rooms of a call, the guest invites of the
// groups and the call history, all in memory for the life of the program. Used by the hub's call
// methods (ChatHub.Calls.cs) and the call routes (CallsApi).
using System.Security.Cryptography;
using Telnotor.Common.enums;
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

/// <summary>The call stand-in's in-memory store. Every member takes the one lock.</summary>
public sealed class CallStore
{
    /// <summary>A call in progress.</summary>
    public sealed class Call
    {
        public string CallId { get; } = Guid.NewGuid().ToString();
        public required string RoomName { get; init; }
        public required Guid OwnerId { get; init; }
        /// <summary>The group of a group call; null for a direct call.</summary>
        public StubGroup? Group { get; init; }
        /// <summary>The other person of a direct call.</summary>
        public Guid? PeerId { get; init; }
        public bool IsVideo { get; init; }
        public DateTime StartedUtc { get; } = DateTime.UtcNow;
        public DateTime? ConnectedUtc { get; set; }
        /// <summary>Users still being rung.</summary>
        public HashSet<Guid> Ringing { get; } = new();
        /// <summary>Participant identity → user, for everyone holding a session for the room.</summary>
        public Dictionary<string, Guid> Participants { get; } = new(StringComparer.Ordinal);
        /// <summary>How the call went for each user asked into it (the owner is settled at the end).</summary>
        public Dictionary<Guid, CallStatus> Outcome { get; } = new();
        public BreakoutState? Breakouts { get; set; }

        public bool IsGroup => Group is not null;
        /// <summary>The conversation the call belongs to: the group id, or the direct conversation id.</summary>
        public string ConversationId => Group is { } g ? g.Id.ToString() : ChatStore.DirectConversationId(OwnerId, PeerId!.Value);
        public string CallKey => Group is { } g ? ActiveCallDto.GroupKey(g.Id.ToString()) : "dm:" + ConversationId;
        public IEnumerable<Guid> People => Participants.Values.Distinct();
    }

    /// <summary>A join request waiting for the call owner.</summary>
    public sealed record JoinRequest(JoinCallRequest Request, Call Call, Guid RequesterId);

    private readonly object _gate = new();
    private readonly List<Call> _calls = new();
    private readonly Dictionary<string, JoinRequest> _joinRequests = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, List<CallHistoryEntry>> _history = new();
    private readonly Dictionary<Guid, ChatGuestInvite> _invites = new();
    private readonly Dictionary<Guid, (string? Name, string? Email)> _guests = new();
    private readonly Dictionary<string, RemoteControlSession> _remoteControl = new(StringComparer.Ordinal);

    /// <summary>A remote-control session a sharer registered: who gave control to whom, in which room.</summary>
    public sealed record RemoteControlSession(string Id, string RoomName, Guid SharerId, string ControllerIdentity,
        DateTime StartedUtc, DateTime? EndedUtc = null, string? EndReason = null);

    /// <summary>The lock every caller that reads or changes a <see cref="Call"/> holds.</summary>
    public object Gate => _gate;

    /// <summary>The room of a direct call: both ids in the order of the direct conversation id.</summary>
    public static string DirectRoom(Guid a, Guid b) => "rnchat-dm-" + ChatStore.DirectConversationId(a, b).Replace('_', '-');

    public static string GroupRoom(Guid groupId) => "rnchat-group-" + groupId;

    /// <summary>Adds a call; must run under <see cref="Gate"/>.</summary>
    public void Add(Call call) => _calls.Add(call);

    public void Remove(Call call) => _calls.Remove(call);

    public Call? ById(string? callId) => _calls.FirstOrDefault(c => c.CallId == callId);

    /// <summary>The call in a room, a breakout room's main call included.</summary>
    public Call? ByRoom(string? room) =>
        _calls.FirstOrDefault(c => c.RoomName == room)
        ?? _calls.FirstOrDefault(c => room is not null && room.StartsWith(c.RoomName + "-bo-", StringComparison.Ordinal));

    /// <summary>The call in a conversation (group id or direct conversation id).</summary>
    public Call? ByConversation(string conversationId) =>
        _calls.FirstOrDefault(c => string.Equals(c.ConversationId, conversationId, StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<Call> All => _calls.ToList();

    public void AddJoinRequest(JoinRequest request) => _joinRequests[request.Request.RequestId] = request;

    public JoinRequest? TakeJoinRequest(string requestId) =>
        _joinRequests.Remove(requestId, out var request) ? request : null;

    public void AddHistory(Guid userId, CallHistoryEntry entry)
    {
        if (!_history.TryGetValue(userId, out var list)) _history[userId] = list = new List<CallHistoryEntry>();
        list.Add(entry);
    }

    /// <summary>The user's finished calls, newest first.</summary>
    public List<CallHistoryEntry> History(Guid userId)
    {
        lock (_gate)
            return _history.TryGetValue(userId, out var list)
                ? list.OrderByDescending(e => e.StartedAtUtc).ToList()
                : new List<CallHistoryEntry>();
    }

    /// <summary>A new invite of a guest into <paramref name="group"/>; the raw key is only in the link.</summary>
    public (ChatGuestInvite Invite, string Key) CreateInvite(StubGroup group, Guid createdBy, string? name, string? email, int days)
    {
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        var invite = new ChatGuestInvite
        {
            GroupId = group.Id,
            GuestUserId = Guid.NewGuid(),
            CreatedByUserId = createdBy,
            GuestKeyHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key))),
            ExpiresAt = DateTime.UtcNow.AddDays(days),
        };
        lock (_gate)
        {
            _invites[invite.Id] = invite;
            _guests[invite.Id] = (name, email);
        }
        return (invite, key);
    }

    /// <summary>The group's live invites (not revoked, not expired), newest first.</summary>
    public List<ChatGuestInviteRow> LiveInvites(Guid groupId)
    {
        lock (_gate)
            return _invites.Values
                .Where(i => i.GroupId == groupId && i.RevokedAt is null && i.ExpiresAt >= DateTime.UtcNow)
                .OrderByDescending(i => i.CreatedAt)
                .Select(i => new ChatGuestInviteRow(i.Id, _guests[i.Id].Name ?? "Guest", _guests[i.Id].Email ?? string.Empty,
                    i.CreatedAt, i.ExpiresAt, i.RevokedAt, i.JoinedAt))
                .ToList();
    }

    public ChatGuestInvite? FindInvite(Guid inviteId)
    {
        lock (_gate) return _invites.GetValueOrDefault(inviteId);
    }

    public void Revoke(ChatGuestInvite invite)
    {
        lock (_gate) invite.RevokedAt ??= DateTime.UtcNow;
    }

    /// <summary>Registers a session, when the sharer is in the call of that room; null otherwise.</summary>
    public RemoteControlSession? StartRemoteControl(string roomName, Guid sharerId, string controllerIdentity)
    {
        lock (_gate)
        {
            if (ByRoom(roomName) is not { } call || !call.People.Contains(sharerId)) return null;
            var session = new RemoteControlSession(Guid.NewGuid().ToString("N"), roomName, sharerId, controllerIdentity, DateTime.UtcNow);
            _remoteControl[session.Id] = session;
            return session;
        }
    }

    /// <summary>Ends the sharer's session; false when there is no such session of theirs.</summary>
    public bool EndRemoteControl(string id, Guid sharerId, string? reason)
    {
        lock (_gate)
        {
            if (!_remoteControl.TryGetValue(id, out var session) || session.SharerId != sharerId) return false;
            _remoteControl[id] = session with { EndedUtc = session.EndedUtc ?? DateTime.UtcNow, EndReason = session.EndReason ?? reason };
            return true;
        }
    }
}
