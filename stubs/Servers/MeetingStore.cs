// Stands in for the chat server's calendar database: scheduled meetings (booked through api/meetings
// or as the call of an event card) with their attendees, answers and guest key, each person's leave,
// the company holidays, the guests waiting in a meeting's lobby, and the yearly leave allowances read
// from stubs/calendar.json; all in memory for the life of the program. A meeting's reminders are timers
// here: MeetingReminder(notification, minutesToStart) to its people 5 minutes before and at the start.
// Used by MeetingsApi and the hub (ChatHub.Cards.cs, ChatHub.Meetings.cs).
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

/// <summary>The calendar stand-in's store. Callers hold <see cref="Gate"/> while they read or change an entry.</summary>
public sealed class MeetingStore : IDisposable
{
    /// <summary>The minutes before the start at which a reminder goes, and the one at the start.</summary>
    private static readonly int[] ReminderMinutes = { 5, 0 };

    /// <summary>A scheduled meeting; its call is in <see cref="RoomName"/>.</summary>
    public sealed class Meeting
    {
        public required long EventId { get; init; }
        public required Guid OrganizerId { get; init; }
        public required string OrganizerName { get; init; }
        /// <summary>The conversation it was booked in: a group id or a direct conversation id.</summary>
        public required string ConversationId { get; init; }
        public required HashSet<Guid> Attendees { get; init; }
        public required string Title { get; set; }
        public string? Description { get; set; }
        public DateTime StartUtc { get; set; }
        public DateTime EndUtc { get; set; }
        public List<MeetingAttachment> Attachments { get; init; } = new();
        /// <summary>The invite card in the conversation; null for the call of an event card.</summary>
        public Guid? InviteMessageId { get; set; }
        /// <summary>The event card whose call this is; null for a booked meeting.</summary>
        public Guid? EventMessageId { get; init; }
        public bool Cancelled { get; set; }
        public List<MeetingInviteResponse> Responses { get; } = new();
        /// <summary>The key of the guest link, when guests were invited.</summary>
        public string? GuestKey { get; init; }
        /// <summary>People who took it off their own calendar.</summary>
        public HashSet<Guid> RemovedBy { get; } = new();
        public List<Timer> Reminders { get; } = new();

        public string RoomName => "rnchat-meeting-" + EventId;
        public bool Involves(Guid userId) => OrganizerId == userId || Attendees.Contains(userId);
        public IEnumerable<Guid> People => Attendees.Append(OrganizerId).Distinct();

        /// <summary>The invite card's content: the meeting as it now stands.</summary>
        public MeetingInviteContent ToInvite() => new()
        {
            EventId = EventId, RoomName = RoomName, Title = Title, StartUtc = StartUtc, EndUtc = EndUtc,
            OrganizerName = OrganizerName, Description = Description, Attachments = Attachments, Cancelled = Cancelled,
            InviteeCount = Attendees.Count, Responses = Responses.ToList(),
        };

        public MeetingNotification ToNotification() =>
            new() { EventId = EventId, Title = Title, OrganizerName = OrganizerName, StartUtc = StartUtc };
    }

    /// <summary>Time a person blocked: LeaveType "Leave", "Break" or "Away"; whole days from StartUtc to EndUtc.</summary>
    public sealed record Leave(long EventId, Guid UserId, string LeaveType, string Title, string? Note, DateTime StartUtc, DateTime EndUtc)
    {
        /// <summary>The allowance it draws on: sick or personal leave; a break or time away draws on none.</summary>
        public string? BalanceType => LeaveType == "Leave"
            ? Title.StartsWith("Sick", StringComparison.OrdinalIgnoreCase) ? "Sick" : "Personal"
            : null;
    }

    /// <summary>A company holiday and who added it.</summary>
    public sealed record Holiday(HolidayDto Dto, Guid CreatedBy);

    /// <summary>A guest who knocked on a meeting's lobby through its guest link.</summary>
    public sealed class LobbyGuest
    {
        public required string RequestId { get; init; }
        public required string RoomName { get; init; }
        public required string Name { get; init; }
        public DateTime RequestedUtc { get; } = DateTime.UtcNow;
        /// <summary>"waiting", "admitted" or "denied".</summary>
        public string Status { get; set; } = "waiting";
        public LiveKitSessionResponse? Session { get; set; }
    }

    private sealed record CalendarFile(Dictionary<string, int>? LeaveAllowanceDays);

    private readonly IHubContext<ChatHub> _hub;
    private readonly List<Meeting> _meetings = new();
    private readonly List<Leave> _leave = new();
    private readonly List<Holiday> _holidays = new();
    private readonly Dictionary<string, LobbyGuest> _lobby = new(StringComparer.Ordinal);
    private long _lastId;

    public MeetingStore(string calendarFile, IHubContext<ChatHub> hub)
    {
        _hub = hub;
        var file = JsonSerializer.Deserialize<CalendarFile>(File.ReadAllText(calendarFile), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        LeaveAllowanceDays = file?.LeaveAllowanceDays ?? new Dictionary<string, int>();
    }

    /// <summary>Days a year of each allowance ("Personal", "Sick"), as calendar.json sets them.</summary>
    public IReadOnlyDictionary<string, int> LeaveAllowanceDays { get; }

    public object Gate { get; } = new();

    /// <summary>The next id of a calendar entry (meetings, leave and holidays share them); under <see cref="Gate"/>.</summary>
    public long NextId() => ++_lastId;

    public void Add(Meeting meeting)
    {
        _meetings.Add(meeting);
        ArmReminders(meeting);
    }

    public Meeting? Find(long eventId) => _meetings.FirstOrDefault(m => m.EventId == eventId);

    public Meeting? ByRoom(string roomName) => _meetings.FirstOrDefault(m => m.RoomName == roomName);

    /// <summary>The meetings not cancelled that <paramref name="userId"/> is in and still has on the calendar.</summary>
    public IEnumerable<Meeting> MeetingsOf(Guid userId) =>
        _meetings.Where(m => !m.Cancelled && m.Involves(userId) && !m.RemovedBy.Contains(userId));

    /// <summary>Cancels the meeting: it leaves every calendar and its reminders stop.</summary>
    public void Cancel(Meeting meeting)
    {
        meeting.Cancelled = true;
        DisarmReminders(meeting);
    }

    /// <summary>Moves the meeting; its reminders follow it.</summary>
    public void Reschedule(Meeting meeting, DateTime startUtc, DateTime endUtc)
    {
        meeting.StartUtc = startUtc;
        meeting.EndUtc = endUtc;
        DisarmReminders(meeting);
        ArmReminders(meeting);
    }

    public void AddLeave(Leave leave) => _leave.Add(leave);

    public bool RemoveLeave(long eventId, Guid userId) => _leave.RemoveAll(l => l.EventId == eventId && l.UserId == userId) > 0;

    public IEnumerable<Leave> LeaveOf(Guid userId) => _leave.Where(l => l.UserId == userId);

    public void AddHoliday(Holiday holiday) => _holidays.Add(holiday);

    public Holiday? FindHoliday(long id) => _holidays.FirstOrDefault(h => h.Dto.Id == id);

    public void RemoveHoliday(Holiday holiday) => _holidays.Remove(holiday);

    public IEnumerable<Holiday> Holidays => _holidays;

    /// <summary>Whether the person is in a meeting or away at any time in [startUtc, endUtc).</summary>
    public bool IsBusy(Guid userId, DateTime startUtc, DateTime endUtc) =>
        MeetingsOf(userId).Any(m => m.StartUtc < endUtc && startUtc < m.EndUtc)
        || LeaveOf(userId).Any(l => l.StartUtc < endUtc && startUtc < l.EndUtc);

    public void Knock(LobbyGuest guest) => _lobby[guest.RequestId] = guest;

    public LobbyGuest? FindGuest(string requestId) => _lobby.GetValueOrDefault(requestId);

    /// <summary>The guests still waiting in the room's lobby, in the order they knocked.</summary>
    public List<LobbyGuest> Waiting(string roomName) =>
        _lobby.Values.Where(g => g.RoomName == roomName && g.Status == "waiting").OrderBy(g => g.RequestedUtc).ToList();

    private void ArmReminders(Meeting meeting)
    {
        foreach (var minutes in ReminderMinutes)
        {
            var due = meeting.StartUtc.AddMinutes(-minutes) - DateTime.UtcNow;
            // A reminder whose moment has passed is not sent late; one more than a timer's reach away waits for a reschedule.
            if (due < TimeSpan.Zero || due > TimeSpan.FromDays(49)) continue;
            meeting.Reminders.Add(new Timer(_ => _ = RemindAsync(meeting, minutes), null, due, Timeout.InfiniteTimeSpan));
        }
    }

    private static void DisarmReminders(Meeting meeting)
    {
        foreach (var timer in meeting.Reminders) timer.Dispose();
        meeting.Reminders.Clear();
    }

    private async Task RemindAsync(Meeting meeting, int minutes)
    {
        MeetingNotification notification;
        List<string> people;
        lock (Gate)
        {
            if (meeting.Cancelled) return;
            notification = meeting.ToNotification();
            people = meeting.People.Select(ChatHub.UserGroup).ToList();
        }
        await _hub.Clients.Groups(people).SendAsync("MeetingReminder", notification, minutes);
    }

    public void Dispose()
    {
        lock (Gate)
            foreach (var meeting in _meetings) DisarmReminders(meeting);
    }
}
