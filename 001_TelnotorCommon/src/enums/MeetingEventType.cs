namespace Telnotor.Common.enums;

/// <summary>
/// Behavioural telemetry type for a meeting. Names use past tense to match
/// the row-shape (one row per occurrence with an <c>at</c> timestamp).
/// </summary>
public enum MeetingEventType
{
    /// <summary>
    /// One row per occurrence of each telemetry event.
    /// </summary>
    ViewOpened,
    QuestionAsked,
    SearchPerformed,
    ActionConfirmed,
    ActionRejected,
    FollowUpGenerated,
}
