namespace Telnotor.Common.enums;

/// <summary>
/// Extraction status of a meeting action item.
/// </summary>
public enum MeetingActionItemStatus
{
    /// <summary>
    /// Lifecycle of an action item, from suggestion to done or rejected.
    /// </summary>
    Suggested,
    Confirmed,
    InProgress,
    Done,
    Rejected,
}
