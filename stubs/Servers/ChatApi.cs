// Stands in for the chat server's HTTP side (setting ApiBaseUrl): the hub at /chathub and the
// api/... routes the client calls, with bearer tokens from the identity stand-in:
//   POST api/file/upload              multipart part "file" (at most 100 MiB) -> {systemFileName: "guid[.ext]"}
//   GET  api/file/download/{id}       the stored bytes
//   the routes of CallsApi (calls, guest invites, call history), MessagesApi (seen-by, search, shared
//   media, profile), MeetingsApi (meetings, calendar, leave, holidays, a meeting's guest lobby),
//   RecordsApi (filing), IntelligenceApi (meeting intelligence and search) and RecordingApi (recording,
//   live transcription); each file lists its routes, the hub's partial files (ChatHub*.cs) its methods.
// A change of a user's plan at the portal stand-in goes to their devices as FeaturesChanged.
// Routes match case-insensitively, as the client spells some of them with capitals.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.SignalR;

namespace GarvaRio.Stubs.Servers;

/// <summary>Sets up the chat stand-in app: authentication, the hub and the HTTP routes.</summary>
public static partial class ChatApi
{
    /// <summary>The client's own ceiling (AttachmentLimits.MaxBytes); a larger file is answered 413.</summary>
    public const long MaxAttachmentBytes = 100L * 1024 * 1024;

    /// <summary>An extension the client's attachment id accepts (AttachmentPath: 1 to 10 letters or digits).</summary>
    [GeneratedRegex(@"^\.[A-Za-z0-9]{1,10}$")]
    private static partial Regex IdExtension();

    public static void AddServices(WebApplicationBuilder builder, IdentityServer identity, ChatStore store, UserDirectory users,
        PortalServer portal, RecordsStore records)
    {
        builder.Services.AddSingleton(store);
        builder.Services.AddSingleton(users);
        builder.Services.AddSingleton(portal);
        builder.Services.AddSingleton(records);
        builder.Services.AddSignalR();
        CallsApi.AddServices(builder);
        MessagesApi.AddServices(builder);
        MeetingsApi.AddServices(builder);
        identity.AddBearerAuthentication(builder.Services, o => o.Events = new()
        {
            // Browsers and the WebSocket transport cannot send headers: the token rides on the query.
            OnMessageReceived = context =>
            {
                string? token = context.Request.Query["access_token"];
                if (!string.IsNullOrEmpty(token) && context.HttpContext.Request.Path.StartsWithSegments("/chathub"))
                    context.Token = token;
                return Task.CompletedTask;
            },
        });
        // Room for the largest attachment plus the multipart framing around it.
        builder.Services.Configure<KestrelServerOptions>(o => o.Limits.MaxRequestBodySize = MaxAttachmentBytes + 1024 * 1024);
        builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = MaxAttachmentBytes + 1024 * 1024);
    }

    public static void Map(WebApplication app, ChatStore store)
    {
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapHub<ChatHub>("/chathub");
        var hub = app.Services.GetRequiredService<IHubContext<ChatHub>>();
        app.Services.GetRequiredService<PortalServer>().PlanChanged += userId =>
            _ = hub.Clients.Group(ChatHub.UserGroup(userId)).SendAsync("FeaturesChanged");
        CallsApi.Map(app);
        MessagesApi.Map(app);
        MeetingsApi.Map(app);
        RecordsApi.Map(app);
        IntelligenceApi.Map(app);
        RecordingApi.Map(app);
        app.MapPost("/api/file/upload", (HttpRequest request) => UploadAsync(request, store)).RequireAuthorization();
        app.MapGet("/api/file/download/{id}", (string id) =>
            store.ReadFile(id) is { } file
                ? Results.File(file.Bytes, file.ContentType, file.FileName)
                : Results.NotFound()).RequireAuthorization();
    }

    private static async Task<IResult> UploadAsync(HttpRequest request, ChatStore store)
    {
        if (!request.HasFormContentType) return Results.BadRequest(new { message = "multipart/form-data expected." });
        var form = await request.ReadFormAsync();
        var file = form.Files["file"];
        if (file is null || file.Length == 0) return Results.BadRequest(new { message = "The part \"file\" is missing or empty." });
        if (file.Length > MaxAttachmentBytes) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);

        string extension = Path.GetExtension(file.FileName);
        string id = Guid.NewGuid() + (IdExtension().IsMatch(extension) ? extension.ToLowerInvariant() : string.Empty);
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        store.SaveFile(id, new ChatStore.StoredFile(buffer.ToArray(), Path.GetFileName(file.FileName),
            string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType));
        return Results.Json(new { systemFileName = id });
    }
}
