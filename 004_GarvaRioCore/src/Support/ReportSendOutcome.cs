namespace GarvaRio.Core.Support;

/// <summary>
/// What reporting something to the owner actually did: it reached the owner,
/// it was kept to be sent once connected, or it was refused — and the refusal is what the sender
/// is told, since they may be a stranger.
/// </summary>
public enum ReportSendOutcome
{
    /// <summary>Accepted by the server this time.</summary>
    Sent,

    /// <summary>Kept in the outbox; retried on the next connection. Not an error.</summary>
    Queued,

    /// <summary>Refused outright. Do not keep retrying the same content.</summary>
    Refused,
}
