using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Security;
using GarvaRio.Core.Services;
using GarvaRio.Core.ViewModels;
using Telnotor.Common.enums;
using Telnotor.Common.Models;
using Xunit;
using Fake = GarvaRio.Tests.SecurityAndCardsTests.Fake;

namespace GarvaRio.Tests;

/// <summary>
/// Call signalling, call history and guest invites through the client's own services against the chat
/// stand-in (in-process, free loopback ports, users signed in through the identity stand-in); and the
/// PIN lock's attempt rules.
/// </summary>
[Collection(StubServersCollection.Name)]
public class CallsAndLockTests : StandInTests
{
    [Fact]
    public async Task DirectCall_RingsTheCallee_TheAcceptReachesTheCaller_AndTheFinishedCallIsInBothHistories()
    {
        var (asha, ben) = (S.Asha, S.Ben);
        var (ashaChat, ashaTokens) = await S.ConnectAsync(asha);
        var (benChat, benTokens) = await S.ConnectAsync(ben);
        var (ashaCalls, benCalls) = (new LiveKitCallService(ashaChat), new LiveKitCallService(benChat));
        // Both waits subscribe before the invite, so neither event can fire unseen.
        var rung = StandIns.Next<CallInvite>(h => benCalls.IncomingCall += h);
        var accepted = StandIns.Next<(string CallId, string UserId, string Name)>(h => ashaCalls.CallAccepted += (c, u, n) => h((c, u, n)));

        // Video is asked for here and expected back in Asha's history.
        var callerSession = await ashaCalls.InviteAsync(ben.Id.ToString(), isGroup: false, isVideo: true);
        Assert.NotNull(callerSession);
        Assert.True(callerSession.IsCallOwner);
        var invite = await rung;
        // The callee's invite names the caller's own call and room, with Asha as the caller.
        Assert.Equal((callerSession.CallId, asha.Id.ToString(), callerSession.RoomName), (invite.CallId, invite.CallerId, invite.RoomName));

        var calleeSession = await benCalls.AcceptAsync(invite.CallId);
        Assert.Equal((callerSession.RoomName, ben.Id.ToString()), (calleeSession!.RoomName, calleeSession.ParticipantIdentity));
        Assert.Equal((invite.CallId, ben.Id.ToString(), ben.DisplayName), await accepted);

        // Both sides leave before the histories are read. Each history then lists the call once,
        // as Completed.
        await benCalls.LeaveCallOnDeviceAsync(null, calleeSession.RoomName, calleeSession.ParticipantIdentity);
        await ashaCalls.LeaveCallOnDeviceAsync(null, callerSession.RoomName, callerSession.ParticipantIdentity);

        var ashaHistory = await new CallHistoryService(ashaTokens).GetCallHistoryAsync(asha.Id.ToString());
        var benHistory = await new CallHistoryService(benTokens).GetCallHistoryAsync(ben.Id.ToString());
        var outgoing = Assert.Single(ashaHistory);
        var incoming = Assert.Single(benHistory);
        Assert.Equal((ben.Id.ToString(), true, CallStatus.Completed, true), (outgoing.TargetId, outgoing.IsOutgoing, outgoing.Status, outgoing.IsVideo));
        // Direction is read from each side: outgoing for Asha, incoming for Ben.
        Assert.Equal((asha.Id.ToString(), false, CallStatus.Completed), (incoming.TargetId, incoming.IsOutgoing, incoming.Status));
    }

    [Fact]
    public async Task JoinRequest_ToTheGroupCallsOwner_IsApproved_AndTheRequesterGetsASession()
    {
        var (asha, ben) = (S.Asha, S.Ben);
        var group = S.TeamId;
        var ashaCalls = new LiveKitCallService((await S.ConnectAsync(asha)).Chat);
        var benCalls = new LiveKitCallService((await S.ConnectAsync(ben)).Chat);
        // Subscribed before anyone acts, because the request and its answer arrive as events.
        var asked = StandIns.Next<JoinCallRequest>(h => ashaCalls.JoinRequested += h);
        var resolved = StandIns.Next<(string, bool, LiveKitSessionResponse?)>(h => benCalls.JoinRequestResolved += (i, a, s) => h((i, a, s)));

        // Asha starts the group call, so she is the owner that Ben's request goes to.
        var ownerSession = await ashaCalls.InviteAsync(group, isGroup: true, isVideo: false);
        var ack = await benCalls.RequestJoinAsync(group);
        // The requester gets an acknowledgement at once. The session only comes with the owner's
        // answer.
        Assert.Equal(JoinCallRequestResult.WaitingForApproval, ack!.Result);
        var request = await asked;
        Assert.Equal((ack.RequestId, ben.Id.ToString(), ownerSession!.RoomName), (request.RequestId, request.RequesterId, request.RoomName));

        await ashaCalls.RespondToJoinRequestAsync(request.RequestId, approve: true);

        var (requestId, approved, session) = await resolved;
        Assert.Equal((ack.RequestId, true), (requestId, approved));
        // The room is the group's, named "rnchat-group-" plus the group id, and the call id is the
        // owner's.
        Assert.Equal(("rnchat-group-" + group, ben.Id.ToString(), ownerSession.CallId),
            (session!.RoomName, session.ParticipantIdentity, session.CallId));
        // Approval brings a token for joining the room.
        Assert.False(string.IsNullOrEmpty(session.Token));
    }

    [Fact]
    public async Task JoinOnARunningGroupCall_AsksTheCallsOwner()
    {
        var (asha, ben) = (S.Asha, S.Ben);
        var ashaChat = (await S.ConnectAsync(asha)).Chat;
        var benCalls = new LiveKitCallService((await S.ConnectAsync(ben)).Chat);
        var asked = StandIns.Next<JoinCallRequest>(h => benCalls.JoinRequested += h);
        // Ben starts the call, so the join request lands on his service.
        await benCalls.InviteAsync(S.TeamId, isGroup: true, isVideo: false);
        // The arguments given as null! are ones this join is not expected to reach. Online is true
        // so the join is attempted.
        var main = new MainWindowViewModel(null!, null!, new LiveKitCallService(ashaChat), Fake.Of<ILiveKitCallLauncher>().Proxy,
            null!, Fake.Of<IUserSession>().Proxy, Fake.Of<IUserDialogService>().Proxy, Fake.Of<IAudioService>().Proxy,
            Fake.InlineDispatcher(), Fake.Of<IConnectivityService>().On("get_IsOnline", _ => true).Proxy);

        // This is the running call as the chat server lists it to Asha; only Ben's call is
        // expected.
        await main.JoinActiveCallAsync(Assert.Single((await ashaChat.GetActiveCallsAsync())!));

        var request = await asked;
        Assert.Equal((asha.Id.ToString(), S.TeamId), (request.RequesterId, request.GroupId));
    }

    [Fact]
    public async Task CallOffer_OnTheCallHubConnection_ReachesTheTargetUser()
    {
        var (asha, ben) = (S.Asha, S.Ben);
        var ashaHub = new SignalRCallService(await StubSignIn.AsAsync(S.Servers, asha));
        var benHub = new SignalRCallService(await StubSignIn.AsAsync(S.Servers, ben));
        // Subscribed before connecting so the offer cannot arrive unseen.
        var offered = StandIns.Next<(string, string, string, bool)>(h => benHub.OnIncomingCallReceived += (c, n, p, v) => h((c, n, p, v)));
        try
        {
            await ashaHub.ConnectAsync(asha.Id.ToString());
            await benHub.ConnectAsync(ben.Id.ToString());

            await ashaHub.SendCallOfferAsync(ben.Id.ToString(), "LIVEKIT", isVideoCall: true);

            Assert.Equal((asha.Id.ToString(), asha.DisplayName, "LIVEKIT", true), await offered);
        }
        finally
        {
            // The hub connections close even when an assertion fails.
            await ashaHub.DisconnectAsync();
            await benHub.DisconnectAsync();
        }
    }

    [Fact]
    public async Task GuestInvite_IsCreated_Listed_AndRevoked()
    {
        var asha = S.Asha;
        var group = S.TeamId;
        var guests = new ChatGuestService(await StubSignIn.AsAsync(S.Servers, asha));

        // Three is the invite's life in days. Expiry is expected at now plus three days, give or
        // take a minute.
        var created = await guests.CreateInviteAsync(group, new CreateChatGuestInviteRequest(asha.Id.ToString(), "Maya Guest", "maya@example.org", 3));
        Assert.StartsWith("http", created.GuestLink);
        Assert.InRange(created.ExpiresAt, DateTime.UtcNow.AddDays(3).AddMinutes(-1), DateTime.UtcNow.AddDays(3).AddMinutes(1));

        var row = Assert.Single(await guests.ListInvitesAsync(group, asha.Id.ToString()));
        // The creator may revoke their own invite.
        Assert.Equal((created.InviteId, "Maya Guest", "maya@example.org", true), (row.Id, row.GuestDisplayName, row.GuestEmail, row.CanRevoke));

        await guests.RevokeInviteAsync(created.InviteId, asha.Id.ToString());
        // A revoked invite drops out of the list.
        Assert.Empty(await guests.ListInvitesAsync(group, asha.Id.ToString()));
    }

    [Fact]
    public async Task AppLock_WaitsAfterTheFreeWrongPins_AndOpensWithTheRightPinOnceTheWaitIsOver()
    {
        var store = new MemoryLockStore();
        var erased = false;
        var appLock = new AppLockService(store, () => { erased = true; return Task.CompletedTask; });
        // The cast gives the expected tuple the result's type, (bool, string?), so Equal compares
        // like with like.
        Assert.Equal((true, (string?)null), await appLock.SetPinAsync("246810", null));

        // The free wrong PINs give no wait; the one after them gets the first wait.
        for (int i = 0; i < AppLockService.FreeAttempts; i++)
            Assert.Equal((false, (TimeSpan?)null), Outcome(await appLock.TryUnlockAsync("111111")));
        Assert.Equal((false, AppLockService.Waits[0]), Outcome(await appLock.TryUnlockAsync("111111")));

        // While the wait runs even the right PIN is not checked.
        var waiting = await appLock.TryUnlockAsync("246810");
        Assert.False(waiting.Success);
        Assert.NotNull(waiting.RetryAfter);

        // Moving the lock end into the past ends the wait without sleeping.
        store.State!.LockedUntilUtc = DateTime.UtcNow.AddSeconds(-1);
        Assert.True((await appLock.TryUnlockAsync("246810")).Success);
        // A right PIN resets the failure count and erases nothing.
        Assert.Equal(0, store.State.FailedAttempts);
        Assert.False(erased);
    }

    [Fact]
    public async Task AppLock_TheLastAllowedWrongPin_ErasesLocalData_AndClearsTheLock()
    {
        var store = new MemoryLockStore();
        var erased = 0;
        var appLock = new AppLockService(store, () => { erased++; return Task.CompletedTask; });
        await appLock.SetPinAsync("246810", null);

        AppLockResult result = null!;
        // This enters WipeAfter wrong PINs in a row. Each wait is cut short so every PIN is
        // checked.
        for (int i = 0; i < AppLockService.WipeAfter; i++)
        {
            result = await appLock.TryUnlockAsync("999999");
            // State turns null once the wipe clears the lock, hence the pattern.
            if (store.State is { } s) s.LockedUntilUtc = null;   // each wait taken as over
        }

        Assert.True(result.CacheWiped);
        // Local data is erased exactly once, and the lock is no longer set.
        Assert.Equal(1, erased);
        Assert.False(await appLock.IsEnabledAsync());
    }

    private static (bool, TimeSpan?) Outcome(AppLockResult result) => (result.Success, result.RetryAfter);

    /// <summary>
    /// Keeps the lock state in memory so tests can read and move it. LoadAsync gives null before
    /// the first save.
    /// </summary>
    private sealed class MemoryLockStore : IAppLockStore
    {
        public AppLockState? State { get; private set; }
        public Task<AppLockState> LoadAsync(CancellationToken ct = default) => Task.FromResult(State!);
        public Task SaveAsync(AppLockState state, CancellationToken ct = default) { State = state; return Task.CompletedTask; }
        public Task ClearAsync(CancellationToken ct = default) { State = null; return Task.CompletedTask; }
    }
}
