using GarvaRio.Core.Interfaces;
using Microsoft.AspNetCore.SignalR.Client;
using Serilog;
using Telnotor.Common.enums;
using Telnotor.Common.Models;

namespace GarvaRio.Core.Services;

/// <summary>
/// 1:1 and group call signalling over the chat connection itself (<c>{ApiBaseUrl}/chathub</c>, the
/// <see cref="SignalRChatService"/> hub connection), so the server addresses the caller by the user
/// that connection registered with <c>ConnectUser</c>. LiveKit media is not touched here: every
/// answer carries a finished <see cref="LiveKitSessionResponse"/> (room, identity, url, token).
///
/// <para>Hub methods invoked (client → server):</para>
/// <list type="bullet">
///   <item><c>InviteCall(string targetId, bool isGroup, bool isVideo)</c> → LiveKitSessionResponse?</item>
///   <item><c>AcceptCall(string callId)</c> → LiveKitSessionResponse?</item>
///   <item><c>DeclineCall(string callId, CallDeclineReason reason)</c></item>
///   <item><c>CancelCall(string callId)</c></item>
///   <item><c>RequestJoinCall(string groupId)</c> → JoinRequestAck</item>
///   <item><c>RespondToJoinRequest(string requestId, bool approve)</c></item>
///   <item><c>LeaveCall(string? groupId, string? roomName, string? identity)</c> (a null identity
///         leaves on every device of the user)</item>
///   <item><c>InviteToCall(string callId, string targetUserId, string roomName, bool isVideo)</c> →
///         "ok" | "offline" | "already_in_call" | "not_found"</item>
///   <item><c>RemoveParticipant(string roomName, string identity)</c> → bool</item>
///   <item><c>OpenBreakoutRooms(BreakoutPlan plan)</c>, <c>JoinBreakoutRoom(string mainRoom,
///         string? breakoutId)</c> (null: back to the main room), <c>CloseBreakoutRooms(string
///         mainRoom)</c> → BreakoutResult; <c>GetBreakoutState(string mainRoom)</c> → BreakoutState?</item>
/// </list>
/// <para>Hub events handled (server → client): <c>IncomingCall(CallInvite)</c>,
/// <c>CallAccepted(string callId, string userId, string displayName)</c>,
/// <c>CallDeclined(string callId, string userId, CallDeclineReason reason)</c>,
/// <c>CallCancelled(string callId)</c>, <c>JoinRequested(JoinCallRequest)</c>,
/// <c>JoinRequestResolved(string requestId, bool approved, LiveKitSessionResponse? session)</c>.</para>
/// </summary>
public sealed class LiveKitCallService : ILiveKitCallService
{
    private readonly HubConnection _connection;
    /// <summary>Rooms this device has handed over to another device of the same person.</summary>
    private readonly HashSet<string> _movedAway = new(StringComparer.Ordinal);

    public event Action<CallInvite>? IncomingCall;
    public event Action<string, string, string>? CallAccepted;
    public event Action<string, string, CallDeclineReason>? CallDeclined;
    public event Action<string>? CallCancelled;
    public event Action<JoinCallRequest>? JoinRequested;
    public event Action<string, bool, LiveKitSessionResponse?>? JoinRequestResolved;

    public LiveKitCallService(IChatService chatService)
    {
        _connection = (chatService as SignalRChatService)?.HubConnection
            ?? throw new ArgumentException("Call signalling rides the SignalR chat connection.", nameof(chatService));

        // A ring for a room already open in a window on this device is not shown again.
        _connection.On<CallInvite>("IncomingCall", invite =>
        {
            if (!Calls.ThisDeviceCalls.IsOpen(invite.RoomName)) IncomingCall?.Invoke(invite);
        });
        _connection.On<string, string, string>("CallAccepted",
            (callId, userId, displayName) => CallAccepted?.Invoke(callId, userId, displayName));
        _connection.On<string, string, CallDeclineReason>("CallDeclined",
            (callId, userId, reason) => CallDeclined?.Invoke(callId, userId, reason));
        _connection.On<string>("CallCancelled", callId => CallCancelled?.Invoke(callId));
        _connection.On<JoinCallRequest>("JoinRequested", request => JoinRequested?.Invoke(request));
        _connection.On<string, bool, LiveKitSessionResponse?>("JoinRequestResolved",
            (requestId, approved, session) => JoinRequestResolved?.Invoke(requestId, approved, session));
    }

    /// <summary>Null when the server starts no call or cannot be reached.</summary>
    public async Task<LiveKitSessionResponse?> InviteAsync(string targetId, bool isGroup, bool isVideo)
    {
        try
        {
            return await _connection.InvokeAsync<LiveKitSessionResponse?>("InviteCall", targetId, isGroup, isVideo);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Calls] invite failed");
            return null;
        }
    }

    /// <summary>Null when the call is gone or the server cannot be reached.</summary>
    public async Task<LiveKitSessionResponse?> AcceptAsync(string callId)
    {
        try
        {
            return await _connection.InvokeAsync<LiveKitSessionResponse?>("AcceptCall", callId);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Calls] accept failed");
            return null;
        }
    }

    public Task DeclineAsync(string callId, CallDeclineReason reason) =>
        _connection.InvokeAsync("DeclineCall", callId, reason);

    public Task CancelAsync(string callId) =>
        _connection.InvokeAsync("CancelCall", callId);

    public Task<JoinRequestAck?> RequestJoinAsync(string groupId) =>
        _connection.InvokeAsync<JoinRequestAck?>("RequestJoinCall", groupId);

    public Task RespondToJoinRequestAsync(string requestId, bool approve) =>
        _connection.InvokeAsync("RespondToJoinRequest", requestId, approve);

    public Task LeaveCallAsync(string groupId, string? roomName = null) =>
        LeaveAsync(groupId, roomName, null);

    /// <summary>
    /// Leaves <paramref name="roomName"/> with this device's <paramref name="identity"/> only; the
    /// person stays in the call on their other devices. A room marked with
    /// <see cref="MarkMovedAway"/> is not reported: the call goes on on the other device.
    /// </summary>
    public Task LeaveCallOnDeviceAsync(string? groupId, string roomName, string identity) =>
        LeaveAsync(groupId, roomName, identity);

    /// <summary>Marks <paramref name="roomName"/> as moved to another device, so leaving here does not end it there.</summary>
    public void MarkMovedAway(string roomName)
    {
        lock (_movedAway) _movedAway.Add(roomName);
    }

    private Task LeaveAsync(string? groupId, string? roomName, string? identity)
    {
        if (roomName is not null)
        {
            lock (_movedAway)
            {
                if (_movedAway.Remove(roomName)) return Task.CompletedTask;
            }
        }
        return _connection.InvokeAsync("LeaveCall", groupId, roomName, identity);
    }

    public Task<string?> InviteToExistingCallAsync(string callId, string targetUserId, string roomName, bool isVideo) =>
        _connection.InvokeAsync<string?>("InviteToCall", callId, targetUserId, roomName, isVideo);

    public Task<bool> RemoveParticipantAsync(string roomName, string targetIdentity) =>
        _connection.InvokeAsync<bool>("RemoveParticipant", roomName, targetIdentity);

    public Task<BreakoutResult?> OpenBreakoutRoomsAsync(BreakoutPlan plan) =>
        _connection.InvokeAsync<BreakoutResult?>("OpenBreakoutRooms", plan);

    public Task<BreakoutState?> GetBreakoutStateAsync(string mainRoom) =>
        _connection.InvokeAsync<BreakoutState?>("GetBreakoutState", mainRoom);

    public Task<BreakoutResult?> JoinBreakoutRoomAsync(string mainRoom, string? breakoutId) =>
        _connection.InvokeAsync<BreakoutResult?>("JoinBreakoutRoom", mainRoom, breakoutId);

    public Task<BreakoutResult?> CloseBreakoutRoomsAsync(string mainRoom) =>
        _connection.InvokeAsync<BreakoutResult?>("CloseBreakoutRooms", mainRoom);
}
