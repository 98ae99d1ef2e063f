// Stands in for the chat server's filing routes (ApiBaseUrl, bearer), the ones the client's
// MeetingFilingClient calls. Records management and AI are not rebuilt (RecordsStore): locations come
// from stubs/records.json, a chat window is filed at once into the in-memory vault, and calls are never
// recorded here, so a call's filing routes answer that there is no such recorded call. Filing needs the
// records feature of the company's plan, which the billing stand-in (PortalServer) answers unpaid until
// a test switches it. Refusals are {error}, which the client shows.
//   GET  api/meetings/filing/context                 {masterData, recentLookups, memory}: records.json, where the caller filed lately
//   POST api/meetings/{meetingId}/file               404 {error}: no recorded call
//   GET  api/meetings/{meetingId}/filing/hints       404: no recorded call
//   POST api/meetings/filing/recommend-ai            {prompt} -> 403 {error} unpaid, 503 {error} paid: no AI runs here
//   GET  api/meetings/{meetingId}/filing             the call's filings (none)
//   POST api/meetings/{meetingId}/filing/attach-mom  404 {error}: no recorded call
//   POST api/chats/{conversationId}/file             {fromUtc, toUtc, workspaceId, folderId?, documentTypeId?, sensitivity}
//                                                    -> the filing (MeetingFilingDto), Success at once; FilingStatusChanged
//                                                    to the caller's devices
//   GET  api/chats/{conversationId}/filing           the chat's filings, newest first
using System.Security.Claims;
using Microsoft.AspNetCore.SignalR;

namespace GarvaRio.Stubs.Servers;

/// <summary>Maps the filing routes of the chat stand-in.</summary>
public static class RecordsApi
{
    private static readonly string[] Sensitivities = { "Public", "Internal", "Confidential", "Restricted" };

    private sealed record ChatFileRequest(DateTime FromUtc, DateTime ToUtc, Guid WorkspaceId, Guid? FolderId, Guid? DocumentTypeId,
        string? Sensitivity);

    public static void Map(WebApplication app)
    {
        var records = app.Services.GetRequiredService<RecordsStore>();
        var portal = app.Services.GetRequiredService<PortalServer>();
        var store = app.Services.GetRequiredService<ChatStore>();
        var conversations = app.Services.GetRequiredService<ConversationStore>();
        var users = app.Services.GetRequiredService<UserDirectory>();
        var hub = app.Services.GetRequiredService<IHubContext<ChatHub>>();
        var api = app.MapGroup("/api").RequireAuthorization();
        var noRecording = Results.Json(new { error = "There is no recorded call with that id: calls are not recorded on this server." },
            statusCode: 404);

        api.MapGet("/meetings/filing/context", (ClaimsPrincipal principal) =>
            CallsApi.Caller(principal, users) is { } me
                ? Results.Json(new { masterData = records.Master, recentLookups = records.RecentLookups(me.Id), memory = Array.Empty<object>() })
                : Results.Forbid());
        api.MapPost("/meetings/{meetingId:guid}/file", () => noRecording);
        api.MapGet("/meetings/{meetingId:guid}/filing/hints", () => noRecording);
        api.MapPost("/meetings/{meetingId:guid}/filing/attach-mom", () => noRecording);
        api.MapGet("/meetings/{meetingId:guid}/filing", (Guid meetingId) => Results.Json(records.FilingsOf(meetingId, null)));
        api.MapPost("/meetings/filing/recommend-ai", (ClaimsPrincipal principal) =>
            CallsApi.Caller(principal, users) is { } me && portal.IsPaid(me.Id)
                ? Results.Json(new { error = "No AI runs on this server, so it recommends no place." }, statusCode: 503)
                : Results.Json(new { error = "AI recommendations are not part of your company's plan." }, statusCode: 403));

        api.MapPost("/chats/{conversationId}/file", async (string conversationId, ChatFileRequest request, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is not { } me) return Results.Forbid();
            if (!ChatHub.PeopleOf(conversationId, users).Contains(me.Id)) return Refused(403, "You are not in this conversation.");
            if (!portal.IsPaid(me.Id)) return Refused(403, "Filing to the Vault is not part of your company's plan.");
            if (records.Master.Workspaces.FirstOrDefault(w => w.Id == request.WorkspaceId) is not { } workspace)
                return Refused(404, "There is no such workspace.");
            if (!workspace.CanFile) return Refused(403, $"You cannot file into {workspace.Name}.");
            var folder = request.FolderId is { } folderId ? records.Master.Folders.FirstOrDefault(f => f.Id == folderId && f.WorkspaceId == workspace.Id) : null;
            if (request.FolderId is not null && folder is null) return Refused(404, $"{workspace.Name} has no such folder.");
            var sensitivity = Sensitivities.FirstOrDefault(s => string.Equals(s, request.Sensitivity, StringComparison.OrdinalIgnoreCase));
            if (sensitivity is null) return Refused(400, "Unknown sensitivity.");
            var (from, to) = (ChatHub.AsUtc(request.FromUtc), ChatHub.AsUtc(request.ToUtc));
            bool hasMessages = store.History(conversationId, conversations.VisibleFrom(conversationId, me.Id))
                .Any(m => !m.IsDeleted && m.Timestamp >= from && m.Timestamp < to);
            if (!hasMessages) return Refused(400, "The chat has no messages in that window.");

            var filing = records.FileInto(me.Id, null, conversationId, $"{ChatTitle(conversationId, me, users)} {from:yyyy-MM-dd} – {to.AddTicks(-1):yyyy-MM-dd}",
                workspace, folder, sensitivity);
            await hub.Clients.Group(ChatHub.UserGroup(me.Id)).SendAsync("FilingStatusChanged", new
            {
                filingId = filing.Id, meetingId = (Guid?)null, conversationId, status = filing.Status, error = filing.Error, path = filing.Path,
            });
            return Results.Json(filing);
        });

        api.MapGet("/chats/{conversationId}/filing", (string conversationId, ClaimsPrincipal principal) =>
            CallsApi.Caller(principal, users) is { } me && ChatHub.PeopleOf(conversationId, users).Contains(me.Id)
                ? Results.Json(records.FilingsOf(null, conversationId))
                : Results.Forbid());
    }

    private static IResult Refused(int status, string error) => Results.Json(new { error }, statusCode: status);

    /// <summary>The record's name for a chat: the group's, or the two people's.</summary>
    private static string ChatTitle(string conversationId, StubUser me, UserDirectory users) =>
        ChatStore.DirectParticipants(conversationId) is { } pair
            ? $"Chat of {me.DisplayName} and {users.Find((pair.Item1 == me.Id ? pair.Item2 : pair.Item1).ToString())?.DisplayName}"
            : $"Chat of {users.FindGroup(conversationId)?.Name}";
}
