using Telnotor.Common.enums;
using Telnotor.Common.Models;

namespace GarvaRio.Core.Interfaces;

/// <summary>
/// Client-side service for 1:1 and group calls, exposing the call-lifecycle events.
/// </summary>
public interface ILiveKitCallService
{
    Task<LiveKitSessionResponse?> InviteAsync(string targetId, bool isGroup, bool isVideo);
    Task<LiveKitSessionResponse?> AcceptAsync(string callId);
    Task DeclineAsync(string callId, CallDeclineReason reason);
    Task CancelAsync(string callId);
    /// <summary>
    /// Answers to JoinRequested go through RespondToJoinRequestAsync. JoinRequestResolved then
    /// reports the decision by request id, and its session argument is nullable.
    /// </summary>
    Task<JoinRequestAck?> RequestJoinAsync(string groupId);
    Task RespondToJoinRequestAsync(string requestId, bool approve);

    /// <summary>Leaves the call of <paramref name="groupId"/>; <paramref name="roomName"/> is optional.</summary>
    Task LeaveCallAsync(string groupId, string? roomName = null);

    /// <summary>Leaves <paramref name="roomName"/> on this device only (<paramref name="identity"/> is
    /// this device's participant identity); the person stays in on their other devices.</summary>
    Task LeaveCallOnDeviceAsync(string? groupId, string roomName, string identity);

    /// <summary>Marks <paramref name="roomName"/> as moved to another device, so leaving it here
    /// does not end the call there.</summary>
    void MarkMovedAway(string roomName);

    /// <summary>Invites <paramref name="targetUserId"/> into an existing call. Returns a call id, or null on failure.</summary>
    Task<string?> InviteToExistingCallAsync(string callId, string targetUserId, string roomName, bool isVideo);

    /// <summary>Requests that <paramref name="targetIdentity"/> (a LiveKit participant identity)
    /// be removed from <paramref name="roomName"/>.</summary>
    Task<bool> RemoveParticipantAsync(string roomName, string targetIdentity);

    event Action<CallInvite> IncomingCall;
    /// <summary>
    /// Tells the caller who accepted: the call id with the accepting user's id and display name
    /// (the call window shows the name as joining).
    /// </summary>
    event Action<string /*CallId*/, string /*UserId*/, string /*DisplayName*/> CallAccepted;
    event Action<string /*CallId*/, string /*DecliningUserId*/, CallDeclineReason> CallDeclined;
    event Action<string /*CallId*/> CallCancelled;
    event Action<JoinCallRequest> JoinRequested;
    event Action<string /*RequestId*/, bool /*Approved*/, LiveKitSessionResponse?> JoinRequestResolved;

    // ---- Meeting breakout rooms (tier 5.32) ----
    // Defaults return null.

    /// <summary>Splits an open room into several side rooms.</summary>
    Task<BreakoutResult?> OpenBreakoutRoomsAsync(BreakoutPlan plan) => Task.FromResult<BreakoutResult?>(null);

    /// <summary>Current state of the breakouts <paramref name="mainRoom"/> spawned.</summary>
    Task<BreakoutState?> GetBreakoutStateAsync(string mainRoom) => Task.FromResult<BreakoutState?>(null);

    /// <summary>Joins <paramref name="breakoutId"/> of <paramref name="mainRoom"/>.</summary>
    Task<BreakoutResult?> JoinBreakoutRoomAsync(string mainRoom, string breakoutId) => Task.FromResult<BreakoutResult?>(null);

    /// <summary>Closes every open breakout <paramref name="mainRoom"/> has.</summary>
    Task<BreakoutResult?> CloseBreakoutRoomsAsync(string mainRoom) => Task.FromResult<BreakoutResult?>(null);
}
