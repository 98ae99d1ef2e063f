// Starts the stand-in servers in this process, each host its own app on its own address:
//   chat server      (ApiBaseUrl)          ChatApi + ChatHub
//   identity server  (Identity:Authority)  IdentityServer
//   AI gateway       (AiGatewayUrl)        AiGateway
//   portal           (PortalApiUrl)        PortalServer
// Used by Program (command line) and by tests (free loopback ports).
using System.Net;
using Microsoft.AspNetCore.DataProtection;

namespace GarvaRio.Stubs.Servers;

/// <summary>The one entry that starts every stand-in.</summary>
public static class StubServers
{
    /// <summary>
    /// Starts the stand-ins on the addresses in <paramref name="options"/> (a free loopback port for
    /// each one left null) and returns their addresses. The identity server starts first: its address
    /// is the issuer the others check tokens against.
    /// </summary>
    public static async Task<RunningStubServers> StartAsync(StubServerOptions options, CancellationToken ct = default)
    {
        var users = new UserDirectory(options.UsersFile ?? Path.Combine(AppContext.BaseDirectory, "users.json"));
        var signInAs = string.IsNullOrWhiteSpace(options.SignInAs)
            ? users.Users[0]
            : users.FindByIdOrEmail(options.SignInAs) ?? throw new ArgumentException($"SignInAs names no user: {options.SignInAs}");
        var identity = new IdentityServer(users, signInAs, options.SigningKeyFile);
        var store = new ChatStore();
        // The vault and the billing answer are shared: the chat server files into the one and asks the other.
        var records = new RecordsStore(Path.Combine(AppContext.BaseDirectory, "records.json"));
        var portal = new PortalServer(users, records);
        var apps = new List<WebApplication>();
        try
        {
            var identityBuilder = CreateBuilder(options.IdentityAuthority);
            identity.AddBearerAuthentication(identityBuilder.Services);
            var identityApp = identityBuilder.Build();
            identity.Map(identityApp);
            string authority = await StartAsync(identityApp, apps, options.IdentityAuthority, ct);
            identity.Issuer = authority;

            var chatBuilder = CreateBuilder(options.ApiBaseUrl);
            ChatApi.AddServices(chatBuilder, identity, store, users, portal, records);
            var chatApp = chatBuilder.Build();
            ChatApi.Map(chatApp, store);
            string apiBaseUrl = await StartAsync(chatApp, apps, options.ApiBaseUrl, ct);

            var aiBuilder = CreateBuilder(options.AiGatewayUrl);
            AiGateway.AddServices(aiBuilder, identity);
            var aiApp = aiBuilder.Build();
            AiGateway.Map(aiApp, portal);
            string aiGatewayUrl = await StartAsync(aiApp, apps, options.AiGatewayUrl, ct);

            var portalBuilder = CreateBuilder(options.PortalApiUrl);
            portal.AddServices(portalBuilder, identity);
            var portalApp = portalBuilder.Build();
            portal.Map(portalApp);
            string portalApiUrl = await StartAsync(portalApp, apps, options.PortalApiUrl, ct);

            return new RunningStubServers(apps, apiBaseUrl.EndsWith('/') ? apiBaseUrl : apiBaseUrl + "/",
                authority, aiGatewayUrl, portalApiUrl, identity, portal, users);
        }
        catch
        {
            foreach (var app in apps) await app.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// An app rooted beside the program (no file watchers), quiet below warnings, listening on the
    /// configured address (its scheme, host and port) or on a free loopback port.
    /// </summary>
    private static WebApplicationBuilder CreateBuilder(string? url)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
            Args = new[] { "--hostBuilder:reloadConfigOnChange=false" },
        });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Nothing here outlives the process, so no keys are written to disk.
        builder.Services.AddDataProtection().UseEphemeralDataProtectionProvider();
        var uri = url is null ? null : new Uri(url);
        builder.WebHost.UseUrls(uri is null
            ? $"http://{IPAddress.Loopback}:0"
            : $"{uri.Scheme}://{uri.Host}:{uri.Port}");
        return builder;
    }

    /// <summary>Starts the app; its public address is the configured one verbatim, else the bound one.</summary>
    private static async Task<string> StartAsync(WebApplication app, List<WebApplication> apps, string? url, CancellationToken ct)
    {
        apps.Add(app);
        await app.StartAsync(ct);
        return url ?? app.Urls.First();
    }
}
