namespace Telnotor.Common.Models;

/// <summary>
/// Hub payload of MeetingScheduled, MeetingReminder, MeetingUpdated and MeetingCancelled.
/// </summary>
public class MeetingNotification
{
    public long EventId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string OrganizerName { get; set; } = string.Empty;
    public DateTime StartUtc { get; set; }
}
