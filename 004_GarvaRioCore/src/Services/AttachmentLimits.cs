using System.Net;

namespace GarvaRio.Core.Services;

/// <summary>
/// The per-file ceiling for chat and support attachments.
///
/// The server holds the real enforcement - this class only lets the client refuse before the cost
/// of the transfer, which is the whole reason for checking locally and not just trusting the 413.
/// </summary>
public static class AttachmentLimits
{
    /// <summary>100 MB, in bytes.</summary>
    public const long MaxBytes = 100L * 1024 * 1024;

    /// <summary>
    /// Generous on purpose: a slow link is allowed to be slow. Only a dead one should be cut off.
    /// </summary>
    public static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Shown verbatim whenever the transport layer gives up rather than the server giving an
    /// answer - a stall on a flaky network is not corruption, so the remedy is different.
    /// </summary>
    public const string TimedOutMessage = "The upload took too long and was stopped. Check your connection, or send a smaller file.";
    public const string ConnectionMessage = "The file could not be sent. Please check your connection and try again.";

    /// <summary>
    /// Strictly greater: a file of exactly MaxBytes (104,857,600 bytes) passes.
    /// </summary>
    public static bool IsTooLarge(long bytes) => bytes > MaxBytes;

    /// <summary>
    /// The file's size in bytes, or <c>null</c> when it cannot be read.
    ///
    /// Null means unknown, and callers must never turn unknown into a rejection: a picker can
    /// hand back a cloud-backed file whose length is not local yet.
    /// </summary>
    public static long? SizeOf(string? path)
    {
        // A null or empty path means unknown, never zero.
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            var info = new FileInfo(path);
            // A missing file also gives null, not 0.
            return info.Exists ? info.Length : null;
        }
        catch (Exception)
        {
            // Deliberately not the caller's problem: a file that will not stat will not upload
            // either, and the upload is where that gets said.
            return null;
        }
    }

    /// <summary>
    /// The sentence shown to the user, with the limit and the file's own size in it - a user who
    /// picked a 900 MB file needs to see that it was 900 MB, not just that something was too big.
    /// </summary>
    public static string TooLargeMessage(long? bytes)
    {
        // With the size unknown, the sentence omits the file's own size instead of guessing it.
        if (bytes is not { } b)
            return "This file is too large. Files can be up to " + FormatSize(MaxBytes) + ". Please choose a smaller file.";
        return $"This file is {FormatSize(b)}. Files can be up to {FormatSize(MaxBytes)}. Please choose a smaller file.";
    }

    /// <summary>
    /// A server answer, reduced to a sentence a user can act on - not a status code and not
    /// <c>HttpResponseMessage.ToString()</c>, which prints the request URI.
    /// </summary>
    public static string MessageForStatus(HttpStatusCode status) => status switch
    {
        HttpStatusCode.RequestEntityTooLarge => TooLargeMessage(null),
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
            "The file could not be sent because you are not signed in or not allowed to send files. Please sign in again and retry.",
        HttpStatusCode.BadRequest =>
            "The server did not accept this file. Try renaming it or choosing a different file.",
        HttpStatusCode.TooManyRequests =>
            "Too many files sent in a short time. Please wait a minute and try again.",
        _ => $"The server could not save the file (error {(int)status}). Please try again in a moment.",
    };

    /// <summary>
    /// Largest unit that keeps the number readable: MB with up to one decimal, KB whole.
    /// </summary>
    public static string FormatSize(long bytes)
    {
        // Example: 1,572,864 bytes gives "1.5 MB". MaxBytes gives "100 MB", because "0.#" drops a
        // zero decimal.
        if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024.0):0.#} MB";
        // Whole kilobytes, rounded: 1,800 bytes gives "2 KB".
        if (bytes >= 1024L)        return $"{bytes / 1024.0:0} KB";
        return $"{bytes} bytes";
    }
}
