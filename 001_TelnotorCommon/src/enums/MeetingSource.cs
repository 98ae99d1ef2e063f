namespace Telnotor.Common.enums;

/// <summary>
/// Where a meeting session came from. Fixed at session-creation time, then
/// immutable thereafter.
/// </summary>
public enum MeetingSource
{
    /// <summary>
    /// Unplanned meeting started from the chat menu.
    /// </summary>
    AdHocCall,

    /// <summary>
    /// Meeting started from a scheduled invitation.
    /// </summary>
    ScheduledMeeting,
}
