using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Services;

namespace GarvaRio.Core.Support;

/// <summary>
/// The cloud support API on the Portal: "Contact Us" tickets with their replies and files, and
/// crash fingerprints. It sends through <see cref="PortalApiService"/> (same host, same token) and
/// never throws: every failure comes back as a <see cref="SupportResult{T}"/> outcome.
/// <para>Routes, relative to the portal URL (JSON as <see cref="SupportJson.Options"/> writes it):</para>
/// <list type="bullet">
/// <item><c>POST api/support/crashes</c>, body <see cref="SupportCrashReport"/> → <see cref="SupportCrashAccepted"/></item>
/// <item><c>POST api/support/tickets</c>, body <see cref="SupportTicketRequest"/> → the new ticket's <see cref="SupportTicketSummary"/></item>
/// <item><c>POST api/support/tickets/{id}/attachments</c>, multipart form with fields <c>kind</c> and <c>file</c> → <see cref="SupportAttachmentInfo"/></item>
/// <item><c>GET api/support/tickets</c> → this user's <see cref="SupportTicketList"/></item>
/// <item><c>GET api/support/tickets/{id}</c> → <see cref="SupportTicketDetail"/>; 404 also for another user's ticket</item>
/// <item><c>POST api/support/tickets/{id}/replies</c>, body <see cref="SupportReplyRequest"/> → any success</item>
/// </list>
/// A refusal may carry <c>{"error": "..."}</c>, which becomes <see cref="SupportResult{T}.Error"/>.
/// </summary>
public sealed class SupportClient
{
    private readonly PortalApiService _portal;
    private readonly ILoggerService? _logger;

    public SupportClient(PortalApiService portal, ILoggerService? logger = null)
    {
        _portal = portal;
        _logger = logger;
    }

    public Task<SupportResult<SupportCrashAccepted>> SendCrashAsync(SupportCrashReport report, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "/api/support/crashes", () => JsonContent.Create(report, options: SupportJson.Options), ReadJson<SupportCrashAccepted>, ct);

    public Task<SupportResult<SupportTicketSummary>> CreateTicketAsync(SupportTicketRequest request, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "/api/support/tickets", () => JsonContent.Create(request, options: SupportJson.Options), ReadJson<SupportTicketSummary>, ct);

    /// <param name="kind">"screenshot", "logs" or "file".</param>
    public Task<SupportResult<SupportAttachmentInfo>> AddAttachmentAsync(Guid ticketId, string kind, byte[] content,
        string fileName, string contentType, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"/api/support/tickets/{ticketId}/attachments", () =>
        {
            var file = new ByteArrayContent(content);
            file.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
            return new MultipartFormDataContent
            {
                { new StringContent(kind), "kind" },
                { file, "file", fileName },
            };
        }, ReadJson<SupportAttachmentInfo>, ct);

    public Task<SupportResult<SupportTicketList>> GetMyTicketsAsync(CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, "/api/support/tickets", null, ReadJson<SupportTicketList>, ct);

    public Task<SupportResult<SupportTicketDetail>> GetTicketAsync(Guid ticketId, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, $"/api/support/tickets/{ticketId}", null, ReadJson<SupportTicketDetail>, ct);

    /// <summary>Value is true once the reply is stored.</summary>
    public Task<SupportResult<bool>> ReplyAsync(Guid ticketId, string body, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"/api/support/tickets/{ticketId}/replies",
            () => JsonContent.Create(new SupportReplyRequest { Body = body }, options: SupportJson.Options),
            (_, _) => Task.FromResult(true), ct);

    private static Task<T?> ReadJson<T>(HttpContent content, CancellationToken ct) =>
        content.ReadFromJsonAsync<T>(SupportJson.Options, ct);

    /// <summary>
    /// The body is built inside the try, so even a bad content type ends as a result.
    /// </summary>
    private async Task<SupportResult<T>> SendAsync<T>(HttpMethod method, string path, Func<HttpContent>? body,
        Func<HttpContent, CancellationToken, Task<T?>> read, CancellationToken ct)
    {
        if (!_portal.IsConfigured)
            return Failed<T>(SupportOutcome.NotAvailable, null, null);
        int? status = null;
        try
        {
            using var response = await _portal.SendAsync(method, path, body?.Invoke(), ct).ConfigureAwait(false);
            status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                T? value = await read(response.Content, ct).ConfigureAwait(false);
                return new SupportResult<T> { Outcome = SupportOutcome.Ok, Value = value, StatusCode = status };
            }

            var outcome = OutcomeFor(status.Value);
            // Report contents are never logged, only the route and the answer.
            _logger?.LogWarning($"[Support] {method} {path} -> HTTP {status} ({outcome})");
            return Failed<T>(outcome, status, await ReadErrorAsync(response, ct).ConfigureAwait(false));
        }
        catch (JsonException)
        {
            _logger?.LogWarning($"[Support] {method} {path}: unreadable answer");
            return Failed<T>(SupportOutcome.ServerError, status, null);
        }
        catch (Exception ex)
        {
            // Network failure, timeout or cancellation: nothing reached the Portal's answer.
            _logger?.LogWarning($"[Support] {method} {path} failed ({ex.GetType().Name})");
            return Failed<T>(SupportOutcome.Offline, null, null);
        }
    }

    private static SupportOutcome OutcomeFor(int status) => status switch
    {
        400 or 422 => SupportOutcome.Invalid,
        401 or 403 => SupportOutcome.Forbidden,
        404 or 501 => SupportOutcome.NotAvailable,
        413 => SupportOutcome.TooLarge,
        429 => SupportOutcome.RateLimited,
        >= 500 => SupportOutcome.ServerError,
        _ => SupportOutcome.Invalid,
    };

    private static SupportResult<T> Failed<T>(SupportOutcome outcome, int? status, string? error) => new()
    {
        Outcome = outcome,
        StatusCode = status,
        Error = string.IsNullOrWhiteSpace(error) ? DefaultError(outcome) : error,
    };

    private static string DefaultError(SupportOutcome outcome) => outcome switch
    {
        SupportOutcome.Invalid => "The server did not accept it. Please check what you entered and try again.",
        SupportOutcome.Forbidden => "Your account is not allowed to do this.",
        SupportOutcome.NotAvailable => "Support is not available right now.",
        SupportOutcome.TooLarge => "It is too large to send.",
        SupportOutcome.RateLimited => "Too many requests in a short time. Please try again later.",
        SupportOutcome.Offline => "Can't reach the server. Check the connection and try again.",
        _ => "Something went wrong on the server. Please try again later.",
    };

    /// <summary>The Portal's own reason, when the refusal carries one.</summary>
    private static async Task<string?> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<SupportError>(SupportJson.Options, ct).ConfigureAwait(false);
            return error?.Error;
        }
        catch
        {
            return null;
        }
    }
}
