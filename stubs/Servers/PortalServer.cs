// Stands in for the Portal (setting PortalApiUrl), with bearer tokens from the identity stand-in.
// Billing and seat registration are not rebuilt: this is a billing stand-in that answers UNPAID. Every
// user holds a registered, active seat whose workspace has no paid plan, so
//   GET  api/me/registration           {isRegistered:true, isActive:true, effectiveAccessLevel:"blocked"}
//                                      - access "none": the app's registration gate refuses sign-in
//   GET  api/me/features               every feature "upsell": no paid feature is enabled
//   GET  api/me/subscription           {planName:"Subscription ended", renewalDate:null, tenantState:"Ended"}
//                                      - the plan as the registration gate sees it
//   GET  api/me/billing-summary        404: nothing is billed
//   GET  api/team-inbox/notices        404: this deployment has no team inbox
// Only a test's own call switches a user to paid (MarkPaid, in process; no route does it): then the
// seat has full access, every feature is enabled and the plan and a zero bill are answered.
// Support tickets are a small working replacement, in memory (the routes SupportClient names):
//   POST api/support/crashes                 {accepted:true}, the report kept
//   POST api/support/tickets                 the new ticket's summary {id, number, ...}
//   POST api/support/tickets/{id}/attachments  multipart "kind" + "file" -> {id, kind, fileName, size}
//   GET  api/support/tickets                 {items:[...]} of the caller's tickets, newest first
//   GET  api/support/tickets/{id}            the detail with its events and files; 404 for another user's
//   POST api/support/tickets/{id}/replies    {body}: a reply event
// The records routes (Ask, search, links) are in PortalServer.Records.cs.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarvaRio.Stubs.Servers;

/// <summary>Sets up the portal stand-in app and holds its state.</summary>
public sealed partial class PortalServer
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private static readonly string[] FeatureNames =
        { "recording", "transcription", "mom", "liveCaptions", "remoteControl", "records", "recordsMeetings", "recordsAi", "voiceAssistant" };

    private readonly UserDirectory _users;
    private readonly RecordsStore _records;
    private readonly ConcurrentDictionary<Guid, string> _paidPlans = new();
    private readonly ConcurrentDictionary<Guid, Ticket> _tickets = new();
    private readonly ConcurrentQueue<JsonElement> _crashes = new();
    private int _lastTicketNumber;

    public PortalServer(UserDirectory users, RecordsStore records)
    {
        _users = users;
        _records = records;
    }

    /// <summary>The crash reports received, as sent.</summary>
    public IReadOnlyCollection<JsonElement> Crashes => _crashes.ToArray();

    /// <summary>Switches the user's workspace to the paid plan <paramref name="planName"/>. Tests only.</summary>
    public void MarkPaid(Guid userId, string planName)
    {
        _paidPlans[userId] = planName;
        PlanChanged?.Invoke(userId);
    }

    /// <summary>Raised with the user whose plan changed; the chat stand-in tells their devices (FeaturesChanged).</summary>
    public event Action<Guid>? PlanChanged;

    /// <summary>Whether a test switched the user's workspace to a paid plan; the other hosts' stand-ins ask this.</summary>
    public bool IsPaid(Guid userId) => _paidPlans.ContainsKey(userId);

    public void AddServices(WebApplicationBuilder builder, IdentityServer identity) =>
        identity.AddBearerAuthentication(builder.Services);

    public void Map(WebApplication app)
    {
        app.UseAuthentication();
        app.UseAuthorization();
        var api = app.MapGroup("/api").RequireAuthorization();

        api.MapGet("/me/registration", (HttpContext http) => Results.Json(new
        {
            isRegistered = true,
            isActive = true,
            effectiveAccessLevel = PaidPlan(http) is null ? "blocked" : "full",
            readOnlyUntil = (DateTimeOffset?)null,
        }, Json));
        api.MapGet("/me/features", (HttpContext http) =>
        {
            string mode = PaidPlan(http) is null ? "upsell" : "enabled";
            return Results.Json(FeatureNames.ToDictionary(name => name, _ => mode), Json);
        });
        api.MapGet("/me/subscription", (HttpContext http) => PaidPlan(http) is { } plan
            ? Results.Json(new { planName = plan, renewalDate = (DateTimeOffset?)null, tenantState = "Active" }, Json)
            : Results.Json(new { planName = "Subscription ended", renewalDate = (DateTimeOffset?)null, tenantState = "Ended" }, Json));
        api.MapGet("/me/billing-summary", (HttpContext http) => PaidPlan(http) is null
            ? Results.NotFound()
            : Results.Json(new
            {
                mode = "Paid",
                monthUsageInr = 0m,
                gstApplied = false,
                storageUsedBytes = 0L,
                storageCapGb = 0,
                byFeature = Array.Empty<object>(),
            }, Json));
        api.MapGet("/team-inbox/notices", () => Results.NotFound());

        api.MapPost("/support/crashes", async (HttpRequest request) =>
        {
            _crashes.Enqueue(await JsonSerializer.DeserializeAsync<JsonElement>(request.Body, Json));
            return Results.Json(new { accepted = true }, Json);
        });
        api.MapPost("/support/tickets", CreateTicketAsync);
        api.MapGet("/support/tickets", (HttpContext http) => Results.Json(new
        {
            items = _tickets.Values.Where(t => t.OwnerId == Caller(http)).OrderByDescending(t => t.CreatedAt).Select(t => t.Summary()),
        }, Json));
        api.MapGet("/support/tickets/{id:guid}", (Guid id, HttpContext http) =>
            MyTicket(id, http) is { } ticket ? Results.Json(ticket.Detail(), Json) : Results.NotFound());
        api.MapPost("/support/tickets/{id:guid}/attachments", AddAttachmentAsync);
        api.MapPost("/support/tickets/{id:guid}/replies", async (Guid id, HttpContext http) =>
        {
            if (MyTicket(id, http) is not { } ticket) return Results.NotFound();
            var reply = await JsonSerializer.DeserializeAsync<ReplyRequest>(http.Request.Body, Json);
            if (string.IsNullOrWhiteSpace(reply?.Body)) return Results.BadRequest(new { error = "The reply is empty." });
            ticket.AddEvent(new TicketEvent("reply", _users.Find(Caller(http).ToString())?.DisplayName, false, reply.Body, null, DateTimeOffset.UtcNow));
            return Results.Ok();
        });
        MapRecords(api);
    }

    private async Task<IResult> CreateTicketAsync(HttpRequest http)
    {
        var request = await JsonSerializer.DeserializeAsync<TicketRequest>(http.Body, Json);
        if (request is null || string.IsNullOrWhiteSpace(request.Title) || string.IsNullOrWhiteSpace(request.Type))
            return Results.BadRequest(new { error = "A ticket needs a type and a title." });
        var ticket = new Ticket(Guid.NewGuid(), $"T-{Interlocked.Increment(ref _lastTicketNumber):D4}", Caller(http.HttpContext), request, DateTimeOffset.UtcNow);
        _tickets[ticket.Id] = ticket;
        return Results.Json(ticket.Summary(), Json);
    }

    private async Task<IResult> AddAttachmentAsync(Guid id, HttpContext http)
    {
        if (MyTicket(id, http) is not { } ticket) return Results.NotFound();
        if (!http.Request.HasFormContentType) return Results.BadRequest(new { error = "multipart/form-data expected." });
        var form = await http.Request.ReadFormAsync();
        if (form.Files["file"] is not { Length: > 0 } file) return Results.BadRequest(new { error = "The part \"file\" is missing or empty." });
        var attachment = new TicketAttachment(Guid.NewGuid(), form["kind"].ToString(), Path.GetFileName(file.FileName), file.Length);
        ticket.AddAttachment(attachment);
        return Results.Json(attachment, Json);
    }

    private static Guid Caller(HttpContext http) =>
        Guid.TryParse(http.User.FindFirst("sub")?.Value, out var id) ? id : Guid.Empty;

    private string? PaidPlan(HttpContext http) => _paidPlans.TryGetValue(Caller(http), out var plan) ? plan : null;

    private Ticket? MyTicket(Guid id, HttpContext http) =>
        _tickets.TryGetValue(id, out var ticket) && ticket.OwnerId == Caller(http) ? ticket : null;

    private sealed record ReplyRequest(string? Body);

    private sealed record TicketRequest(string? Type, string? Title, string? Description, string? Frequency, string? CorrelationId,
        string? Product, string? AppVersion, string? Platform, string? OsVersion, string? DeviceModel);

    private sealed record TicketEvent(string Kind, string? AuthorName, bool FromStaff, string? Body, string? Status, DateTimeOffset At);

    private sealed record TicketAttachment(Guid Id, string Kind, string FileName, long Size);

    /// <summary>One ticket; its lists are changed under the ticket's own lock.</summary>
    private sealed class Ticket(Guid id, string number, Guid ownerId, TicketRequest request, DateTimeOffset createdAt)
    {
        private readonly List<TicketEvent> _events = new();
        private readonly List<TicketAttachment> _attachments = new();
        private DateTimeOffset _updatedAt = createdAt;

        public Guid Id => id;
        public Guid OwnerId => ownerId;
        public DateTimeOffset CreatedAt { get; } = createdAt;

        public void AddEvent(TicketEvent e) { lock (_events) { _events.Add(e); _updatedAt = e.At; } }

        public void AddAttachment(TicketAttachment a) { lock (_events) _attachments.Add(a); }

        public object Summary()
        {
            lock (_events)
                return new { id, number, type = request.Type, title = request.Title, status = "new", product = request.Product ?? "chat", createdAt = CreatedAt, updatedAt = _updatedAt };
        }

        public object Detail()
        {
            lock (_events)
                return new
                {
                    id, number, type = request.Type, title = request.Title, description = request.Description ?? string.Empty,
                    status = "new", product = request.Product ?? "chat", frequency = request.Frequency,
                    appVersion = request.AppVersion, platform = request.Platform, createdAt = CreatedAt, updatedAt = _updatedAt,
                    events = _events.ToArray(), attachments = _attachments.ToArray(),
                };
        }
    }
}
