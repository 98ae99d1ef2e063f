// Stands in for the AI gateway (setting AiGatewayUrl). Speech recognition is not rebuilt: the one
// route the client calls, POST /api/voice/transcribe (bearer), answers 403 {message}, which the
// client (Voice/GatewaySpeechToTextProvider) shows as "not entitled" - its own path for a gateway
// that does not transcribe for this account.
namespace GarvaRio.Stubs.Servers;

/// <summary>Sets up the AI gateway stand-in app.</summary>
public static class AiGateway
{
    public const string NotEntitledMessage = "Speech recognition is not available on this server.";

    public static void AddServices(WebApplicationBuilder builder, IdentityServer identity) =>
        identity.AddBearerAuthentication(builder.Services);

    public static void Map(WebApplication app)
    {
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapPost("/api/voice/transcribe", () =>
            Results.Json(new { message = NotEntitledMessage }, statusCode: StatusCodes.Status403Forbidden)).RequireAuthorization();
    }
}
