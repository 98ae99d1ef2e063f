namespace Telnotor.Common.enums;

/// <summary>
/// Delivery state of an outgoing email, moving from Draft to Outbox, Sending, then Sent or Failed.
/// </summary>
public enum SendStatus
{
    /// <summary>
    /// Message composed but saved without sending.
    /// Visible in Drafts folder only.
    /// </summary>
    Draft,

    /// <summary>
    /// User clicked Send; the message is queued locally.
    /// </summary>
    Outbox,

    /// <summary>
    /// Telnotor Relay Server/MTA handoff is in progress.
    /// </summary>
    Sending,

    /// <summary>
    /// Telnotor Relay Server/MTA confirmed handoff to recipient MTA.
    /// Terminal state.
    /// </summary>
    Sent,

    /// <summary>
    /// Telnotor Relay Server/MTA handoff failed after retries.
    /// </summary>
    Failed
}
