// Stands in for the chat server's LiveKit recording, minutes and live-transcription routes (ApiBaseUrl,
// bearer), the ones the WPF call window and LiveCaptionClient call. The media server, its recorder and
// speech-to-text are not rebuilt, so each answers the client's own "not available" path: recording
// cannot start, there is no recording to stop, fetch or summarise, and captions are refused - as not in
// the plan while the billing stand-in (PortalServer) answers unpaid, else as unavailable.
//   POST api/LiveKit/recording/start?roomName=&recorderUserId=   503: no recorder
//   POST api/LiveKit/recording/stop?egressId=&roomName=          404: no such recording
//   GET  api/LiveKit/recording/download?fileName=                404
//   POST api/LiveKit/recording/generate-mom                      404: no such recording
//   GET  api/LiveKit/transcribe/session?language=                403 {reason:"not_entitled"} unpaid; 503 paid
//   POST api/LiveKit/transcribe/session/end                      204 (no session runs)
using System.Security.Claims;

namespace GarvaRio.Stubs.Servers;

/// <summary>Maps the recording and transcription routes of the chat stand-in.</summary>
public static class RecordingApi
{
    public static void Map(WebApplication app)
    {
        var users = app.Services.GetRequiredService<UserDirectory>();
        var portal = app.Services.GetRequiredService<PortalServer>();
        var api = app.MapGroup("/api/LiveKit").RequireAuthorization();
        var noRecording = Results.Text("There is no such recording: calls are not recorded on this server.", statusCode: 404);

        api.MapPost("/recording/start", () => Results.Text("No recorder runs on this server.", statusCode: 503));
        api.MapPost("/recording/stop", () => noRecording);
        api.MapGet("/recording/download", () => noRecording);
        api.MapPost("/recording/generate-mom", () => noRecording);
        api.MapGet("/transcribe/session", (ClaimsPrincipal principal) =>
            CallsApi.Caller(principal, users) is { } me && portal.IsPaid(me.Id)
                ? Results.Text("No speech-to-text service runs on this server.", statusCode: 503)
                : Results.Json(new { reason = "not_entitled" }, statusCode: 403));
        api.MapPost("/transcribe/session/end", () => Results.NoContent());
    }
}
