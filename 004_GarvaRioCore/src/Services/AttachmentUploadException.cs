using System.Net;

namespace GarvaRio.Core.Services;

/// <summary>
/// Uploads report back how they failed through the same interface the bytes came over.
/// </summary>
/// <remarks>
/// The message is already a complete sentence - callers show <see cref="System.Exception.Message"/>
/// verbatim. <see cref="Status"/> is optional because most failures have no response: transport
/// errors and timeouts mean "could not reach the server at all".
/// </remarks>
public sealed class AttachmentUploadException : Exception
{
    /// <summary>
    /// <c>null</c> when no response was received - the request never completed.
    /// </summary>
    public HttpStatusCode? Status { get; }

    /// <summary>
    /// The message goes to the base as it is, because callers show it verbatim. Leave status null
    /// when no response arrived. Pass the caught exception as inner so it is kept for logging.
    /// </summary>
    public AttachmentUploadException(string userMessage, HttpStatusCode? status = null, Exception? inner = null)
        : base(userMessage, inner)
    {
        Status = status;
    }
}
