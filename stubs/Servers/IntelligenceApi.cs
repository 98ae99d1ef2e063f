// Stands in for the chat server's meeting-intelligence routes (ApiBaseUrl, bearer), the ones the call
// window and the meeting intelligence and search windows call. Transcripts and AI are not rebuilt:
// calls are not recorded here, so there is no meeting to show, ask or act on, and a search finds none.
//   GET   api/meetings/by-room/{roomName}               404: no meeting (the call window's "no meeting")
//   GET   api/meetings/{id}/intelligence                404 ("This meeting is no longer available.")
//   POST  api/meetings/{id}/intelligence/ask            404 with the reason
//   GET   api/meetings/{id}/actions                     404
//   PATCH api/meetings/{id}/actions/{itemId}            404 with the reason
//   POST  api/meetings/{id}/followup                    404
//   POST  api/meetings/search                           {question, ...} -> MsAnswer: no evidence, 0 meetings searched
//   GET   api/meetings/metrics?days=                    MsMetrics: no transcripts; the searches run in those days
using System.Collections.Concurrent;
using System.Security.Claims;

namespace GarvaRio.Stubs.Servers;

/// <summary>Maps the meeting-intelligence routes of the chat stand-in.</summary>
public static class IntelligenceApi
{
    public static void Map(WebApplication app)
    {
        var users = app.Services.GetRequiredService<UserDirectory>();
        var searches = new ConcurrentQueue<DateTime>();
        var api = app.MapGroup("/api/meetings").RequireAuthorization();
        var noMeeting = Results.Text("There is no recorded meeting with that id: calls are not recorded on this server.", statusCode: 404);

        api.MapGet("/by-room/{roomName}", () => Results.NotFound());
        api.MapGet("/{id}/intelligence", () => Results.NotFound());
        api.MapPost("/{id}/intelligence/ask", () => noMeeting);
        api.MapGet("/{id}/actions", () => Results.NotFound());
        api.MapPatch("/{id}/actions/{itemId}", () => noMeeting);
        api.MapPost("/{id}/followup", () => Results.NotFound());

        api.MapPost("/search", (ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is null) return Results.Forbid();
            searches.Enqueue(DateTime.UtcNow);
            return Results.Json(new
            {
                answer = "No meeting with a transcript matches: calls are not recorded on this server.",
                citations = Array.Empty<object>(),
                confidence = 0.0,
                evidenced = false,
                meetingsSearched = 0,
            });
        });

        api.MapGet("/metrics", (int? days, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is null) return Results.Forbid();
            var since = DateTime.UtcNow.AddDays(-(days ?? 30));
            return Results.Json(new
            {
                meetingsWithTranscript = 0,
                summaryOpenedPercent = 0.0,
                askUsedPercent = 0.0,
                questionsAsked = 0,
                searchesRun = searches.Count(at => at >= since),
                suggestedActions = 0,
                suggestedActionsConfirmedPercent = 0.0,
                followUpsGenerated = 0,
                averageAiCostPerMeetingHour = (double?)null,
                costNote = "No AI runs on this server.",
            });
        });
    }
}
