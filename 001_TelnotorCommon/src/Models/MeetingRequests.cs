namespace Telnotor.Common.Models;

// Request and response bodies of the api/meetings routes. Times are UTC.

public class CreateMeetingRequest
{
    public string OrganizerId { get; set; } = string.Empty;
    public string TargetId { get; set; } = string.Empty;
    public bool IsGroup { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public List<string> AttendeeIds { get; set; } = [];
    public List<string>? GuestEmails { get; set; }
    public List<MeetingAttachment>? Attachments { get; set; }
}

public class CreateMeetingResponse
{
    public ChatMessage Message { get; set; } = new();
    public string? GuestLink { get; set; }
    public bool GuestEmailsSent { get; set; }
}

public class MeetingAvailabilityRequest
{
    public string OrganizerId { get; set; } = string.Empty;
    public string TargetId { get; set; } = string.Empty;
    public bool IsGroup { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public List<string> AttendeeIds { get; set; } = [];
}

public class MeetingAvailabilityResponse
{
    public List<MemberAvailability> Members { get; set; } = [];
    public bool AllAvailable { get; set; }
    /// <summary>The names of the busy members, for the scheduler's warning.</summary>
    public List<string> BusyNames { get; set; } = [];
}

public class MemberAvailability
{
    public string UserId { get; set; } = string.Empty;
    public bool IsBusy { get; set; }
}

/// <summary>An entry of a user's calendar; a non-null RoomName makes it a call.</summary>
public class CalendarEntryDto
{
    public long EventId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string? RoomName { get; set; }
    public bool IsOrganizer { get; set; }
    /// <summary>0 call, 1 meeting, 2 leave, 3 break, 4 away (the calendars' colours).</summary>
    public int EventType { get; set; }
    public bool IsAllDay { get; set; }
}

public class UpdateMeetingRequest
{
    public string OrganizerId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
}

public class RespondToMeetingRequest
{
    public string Status { get; set; } = string.Empty;
}

public class HolidayDto
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public string? Description { get; set; }
    public bool IsCompanyHoliday { get; set; }
}

public class CreateHolidayRequest
{
    public string UserId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime DateUtc { get; set; }
}

public class CreateLeaveRequest
{
    public string UserId { get; set; } = string.Empty;
    public string LeaveType { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Note { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
}
