// Stands in for the chat server's call routes (ApiBaseUrl, bearer), the ones the client's LiveKitService,
// CallHistoryService, ChatGuestService and ActiveCallsStore call:
//   POST   api/LiveKit/session                    LiveKitSessionRequest -> a session in the person's or group's room
//   POST   api/LiveKit/self-test                  -> LiveKitSelfTestResponse (one room, publisher + subscriber)
//   GET    api/calls/active                       -> the calls in progress the caller can see (ActiveCallDto)
//   GET    api/calls/history?userId=              -> the caller's finished calls, newest first
//   POST   api/groups/{groupId}/guest-invites     CreateChatGuestInviteRequest -> ChatGuestInviteResult
//   GET    api/groups/{groupId}/guest-invites?callerId=   -> the group's live invites (ChatGuestInviteRow)
//   DELETE api/guest-invites/{inviteId}?callerId=         revokes
//   POST   api/remote-control/sessions         {roomName, controllerIdentity} -> {sessionId}; 403 unless the caller is in that call
//   POST   api/remote-control/sessions/{id}/end {reason}
// The caller is the token's `sub`; a refusal answers its reason as plain text. No e-mail is sent, so an
// invite's link is for the host to pass on (EmailSent false).
using System.Security.Claims;
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

/// <summary>Sets up the call store, the LiveKit session minting and the call routes of the chat stand-in.</summary>
public static class CallsApi
{
    public static void AddServices(WebApplicationBuilder builder)
    {
        builder.Services.AddSingleton<CallStore>();
        builder.Services.AddSingleton(new LiveKitTokens(builder.Configuration["LiveKit:Url"] ?? "ws://localhost:7880"));
    }

    public static void Map(WebApplication app)
    {
        var calls = app.Services.GetRequiredService<CallStore>();
        var liveKit = app.Services.GetRequiredService<LiveKitTokens>();
        var users = app.Services.GetRequiredService<UserDirectory>();

        app.MapPost("/api/LiveKit/session", (LiveKitSessionRequest request, ClaimsPrincipal principal) =>
        {
            if (Caller(principal, users) is not { } me) return Results.Forbid();
            string room;
            if (request.IsGroup)
            {
                var group = users.FindGroup(request.TargetId);
                if (group is null) return Results.NotFound();
                if (!group.Members.Contains(me.Id)) return Results.Text("You are not a member of this group.", statusCode: 403);
                room = CallStore.GroupRoom(group.Id);
            }
            else
            {
                if (users.Find(request.TargetId) is not { } peer) return Results.NotFound();
                room = CallStore.DirectRoom(me.Id, peer.Id);
            }
            lock (calls.Gate)
            {
                var call = calls.ByRoom(room);
                return Results.Json(liveKit.Session(me, room, me.Id.ToString(), request.StartWithVideo,
                    call?.CallId, call?.OwnerId == me.Id));
            }
        }).RequireAuthorization();

        app.MapPost("/api/LiveKit/self-test", (ClaimsPrincipal principal) =>
        {
            if (Caller(principal, users) is not { } me) return Results.Forbid();
            string room = "rnchat-selftest-" + Guid.NewGuid();
            return Results.Json(new LiveKitSelfTestResponse
            {
                RoomName = room,
                Publisher = liveKit.Session(me, room, CallIdentity.NewDeviceIdentity(me.Id.ToString()), true),
                Subscriber = liveKit.Session(me, room, CallIdentity.NewDeviceIdentity(me.Id.ToString()), false),
            });
        }).RequireAuthorization();

        app.MapGet("/api/calls/active", (ClaimsPrincipal principal) =>
        {
            if (Caller(principal, users) is not { } me) return Results.Forbid();
            lock (calls.Gate)
                return Results.Json(calls.All
                    .Where(c => c.Group is { } g ? g.Members.Contains(me.Id) : c.OwnerId == me.Id || c.PeerId == me.Id)
                    .Select(c => ToActiveCall(c, users))
                    .ToList());
        }).RequireAuthorization();

        app.MapGet("/api/calls/history", (string? userId, ClaimsPrincipal principal) =>
        {
            if (Caller(principal, users) is not { } me) return Results.Forbid();
            if (!string.IsNullOrEmpty(userId) && users.Find(userId)?.Id != me.Id)
                return Results.Text("You can only read your own call history.", statusCode: 403);
            return Results.Json(calls.History(me.Id));
        }).RequireAuthorization();

        app.MapPost("/api/groups/{groupId}/guest-invites", (string groupId, CreateChatGuestInviteRequest request,
            HttpRequest http, ClaimsPrincipal principal) =>
        {
            if (Caller(principal, users) is not { } me) return Results.Forbid();
            if (users.FindGroup(groupId) is not { } group) return Results.Text("Unknown group.", statusCode: 404);
            if (!group.Members.Contains(me.Id)) return Results.Text("Only a member of the group can invite guests.", statusCode: 403);
            int days = Math.Clamp(request.ExpiresInDays ?? 7, 1, 90);
            var (invite, key) = calls.CreateInvite(group, me.Id, request.GuestName, request.GuestEmail, days);
            string link = $"{http.Scheme}://{http.Host}/guest/{invite.Id}?key={key}";
            return Results.Json(new ChatGuestInviteResult(invite.Id, link, invite.ExpiresAt, EmailSent: false));
        }).RequireAuthorization();

        app.MapGet("/api/groups/{groupId}/guest-invites", (string groupId, ClaimsPrincipal principal) =>
        {
            if (Caller(principal, users) is not { } me) return Results.Forbid();
            if (users.FindGroup(groupId) is not { } group) return Results.Text("Unknown group.", statusCode: 404);
            if (!group.Members.Contains(me.Id)) return Results.Text("Only a member of the group can see its invites.", statusCode: 403);
            return Results.Json(calls.LiveInvites(group.Id));
        }).RequireAuthorization();

        app.MapDelete("/api/guest-invites/{inviteId:guid}", (Guid inviteId, ClaimsPrincipal principal) =>
        {
            if (Caller(principal, users) is not { } me) return Results.Forbid();
            if (calls.FindInvite(inviteId) is not { } invite) return Results.Text("Unknown invite.", statusCode: 404);
            if (users.FindGroup(invite.GroupId.ToString())?.Members.Contains(me.Id) != true)
                return Results.Text("Only a member of the group can revoke its invites.", statusCode: 403);
            calls.Revoke(invite);
            return Results.NoContent();
        }).RequireAuthorization();

        MapRemoteControl(app, calls, users);
    }

    private sealed record RemoteControlStart(string RoomName, string ControllerIdentity);

    private sealed record RemoteControlEnd(string? Reason);

    private static void MapRemoteControl(WebApplication app, CallStore calls, UserDirectory users)
    {
        app.MapPost("/api/remote-control/sessions", (RemoteControlStart body, ClaimsPrincipal principal) =>
        {
            if (Caller(principal, users) is not { } me) return Results.Forbid();
            return calls.StartRemoteControl(body.RoomName, me.Id, body.ControllerIdentity) is { } session
                ? Results.Json(new { sessionId = session.Id })
                : Results.Text("You are not in a call in that room.", statusCode: 403);
        }).RequireAuthorization();

        app.MapPost("/api/remote-control/sessions/{id}/end", (string id, RemoteControlEnd body, ClaimsPrincipal principal) =>
        {
            if (Caller(principal, users) is not { } me) return Results.Forbid();
            return calls.EndRemoteControl(id, me.Id, body.Reason) ? Results.NoContent() : Results.NotFound();
        }).RequireAuthorization();
    }

    /// <summary>A call in progress as the client's banner and chat rows show it; run under the store's lock.</summary>
    public static ActiveCallDto ToActiveCall(CallStore.Call call, UserDirectory users)
    {
        var people = call.People.Select(id => users.Find(id.ToString())).OfType<StubUser>()
            .Select(u => new ActiveCallParticipant { UserId = u.Id.ToString(), DisplayName = u.DisplayName })
            .ToList();
        return new ActiveCallDto
        {
            Kind = call.IsGroup ? ActiveCallKind.GroupCall : ActiveCallKind.Dm,
            CallKey = call.CallKey,
            Title = call.Group?.Name ?? users.Find(call.OwnerId.ToString())?.DisplayName ?? string.Empty,
            ConversationId = call.ConversationId,
            IsGroupConversation = call.IsGroup,
            CallId = call.CallId,
            Participants = people,
            ParticipantCount = people.Count,
            StartedUtc = call.StartedUtc,
        };
    }

    private static StubUser? Caller(ClaimsPrincipal principal, UserDirectory users) =>
        users.Find(principal.FindFirst("sub")?.Value);
}
