/*
 * Wraps each outgoing HTTP request to tag it with a correlation ID header and write one log line
 * per request with method, host and path, status and elapsed time. The request goes on to the
 * inner handler unchanged apart from that header. Error statuses, slow responses and exceptions
 * are logged as Warning and caller cancellation as Information, and every exception is rethrown.
 */
using System.Diagnostics;
using GarvaRio.Core.Diagnostics;
using Serilog;
using Telnotor.Logging;

namespace GarvaRio.Core.Auth;

/// <summary>
/// Innerhalb von <see cref="BearerTokenHandler"/>: jeder ausgehende Request bekommt eine
/// Correlation-ID im Header (ein bereits gesetzter Header bleibt), Ziel/Dauer/HTTP-Status
/// werden mitgeloggt - fehlgeschlagene oder langsame Requests als Warning.
/// </summary>
public sealed class CorrelationLoggingHandler : DelegatingHandler
{
    /// <summary>
    /// Threshold in milliseconds: only a response taking strictly longer is a Warning, so exactly
    /// 3000 ms with status 200 stays Information.
    /// </summary>
    private const int SlowMs = 3000;

    public CorrelationLoggingHandler(HttpMessageHandler inner) : base(inner) { }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var cid = Correlation.CurrentOrNew("http");
        // An existing header is kept, but the log lines still show cid, which can then differ from
        // the value actually sent.
        if (!request.Headers.Contains(LogConstants.CorrelationIdHeader))
            request.Headers.TryAddWithoutValidation(LogConstants.CorrelationIdHeader, cid);

        // Only host and path are logged, so query strings stay out of the log.
        var target = request.RequestUri is { } uri ? uri.Host + uri.AbsolutePath : "?";
        var sw = Stopwatch.StartNew();
        try
        {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            sw.Stop();
            var status = (int)response.StatusCode;
            Log.Write(status >= 400 || sw.ElapsedMilliseconds > SlowMs ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Information,
                "[Http] {Method} {Target} -> {Status} in {ElapsedMs} ms (cid {Cid})",
                request.Method.Method, target, status, sw.ElapsedMilliseconds, cid);
            return response;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only if the caller's token was cancelled; an OperationCanceledException
            // while the token is not cancelled falls through to the Warning branch.
            Log.Information("[Http] {Method} {Target} cancelled after {ElapsedMs} ms (cid {Cid})",
                request.Method.Method, target, sw.ElapsedMilliseconds, cid);
            throw;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Http] {Method} {Target} failed after {ElapsedMs} ms: {Error} (cid {Cid})",
                request.Method.Method, target, sw.ElapsedMilliseconds, ex.GetType().Name, cid);
            throw;
        }
    }
}
