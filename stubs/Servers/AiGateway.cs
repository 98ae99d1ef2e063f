// Stands in for the AI gateway (setting AiGatewayUrl). Speech recognition is not rebuilt: the one
// route the client calls, POST /api/voice/transcribe (bearer), answers as the client's
// Voice/GatewaySpeechToTextProvider reads it: 403 {message} ("not entitled") while the billing
// stand-in (PortalServer) answers the caller unpaid, else 503 ("unavailable"), as no speech-to-text
// service runs here.
using System.Security.Claims;

namespace GarvaRio.Stubs.Servers;

/// <summary>Sets up the AI gateway stand-in app.</summary>
public static class AiGateway
{
    public const string NotEntitledMessage = "Voice is not part of your company's plan.";

    public static void AddServices(WebApplicationBuilder builder, IdentityServer identity) =>
        identity.AddBearerAuthentication(builder.Services);

    public static void Map(WebApplication app, PortalServer portal)
    {
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapPost("/api/voice/transcribe", (ClaimsPrincipal principal) =>
            Guid.TryParse(principal.FindFirst("sub")?.Value, out var id) && portal.IsPaid(id)
                ? Results.Text("No speech-to-text service runs on this server.", statusCode: StatusCodes.Status503ServiceUnavailable)
                : Results.Json(new { message = NotEntitledMessage }, statusCode: StatusCodes.Status403Forbidden)).RequireAuthorization();
    }
}
