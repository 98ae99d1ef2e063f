using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Services;
using GarvaRio.Core.Support;
using Xunit;

namespace GarvaRio.Tests;

public class PortalAndSupportTests
{
    [Fact]
    public async Task RegistrationGate_AllowsOnlyARegisteredActiveSeatWithAccess()
    {
        using var portal = new LoopbackPortal();
        // The token is constant; the portal here ignores it and answers with whatever Respond
        // returns.
        var gate = new PortalRegistrationGate(new PortalApiService(portal.Url, new FixedToken("t1")));

        // A server error must refuse with the could-not-verify message rather than let the user
        // through.
        portal.Respond = _ => (500, "");
        var result = await gate.EvaluateAsync();
        Assert.False(result.Allowed);
        Assert.Equal(PortalRegistrationGate.CouldNotVerifyMessage, result.FailureMessage);

        // Active with full access is still refused when not registered; registration is checked on
        // its own.
        portal.Respond = _ => (200, """{"isRegistered":false,"isActive":true,"effectiveAccessLevel":"full"}""");
        Assert.Equal(PortalRegistrationGate.NotRegisteredMessage, (await gate.EvaluateAsync()).FailureMessage);
    }

    [Fact]
    public async Task SupportClient_MapsEachAnswerToItsOutcome()
    {
        using var portal = new LoopbackPortal();
        var client = new SupportClient(new PortalApiService(portal.Url, new FixedToken("t1")));
        var id = Guid.NewGuid();

        // With $$ the single braces stay literal JSON and only {{id}} is interpolated.
        portal.Respond = _ => (200, $$"""{"id":"{{id}}","number":"T-7","status":"needInfo"}""");
        var ok = await client.GetTicketAsync(id);
        Assert.True(ok.IsOk);
        Assert.Equal("T-7", ok.Value!.Number);

        portal.Respond = _ => (400, """{"error":"The title is too long."}""");
        var invalid = await client.GetTicketAsync(id);
        Assert.Equal((SupportOutcome.Invalid, "The title is too long."), (invalid.Outcome, invalid.Error));

        // Of these statuses only 503 counts as transient; 500 maps to the same outcome but is not.
        foreach (var (status, outcome, transient) in new[]
                 {
                     (403, SupportOutcome.Forbidden, false), (404, SupportOutcome.NotAvailable, false),
                     (413, SupportOutcome.TooLarge, false), (429, SupportOutcome.RateLimited, false),
                     (500, SupportOutcome.ServerError, false), (503, SupportOutcome.ServerError, true),
                 })
        {
            portal.Respond = _ => (status, "");
            var result = await client.GetTicketAsync(id);
            Assert.Equal((outcome, status, transient), (result.Outcome, result.StatusCode!.Value, result.IsTransient));
        }

        // The URL is kept before Dispose; afterwards nothing listens there, which must read as
        // Offline and transient.
        string url = portal.Url;
        portal.Dispose();
        var offline = await new SupportClient(new PortalApiService(url, new FixedToken("t1"))).GetMyTicketsAsync();
        Assert.Equal((SupportOutcome.Offline, true), (offline.Outcome, offline.IsTransient));
    }

    [Fact]
    public async Task LogBundle_RedactsRecentLogsWithinTheCapAndFindsTheLastCorrelationId()
    {
        string folder = Path.Combine(Path.GetTempPath(), "garvario-bundle-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var now = DateTime.UtcNow;
            // The log names differ only in their number; the newer file is today's.
            string today = Path.Combine(folder, "app_log_2.txt"), older = Path.Combine(folder, "app_log_1.txt");
            File.WriteAllText(today,
                "2024-05-01 09:00:00.000 +00:00 [INF] sync-aaaaaaaaaaaa login password=hunter2 {}\n"
                + "2024-05-01 09:00:01.000 +00:00 [INF]  [Body] dear Bob {}\n"
                + "2024-05-01 09:00:02.000 +00:00 [WRN]  [Http] GET portal/api -> 500 in 3 ms (cid http-bbbbbbbbbbbb) {}\n");
            // At five thousand characters and an hour older, this file does not appear in the
            // archive checked below.
            File.WriteAllText(older, new string('x', 5000) + "\n");
            File.SetLastWriteTimeUtc(older, now.AddHours(-1));

            // Two ids appear in today's log; the later line's http- id wins over the earlier sync-
            // id.
            Assert.Equal("http-bbbbbbbbbbbb", SupportLogBundle.FindLastCorrelationId(folder, now));

            byte[] zip = await SupportLogBundle.CreateAsync(folder, "Device: test", now, 3, 1000);
            using var archive = new ZipArchive(new MemoryStream(zip));
            Assert.Equal(new[] { "device-info.txt", "logs/app_log_2.txt" }, archive.Entries.Select(e => e.FullName));
            string log = new StreamReader(archive.GetEntry("logs/app_log_2.txt")!.Open()).ReadToEnd();
            Assert.Contains("password=***", log);
            Assert.DoesNotContain("hunter2", log);
            // The text of a [Body] line is dropped, not just masked.
            Assert.DoesNotContain("dear Bob", log);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void BillingSummary_TrialShowsCreditAndPaidShowsEstimatedGst()
    {
        var trial = BillingSummaryFormatter.Lines(new PortalBillingSummary
        {
            Mode = "Trial", CreditRemainingInr = 250m, CreditInitialInr = 1000m, CreditUsedPercent = 75m, CreditLow = true,
            ByFeature = [new() { FeatureCode = "Mom", CostInr = 1m, Quantity = 2, Unit = "runs" },
                         new() { FeatureCode = "Transcription", CostInr = 9m, Quantity = 2.5m, Unit = "min" }],
        });
        Assert.Equal("Trial credit: ₹250.00 left of ₹1,000.00 (75% used)", trial[0]);
        Assert.StartsWith("Credit is running low", trial[1]);
        Assert.Equal("  Transcription: 2.5 min · ₹9.00", trial[3]);

        var paid = BillingSummaryFormatter.Lines(new PortalBillingSummary
        {
            MonthUsageInr = 1234567.5m, GstApplied = true, EstimatedGstInr = 18m, StorageUsedBytes = 1610612736, StorageCapGb = 5,
        });
        // The usage uses lakh grouping, and 1610612736 bytes is 1.5 × 1073741824, shown as 1.5 GB.
        Assert.Equal(new[] { "AI usage this month: ₹12,34,567.50", "Estimated GST (18%): ₹18.00", "Storage: 1.5 of 5 GB used" }, paid);
    }

    private sealed class FixedToken(string token) : IAccessTokenProvider
    {
        public Task<string?> GetAccessTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(token);
    }

    /// <summary>A portal on a free loopback port that answers every request with <see cref="Respond"/>.</summary>
    private sealed class LoopbackPortal : IDisposable
    {
        private readonly HttpListener _listener = new();

        public LoopbackPortal()
        {
            // Binding port 0 lets the system choose a free port, which is released at once so
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener needs the prefix to end with "/".
            Url = $"http://localhost:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = ServeAsync();
        }

        public string Url { get; }
        public Func<HttpListenerRequest, (int Status, string Body)> Respond { get; set; } = _ => (404, "");

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is stopped, and that ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var (status, body) = Respond(context.Request);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                // Closing the response sends it; without it the client would wait.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Dispose runs twice in one test, explicitly and at the end of its using, so a stopped
            // listener is left alone.
            if (_listener.IsListening) _listener.Stop();
        }
    }
}
