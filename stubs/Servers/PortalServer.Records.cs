// Stands in for the portal's records routes (PortalApiUrl, bearer), the ones the client's
// PortalApiService calls for Ask and for linking a call or chat to a record. The vault is RecordsStore,
// shared with the chat stand-in's filing routes; no AI is rebuilt. All of it is the records feature of
// the company's plan, which the billing stand-in answers unpaid until a test switches it.
//   POST api/records/ask                  {question} -> 403 {error} unpaid; 503 {error} paid: no AI answers here
//   GET  api/records/search?q=            the records whose title or place holds q, newest first (RecordSearchHitDto)
//   POST api/records/{recordId}/links     {meetingId, conversationId}: links the call or chat; 404 for no such record
namespace GarvaRio.Stubs.Servers;

public sealed partial class PortalServer
{
    private sealed record LinkRequest(Guid? MeetingId, string? ConversationId);

    private void MapRecords(RouteGroupBuilder api)
    {
        var notInPlan = Results.Json(new { error = "Records are not part of your company's plan." }, Json, statusCode: 403);

        api.MapPost("/records/ask", (HttpContext http) => PaidPlan(http) is null
            ? notInPlan
            : Results.Json(new { error = "No AI runs on this server, so the Vault cannot answer questions." }, Json, statusCode: 503));

        api.MapGet("/records/search", (string q, HttpContext http) => PaidPlan(http) is null
            ? notInPlan
            : Results.Json(_records.Search(q).Select(r => new { recordId = r.Id, title = r.Title, path = r.Path }), Json));

        api.MapPost("/records/{recordId:guid}/links", (Guid recordId, LinkRequest body, HttpContext http) =>
            PaidPlan(http) is null ? notInPlan
            : body.MeetingId is null && string.IsNullOrWhiteSpace(body.ConversationId) ? Results.BadRequest(new { error = "Name a call or a chat to link." })
            : _records.Link(recordId, body.MeetingId, body.ConversationId) ? Results.NoContent()
            : Results.NotFound());
    }
}
