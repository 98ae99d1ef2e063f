// Runs the stand-in servers from the command line (see StubServers for what each stands in for), on
// the addresses of servers.json beside the program, overridden by arguments with the app's own
// settings keys, e.g.
//   dotnet run --project stubs/Servers -- --ApiBaseUrl http://localhost:5001/ --Identity:Authority http://localhost:5002
//     --AiGatewayUrl http://localhost:5003 --PortalApiUrl http://localhost:5004 --Identity:SignInAs ben.keller@example.com
// Stops on Ctrl+C or SIGTERM.
using GarvaRio.Stubs.Servers;

var settings = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "servers.json"), optional: true)
    .AddCommandLine(args)
    .Build();

await using var servers = await StubServers.StartAsync(new StubServerOptions
{
    ApiBaseUrl = settings["ApiBaseUrl"],
    IdentityAuthority = settings["Identity:Authority"],
    AiGatewayUrl = settings["AiGatewayUrl"],
    PortalApiUrl = settings["PortalApiUrl"],
    SignInAs = settings["Identity:SignInAs"],
    // Kept per user, so the tokens the app saved survive a restart of the stand-ins.
    SigningKeyFile = settings["Identity:SigningKeyFile"] ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarvaRio.Stubs", "identity-signing-key.pem"),
    UsersFile = settings["UsersFile"],
});

Console.WriteLine($"ApiBaseUrl          {servers.ApiBaseUrl}");
Console.WriteLine($"Identity:Authority  {servers.IdentityAuthority} (signs in {servers.Identity.SignInAs.Email})");
Console.WriteLine($"AiGatewayUrl        {servers.AiGatewayUrl}");
Console.WriteLine($"PortalApiUrl        {servers.PortalApiUrl} (billing answers unpaid)");
Console.WriteLine("Stand-in servers running; Ctrl+C stops them.");
await servers.WaitForShutdownAsync();
