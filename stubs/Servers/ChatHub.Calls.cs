// Stands in for the chat server's call signalling on the same hub ({ApiBaseUrl}/chathub): the methods
// and events of the client's LiveKitCallService and SignalRCallService (their doc comments name them).
// Calls, join requests and breakouts live in CallStore; sessions come from LiveKitTokens. The caller
// is the token's `sub`, as for every hub method.
//
//   InviteCall(targetId, isGroup, isVideo) -> session     rings the person or the group's members (IncomingCall)
//   AcceptCall(callId) -> session                         CallAccepted(callId, userId, name) to those in the call
//   DeclineCall(callId, reason)                           CallDeclined(callId, userId, reason) to the owner
//   CancelCall(callId)                                    owner only: CallCancelled(callId) to those still rung
//   RequestJoinCall(groupId) -> JoinRequestAck            JoinRequested(request) to the call's owner
//   RespondToJoinRequest(requestId, approve)              JoinRequestResolved(requestId, approved, session?) to the requester
//   LeaveCall(groupId?, roomName?, identity?)             a call nobody (a direct call: one person) is left in ends
//   InviteToCall(callId, userId, room, isVideo) -> "ok" | "offline" | "already_in_call" | "not_found"
//   RemoveParticipant(room, identity) -> bool             owner only
//   OpenBreakoutRooms(plan), JoinBreakoutRoom(mainRoom, id?), CloseBreakoutRooms(mainRoom) -> BreakoutResult;
//   GetBreakoutState(mainRoom) -> BreakoutState?
//   SendCallOffer / SendCallAnswer / SendIceCandidate / EndCall / SendMuteState (user-addressed relay) ->
//   ReceiveCallOffer / ReceiveCallAnswer / ReceiveIceCandidate / CallEnded / MuteStateChanged
// Every change to a call in progress goes out as ActiveCallChanged(ActiveCallDto), its end as
// ActiveCallEnded(callKey), to the conversation's people; an ended call is written to the history of
// everyone it rang.
using Microsoft.AspNetCore.SignalR;
using Telnotor.Common.enums;
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

public sealed partial class ChatHub
{
    private CallStore Calls => Context.GetHttpContext()!.RequestServices.GetRequiredService<CallStore>();
    private LiveKitTokens LiveKit => Context.GetHttpContext()!.RequestServices.GetRequiredService<LiveKitTokens>();

    #region Call lifecycle

    public async Task<LiveKitSessionResponse?> InviteCall(string targetId, bool isGroup, bool isVideo)
    {
        var me = Me;
        var calls = Calls;
        CallStore.Call call;
        LiveKitSessionResponse session;
        CallInvite invite;
        lock (calls.Gate)
        {
            if (isGroup)
            {
                var group = MemberGroup(targetId, me);
                call = calls.ByConversation(group.Id.ToString()) ?? New(new CallStore.Call
                    { RoomName = CallStore.GroupRoom(group.Id), OwnerId = me.Id, Group = group, IsVideo = isVideo });
                foreach (var member in group.Members.Where(m => m != me.Id && !call.People.Contains(m)))
                    Ring(call, member);
            }
            else
            {
                var peer = _users.Find(targetId) ?? throw new HubException("Unknown user.");
                if (peer.Id == me.Id) return null;
                call = calls.ByConversation(ChatStore.DirectConversationId(me.Id, peer.Id)) ?? New(new CallStore.Call
                    { RoomName = CallStore.DirectRoom(me.Id, peer.Id), OwnerId = me.Id, PeerId = peer.Id, IsVideo = isVideo });
                if (!call.People.Contains(peer.Id)) Ring(call, peer.Id);
            }
            session = Join(call, me);
            invite = new CallInvite
            {
                CallId = call.CallId, CallerId = me.Id.ToString(), CallerDisplayName = me.DisplayName,
                TargetId = targetId, IsGroup = isGroup, IsVideo = call.IsVideo, RoomName = call.RoomName, LiveKitUrl = LiveKit.Url,
            };
        }

        await Clients.Groups(call.Ringing.Select(UserGroup).ToList()).SendAsync("IncomingCall", invite);
        await PushActiveAsync(call);
        return session;

        CallStore.Call New(CallStore.Call c) { calls.Add(c); return c; }
    }

    public async Task<LiveKitSessionResponse?> AcceptCall(string callId)
    {
        var me = Me;
        var calls = Calls;
        CallStore.Call? call;
        LiveKitSessionResponse session;
        List<Guid> others;
        lock (calls.Gate)
        {
            call = calls.ById(callId);
            if (call is null || !call.Ringing.Remove(me.Id)) return null;
            call.Outcome[me.Id] = CallStatus.Completed;
            call.ConnectedUtc ??= DateTime.UtcNow;
            others = call.People.Where(p => p != me.Id).ToList();
            session = Join(call, me);
        }

        await Clients.Groups(others.Select(UserGroup).ToList()).SendAsync("CallAccepted", call.CallId, me.Id.ToString(), me.DisplayName);
        // The person's other devices stop ringing.
        await Clients.GroupExcept(UserGroup(me.Id), Context.ConnectionId).SendAsync("CallCancelled", call.CallId);
        await PushActiveAsync(call);
        return session;
    }

    public async Task DeclineCall(string callId, CallDeclineReason reason)
    {
        var me = Me;
        var calls = Calls;
        CallStore.Call? call;
        bool ends;
        lock (calls.Gate)
        {
            call = calls.ById(callId);
            if (call is null || !call.Ringing.Remove(me.Id)) return;
            call.Outcome[me.Id] = reason is CallDeclineReason.Timeout or CallDeclineReason.Unavailable ? CallStatus.Missed : CallStatus.Declined;
            // Nobody left to answer a direct call that never connected: it is over.
            ends = !call.IsGroup && call.ConnectedUtc is null;
        }

        await Clients.Group(UserGroup(call.OwnerId)).SendAsync("CallDeclined", call.CallId, me.Id.ToString(), reason);
        await Clients.GroupExcept(UserGroup(me.Id), Context.ConnectionId).SendAsync("CallCancelled", call.CallId);
        if (ends) await EndAsync(call);
    }

    public async Task CancelCall(string callId)
    {
        var me = Me;
        var calls = Calls;
        CallStore.Call? call;
        List<Guid> rung;
        bool ends;
        lock (calls.Gate)
        {
            call = calls.ById(callId);
            if (call is null || call.OwnerId != me.Id) return;
            rung = call.Ringing.ToList();
            call.Ringing.Clear();
            foreach (var user in rung) call.Outcome[user] = CallStatus.Cancelled;
            ends = call.ConnectedUtc is null;
        }

        await Clients.Groups(rung.Select(UserGroup).ToList()).SendAsync("CallCancelled", call.CallId);
        if (ends) await EndAsync(call);
    }

    public async Task LeaveCall(string? groupId, string? roomName, string? identity)
    {
        var me = Me;
        var calls = Calls;
        CallStore.Call? call;
        bool ends;
        lock (calls.Gate)
        {
            call = calls.ByRoom(roomName) ?? (groupId is null ? null : calls.ByConversation(groupId));
            if (call is null) return;
            foreach (var id in call.Participants.Where(p => p.Value == me.Id && (identity is null || p.Key == identity))
                         .Select(p => p.Key).ToList())
                call.Participants.Remove(id);
            int left = call.People.Count();
            ends = left == 0 || (!call.IsGroup && call.ConnectedUtc is not null && left < 2);
        }

        if (ends) await EndAsync(call);
        else await PushActiveAsync(call);
    }

    public async Task<string> InviteToCall(string callId, string targetUserId, string roomName, bool isVideo)
    {
        var me = Me;
        var calls = Calls;
        CallStore.Call? call;
        var target = _users.Find(targetUserId);
        CallInvite invite;
        lock (calls.Gate)
        {
            call = calls.ById(callId);
            if (call is null || target is null || !call.People.Contains(me.Id)) return "not_found";
            if (call.People.Contains(target.Id)) return "already_in_call";
            if (!_store.IsOnline(target.Id)) return "offline";
            Ring(call, target.Id);
            invite = new CallInvite
            {
                CallId = call.CallId, CallerId = me.Id.ToString(), CallerDisplayName = me.DisplayName,
                TargetId = call.IsGroup ? call.ConversationId : target.Id.ToString(), IsGroup = call.IsGroup,
                IsVideo = isVideo, RoomName = call.RoomName, LiveKitUrl = LiveKit.Url,
            };
        }

        await Clients.Group(UserGroup(target.Id)).SendAsync("IncomingCall", invite);
        return "ok";
    }

    public async Task<bool> RemoveParticipant(string roomName, string identity)
    {
        var me = Me;
        var calls = Calls;
        CallStore.Call? call;
        lock (calls.Gate)
        {
            call = calls.ByRoom(roomName);
            if (call is null || call.OwnerId != me.Id || !call.Participants.Remove(identity)) return false;
        }

        await PushActiveAsync(call);
        return true;
    }

    #endregion

    #region Join requests

    public async Task<JoinRequestAck> RequestJoinCall(string groupId)
    {
        var me = Me;
        var calls = Calls;
        JoinCallRequest request;
        CallStore.Call? call;
        lock (calls.Gate)
        {
            call = calls.ByConversation(groupId);
            if (call is null) return new JoinRequestAck { Result = JoinCallRequestResult.NoActiveCall };
            if (call.Group is { } g && !g.Members.Contains(me.Id)) throw new HubException("You are not a member of this group.");
            if (!call.IsGroup && call.OwnerId != me.Id && call.PeerId != me.Id) return new JoinRequestAck { Result = JoinCallRequestResult.NoActiveCall };
            if (call.People.Contains(me.Id)) return new JoinRequestAck { Result = JoinCallRequestResult.AlreadyInCall };
            if (!_store.IsOnline(call.OwnerId)) return new JoinRequestAck { Result = JoinCallRequestResult.OwnerOffline };
            request = new JoinCallRequest
            {
                RequestId = Guid.NewGuid().ToString(), GroupId = groupId, IsVideo = call.IsVideo,
                RequesterId = me.Id.ToString(), RequesterDisplayName = me.DisplayName,
                RoomName = call.RoomName, LiveKitUrl = LiveKit.Url,
            };
            calls.AddJoinRequest(new CallStore.JoinRequest(request, call, me.Id));
        }

        await Clients.Group(UserGroup(call.OwnerId)).SendAsync("JoinRequested", request);
        return new JoinRequestAck { Result = JoinCallRequestResult.WaitingForApproval, RequestId = request.RequestId };
    }

    public async Task RespondToJoinRequest(string requestId, bool approve)
    {
        var me = Me;
        var calls = Calls;
        CallStore.JoinRequest? pending;
        LiveKitSessionResponse? session = null;
        lock (calls.Gate)
        {
            pending = calls.TakeJoinRequest(requestId);
            if (pending is null) throw new HubException("Unknown join request.");
            if (pending.Call.OwnerId != me.Id)
            {
                calls.AddJoinRequest(pending);
                throw new HubException("Only the call's owner can answer.");
            }
            if (approve && calls.ById(pending.Call.CallId) is { } call && _users.Find(pending.RequesterId.ToString()) is { } requester)
            {
                call.Outcome[requester.Id] = CallStatus.Completed;
                call.ConnectedUtc ??= DateTime.UtcNow;
                session = Join(call, requester);
            }
        }

        await Clients.Group(UserGroup(pending.RequesterId)).SendAsync("JoinRequestResolved", requestId, session is not null, session);
        if (session is not null) await PushActiveAsync(pending.Call);
    }

    #endregion

    #region Breakouts

    public BreakoutResult OpenBreakoutRooms(BreakoutPlan plan)
    {
        var me = Me;
        lock (Calls.Gate)
        {
            var call = Calls.ByRoom(plan.MainRoom);
            if (call is null) return new BreakoutResult { Error = "There is no call in that room." };
            if (call.OwnerId != me.Id) return new BreakoutResult { Error = "Only the host can open breakout rooms." };
            if (plan.Rooms.Count < 2) return new BreakoutResult { Error = "Make at least two rooms." };
            call.Breakouts = new BreakoutState
            {
                Open = true,
                Rooms = plan.Rooms,
                EndsAtUtc = plan.Minutes > 0 ? DateTime.UtcNow.AddMinutes(plan.Minutes) : null,
                HostId = me.Id.ToString(),
                HostName = me.DisplayName,
            };
            return new BreakoutResult { Ok = true, State = StateFor(call, me) };
        }
    }

    public BreakoutState? GetBreakoutState(string mainRoom)
    {
        var me = Me;
        lock (Calls.Gate)
            return Calls.ByRoom(mainRoom) is { } call ? StateFor(call, me) : null;
    }

    /// <summary>A session for the breakout room <paramref name="breakoutId"/>, or for the main room when null.</summary>
    public BreakoutResult JoinBreakoutRoom(string mainRoom, string? breakoutId)
    {
        var me = Me;
        lock (Calls.Gate)
        {
            var call = Calls.ByRoom(mainRoom);
            if (call is null) return new BreakoutResult { Error = "There is no call in that room." };
            if (!call.People.Contains(me.Id) && call.OwnerId != me.Id) return new BreakoutResult { Error = "You are not in this call." };
            if (breakoutId is null)
            {
                // Back in the main room under the identity already held there.
                var identity = call.Participants.FirstOrDefault(p => p.Value == me.Id).Key ?? me.Id.ToString();
                call.Participants[identity] = me.Id;
                return new BreakoutResult
                {
                    Ok = true, State = StateFor(call, me),
                    Session = LiveKit.Session(me, call.RoomName, identity, call.IsVideo, call.CallId, call.OwnerId == me.Id),
                };
            }

            var room = call.Breakouts is { Open: true } state ? state.Rooms.FirstOrDefault(r => r.Id == breakoutId) : null;
            if (room is null) return new BreakoutResult { Error = "That breakout room is not open." };
            var session = LiveKit.Session(me, call.RoomName + "-bo-" + room.Id, me.Id.ToString(), call.IsVideo, call.CallId, call.OwnerId == me.Id);
            session.BreakoutMainRoom = call.RoomName;
            session.BreakoutName = room.Name;
            session.BreakoutEndsAtUtc = call.Breakouts!.EndsAtUtc;
            return new BreakoutResult { Ok = true, State = StateFor(call, me), Session = session };
        }
    }

    public BreakoutResult CloseBreakoutRooms(string mainRoom)
    {
        var me = Me;
        lock (Calls.Gate)
        {
            var call = Calls.ByRoom(mainRoom);
            if (call is null) return new BreakoutResult { Error = "There is no call in that room." };
            if (call.OwnerId != me.Id) return new BreakoutResult { Error = "Only the host can close breakout rooms." };
            call.Breakouts = null;
            return new BreakoutResult { Ok = true, State = StateFor(call, me) };
        }
    }

    private static BreakoutState StateFor(CallStore.Call call, StubUser me) => call.Breakouts is { } state
        ? new BreakoutState
        {
            Open = state.Open, Rooms = state.Rooms, EndsAtUtc = state.EndsAtUtc, HostId = state.HostId, HostName = state.HostName,
            MyRoomId = state.Rooms.FirstOrDefault(r => r.Members.Any(m => m.Id == me.Id.ToString()))?.Id,
        }
        : new BreakoutState();

    #endregion

    #region User-addressed call signalling

    public Task SendCallOffer(string targetUserId, string sdpOffer, bool isVideoCall)
    {
        var me = Me;
        return Clients.Group(UserGroup(Target(targetUserId))).SendAsync("ReceiveCallOffer", me.Id.ToString(), me.DisplayName, sdpOffer, isVideoCall);
    }

    public Task SendCallAnswer(string targetUserId, string sdpAnswer) =>
        Clients.Group(UserGroup(Target(targetUserId))).SendAsync("ReceiveCallAnswer", Me.Id.ToString(), sdpAnswer);

    public Task SendIceCandidate(string targetUserId, string candidate, int sdpMLineIndex, string sdpMid) =>
        Clients.Group(UserGroup(Target(targetUserId))).SendAsync("ReceiveIceCandidate", Me.Id.ToString(), candidate, sdpMLineIndex, sdpMid);

    public Task EndCall(string targetUserId) =>
        Clients.Group(UserGroup(Target(targetUserId))).SendAsync("CallEnded", Me.Id.ToString());

    public Task SendMuteState(string targetUserId, bool isMuted) =>
        Clients.Group(UserGroup(Target(targetUserId))).SendAsync("MuteStateChanged", Me.Id.ToString(), isMuted);

    private Guid Target(string userId) => (_users.Find(userId) ?? throw new HubException("Unknown user.")).Id;

    #endregion

    #region Call helpers

    /// <summary>Rings <paramref name="userId"/> for the call; must run under the store's lock.</summary>
    private static void Ring(CallStore.Call call, Guid userId)
    {
        call.Ringing.Add(userId);
        call.Outcome.TryAdd(userId, CallStatus.Missed);
    }

    /// <summary>
    /// A session for <paramref name="user"/>: the user id as identity, or a device identity when the
    /// person is already in the room on another device. Must run under the store's lock.
    /// </summary>
    private LiveKitSessionResponse Join(CallStore.Call call, StubUser user)
    {
        string identity = user.Id.ToString();
        if (call.Participants.ContainsKey(identity)) identity = CallIdentity.NewDeviceIdentity(identity);
        call.Participants[identity] = user.Id;
        return LiveKit.Session(user, call.RoomName, identity, call.IsVideo, call.CallId, call.OwnerId == user.Id);
    }

    private async Task PushActiveAsync(CallStore.Call call)
    {
        ActiveCallDto dto;
        lock (Calls.Gate) dto = CallsApi.ToActiveCall(call, _users);
        await Audience(call.ConversationId).SendAsync("ActiveCallChanged", dto);
    }

    /// <summary>Ends the call: stops the rings, writes everyone's history and tells the conversation.</summary>
    private async Task EndAsync(CallStore.Call call)
    {
        List<Guid> rung;
        lock (Calls.Gate)
        {
            if (Calls.ById(call.CallId) is null) return;
            Calls.Remove(call);
            rung = call.Ringing.ToList();
            call.Ringing.Clear();
            // A ring still going when the call ends was cancelled (it reads as missed on that side).
            foreach (var user in rung) call.Outcome[user] = CallStatus.Cancelled;
            int seconds = call.ConnectedUtc is { } c ? (int)(DateTime.UtcNow - c).TotalSeconds : 0;
            // The owner's own line: completed once anyone answered; else how the other side's ring
            // ended (declined, missed, cancelled), for a group cancelled when any ring was.
            var ownerStatus = call.ConnectedUtc is not null ? CallStatus.Completed
                : !call.IsGroup ? call.Outcome.GetValueOrDefault(call.PeerId!.Value, CallStatus.Cancelled)
                : call.Outcome.ContainsValue(CallStatus.Cancelled) ? CallStatus.Cancelled : CallStatus.Missed;
            foreach (var (userId, status) in call.Outcome.Append(new(call.OwnerId, ownerStatus)))
            {
                var other = call.IsGroup ? null : _users.Find((userId == call.OwnerId ? call.PeerId!.Value : call.OwnerId).ToString());
                Calls.AddHistory(userId, new CallHistoryEntry
                {
                    Id = Guid.NewGuid(),
                    IsGroupCall = call.IsGroup,
                    TargetId = call.Group?.Id.ToString() ?? other!.Id.ToString(),
                    DisplayName = call.Group?.Name ?? other!.DisplayName,
                    IsOutgoing = userId == call.OwnerId,
                    IsVideo = call.IsVideo,
                    Status = status,
                    StartedAtUtc = call.StartedUtc,
                    DurationSeconds = status == CallStatus.Completed ? seconds : 0,
                });
            }
        }

        await Clients.Groups(rung.Select(UserGroup).ToList()).SendAsync("CallCancelled", call.CallId);
        await Audience(call.ConversationId).SendAsync("ActiveCallEnded", call.CallKey);
    }

    #endregion
}
