using Microsoft.AspNetCore.SignalR;

namespace GarvaRio.Core.Services;

/// <summary>
/// Decides whether a failed reconnect-drain dispatch is worth keeping an outbox entry for.
/// </summary>
/// <remarks>
/// <para>
/// The drain calls its dispatch inside a <c>catch (Exception)</c> precisely so that one bad
/// message cannot abort the rest of the drain — the following message still goes out rather
/// than being stranded behind it. Without this check that guard also swallows the failure
/// that can never succeed, so the same entry is replayed on every single reconnect,
/// indefinitely.
/// </para>
/// <para>
/// Only an error the server reported as a rejection is treated as permanent. A transient
/// failure — no connection, a dropped socket, the call timing out — always stays queued so
/// the next reconnect can retry it.
/// </para>
/// </remarks>
public static class OutboxFailure
{
    /// <summary>
    /// <see langword="true"/> when <paramref name="ex"/> means the payload was rejected
    /// outright and replaying it can't help:
    /// a <see cref="HubException"/> other than "this server never had that method".
    /// </summary>
    /// <remarks>
    /// The one <see cref="HubException"/> that is <i>not</i> permanent is the method being
    /// missing on the target, which a later replay may succeed against. The match is
    /// case-insensitive on the stable fragments of the server's text.
    /// </remarks>
    public static bool IsPermanent(Exception ex)
    {
        // Connection loss, timeouts and any other non-hub error always stay queued for the next
        // reconnect.
        if (ex is not HubException hubEx)
        {
            return false;
        }

        var message = hubEx.Message ?? string.Empty;
        // Only the method-missing fragments are matched, so any other hub error whose text contains
        // "does not exist" is still treated as a rejection.
        var isMissingMethod =
            message.Contains("Method does not exist", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Unknown hub method", StringComparison.OrdinalIgnoreCase);

        return !isMissingMethod;
    }

    /// <summary>
    /// The server's own text for a failure, without the client-side wrapper when one is there.
    /// </summary>
    /// <remarks>
    /// The text after the last "HubException: " marker is taken when present; otherwise the
    /// whole message is used.
    /// </remarks>
    public static string Reason(Exception ex)
    {
        var message = ex.Message ?? string.Empty;

        const string marker = "HubException: ";
        // LastIndexOf handles nested wrappers. "…HubException: An error…HubException: Chat is
        // closed" yields "Chat is closed".
        var at = message.LastIndexOf(marker, StringComparison.Ordinal);
        return (at >= 0 ? message[(at + marker.Length)..] : message).Trim();
    }
}
