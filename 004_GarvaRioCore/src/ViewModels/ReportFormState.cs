namespace GarvaRio.Core.ViewModels;

/// <summary>
/// Where a diagnostic report is in its life. A sent report and a queued one look
/// the same on screen unless this says otherwise: they are not the same.
/// </summary>
public enum ReportFormState
{
    /// <summary>Nothing sent yet; every part can still be toggled.</summary>
    Editing,

    /// <summary>In flight.</summary>
    Sending,

    /// <summary>Accepted by the server this time.</summary>
    Sent,

    /// <summary>
    /// Kept in the outbox, not lost, and retried on the next connection. Shown as queued,
    /// never as an error: the user did everything required and the product will report.
    /// </summary>
    Queued,
}
