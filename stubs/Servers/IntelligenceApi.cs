// Stands in for the chat server's meeting-intelligence routes (ApiBaseUrl, bearer), the ones the call
// window and the meeting intelligence and search windows call. Transcripts and AI are not rebuilt:
// calls are not recorded here, so there is no meeting to show, ask or act on, and search and its
// metrics are not available (the windows' own "not available" path).
//   GET   api/meetings/by-room/{roomName}               404: no meeting (the call window's "no meeting")
//   GET   api/meetings/{id}/intelligence                404 ("This meeting is no longer available.")
//   POST  api/meetings/{id}/intelligence/ask            404 with the reason
//   GET   api/meetings/{id}/actions                     404
//   PATCH api/meetings/{id}/actions/{itemId}            404 with the reason
//   POST  api/meetings/{id}/followup                    404
//   POST  api/meetings/search                           503 with the reason: no AI searches transcripts here
//   GET   api/meetings/metrics?days=                    503: no AI runs here

namespace GarvaRio.Stubs.Servers;

/// <summary>Maps the meeting-intelligence routes of the chat stand-in.</summary>
public static class IntelligenceApi
{
    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("/api/meetings").RequireAuthorization();
        var noMeeting = Results.Text("There is no recorded meeting with that id: calls are not recorded on this server.", statusCode: 404);

        api.MapGet("/by-room/{roomName}", () => Results.NotFound());
        api.MapGet("/{id}/intelligence", () => Results.NotFound());
        api.MapPost("/{id}/intelligence/ask", () => noMeeting);
        api.MapGet("/{id}/actions", () => Results.NotFound());
        api.MapPatch("/{id}/actions/{itemId}", () => noMeeting);
        api.MapPost("/{id}/followup", () => Results.NotFound());

        api.MapPost("/search", () => Results.Text("Meeting search is not available: no AI runs on this server.", statusCode: 503));
        api.MapGet("/metrics", () => Results.Text("No AI runs on this server.", statusCode: 503));
    }
}
