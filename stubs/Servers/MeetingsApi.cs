// Stands in for the chat server's meeting and calendar routes (ApiBaseUrl, bearer), the ones the
// client's MeetingService calls; the records are in MeetingStore. The caller is the token's `sub`; the
// user ids in queries and bodies are not trusted over it. A refusal answers its reason as plain text,
// which the client shows.
//   POST   api/meetings                             CreateMeetingRequest -> CreateMeetingResponse: books the meeting, posts
//                                                   its invite card (a MeetingInvite message, MeetingInviteContent JSON) to
//                                                   the conversation and sends MeetingScheduled to the attendees; guest
//                                                   e-mails get a guest link (no e-mail is sent)
//   PUT    api/meetings/{eventId}                   UpdateMeetingRequest (organizer): card edited, MeetingUpdated
//   DELETE api/meetings/{eventId}?organizerId=      (organizer) card marked cancelled, MeetingCancelled
//                                                   (the call of an event card: the event moves or is cancelled with it,
//                                                   EventUpdated)
//   POST   api/meetings/{eventId}/respond           {status: accept|maybe|decline} (attendee) -> the invite card, its
//                                                   Responses updated (MessageEdited to the conversation)
//   POST   api/meetings/{eventId}/session?userId=   -> a LiveKit session in the meeting's room; 404 once cancelled or over
//   GET    api/meetings/calendar?userId=&startUtc=&endUtc=   the caller's meetings and leave in the range
//   DELETE api/meetings/calendar-entry/{eventId}?userId=     takes leave, or a meeting, off the caller's calendar
//   POST   api/meetings/availability                MeetingAvailabilityRequest -> who is in a meeting or away then,
//                                                   whether all are free and the names of the busy
//   GET    api/meetings/holidays?userId=&year=      the company holidays of the year
//   POST   api/meetings/holidays                    CreateHolidayRequest -> HolidayDto (a company holiday)
//   DELETE api/meetings/holidays/{holidayId}?userId=         (whoever added it)
//   POST   api/meetings/leave                       CreateLeaveRequest: the caller's leave, break or time away
//   GET    api/meetings/leave/balance               this year's allowances (calendar.json) less the weekdays taken
// and, without a token, the guest side of a meeting's lobby (the page a guest link opens stands in as JSON):
//   GET    guest/meeting/{eventId}?key=&name=       knocks: {requestId, status:"waiting"}; MeetingLobbyChanged(room)
//   GET    guest/lobby/{requestId}                  {status: waiting|admitted|denied, session} - the session once admitted
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;
using Telnotor.Common.enums;
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

/// <summary>Sets up the meeting store and maps the meeting, calendar and guest-lobby routes of the chat stand-in.</summary>
public static class MeetingsApi
{
    /// <summary>How long after its end a meeting can still be joined (the client's calendar offers Join as long).</summary>
    private static readonly TimeSpan JoinAfterEnd = TimeSpan.FromMinutes(15);

    public static void AddServices(WebApplicationBuilder builder) =>
        builder.Services.AddSingleton(services => new MeetingStore(Path.Combine(AppContext.BaseDirectory, "calendar.json"),
            services.GetRequiredService<IHubContext<ChatHub>>()));

    public static void Map(WebApplication app)
    {
        var meetings = app.Services.GetRequiredService<MeetingStore>();
        var cards = app.Services.GetRequiredService<CardStore>();
        var store = app.Services.GetRequiredService<ChatStore>();
        var users = app.Services.GetRequiredService<UserDirectory>();
        var liveKit = app.Services.GetRequiredService<LiveKitTokens>();
        var hub = app.Services.GetRequiredService<IHubContext<ChatHub>>();
        var api = app.MapGroup("/api/meetings").RequireAuthorization();

        api.MapPost("", async (CreateMeetingRequest request, HttpRequest http, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is not { } me) return Results.Forbid();
            if (string.IsNullOrWhiteSpace(request.Title)) return Results.Text("Give the meeting a title.", statusCode: 400);
            var (start, end) = (ChatHub.AsUtc(request.StartUtc), ChatHub.AsUtc(request.EndUtc));
            if (end <= start) return Results.Text("The meeting must end after it starts.", statusCode: 400);
            string conversationId;
            if (request.IsGroup)
            {
                if (users.FindGroup(request.TargetId) is not { } group || !group.Members.Contains(me.Id))
                    return Results.Text("You are not a member of this group.", statusCode: 403);
                conversationId = group.Id.ToString();
            }
            else if (users.Find(request.TargetId) is { } peer) conversationId = ChatStore.DirectConversationId(me.Id, peer.Id);
            else return Results.Text("Unknown user.", statusCode: 404);

            var invited = request.AttendeeIds.Select(users.Find).OfType<StubUser>().Select(u => u.Id).ToHashSet();
            if (invited.Count == 0) invited = ChatHub.PeopleOf(conversationId, users).ToHashSet();
            invited.Remove(me.Id);
            bool hasGuests = request.GuestEmails is { Count: > 0 };

            MeetingStore.Meeting meeting;
            ChatMessage invite;
            lock (meetings.Gate)
            {
                meeting = new MeetingStore.Meeting
                {
                    EventId = meetings.NextId(), OrganizerId = me.Id, OrganizerName = me.DisplayName, ConversationId = conversationId,
                    Attendees = invited, Title = request.Title.Trim(), Description = request.Description, StartUtc = start, EndUtc = end,
                    Attachments = request.Attachments ?? new List<MeetingAttachment>(),
                    GuestKey = hasGuests ? Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() : null,
                };
                invite = ChatHub.NewMessage(store, me, conversationId, meeting.ToInvite().ToJson(), MessageType.MeetingInvite,
                    null, null, null, null);
                meeting.InviteMessageId = invite.Id;
                meetings.Add(meeting);
            }
            store.Add(invite);
            await ChatHub.DeliverAsync(hub.Clients, store, invite, null);
            await hub.Clients.Groups(invited.Select(ChatHub.UserGroup).ToList()).SendAsync("MeetingScheduled", meeting.ToNotification());
            return Results.Json(new CreateMeetingResponse
            {
                Message = invite,
                GuestLink = hasGuests ? $"{http.Scheme}://{http.Host}/guest/meeting/{meeting.EventId}?key={meeting.GuestKey}" : null,
                GuestEmailsSent = false,
            });
        });

        api.MapPut("/{eventId:long}", async (long eventId, UpdateMeetingRequest request, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is not { } me) return Results.Forbid();
            if (string.IsNullOrWhiteSpace(request.Title)) return Results.Text("Give the meeting a title.", statusCode: 400);
            var (start, end) = (ChatHub.AsUtc(request.StartUtc), ChatHub.AsUtc(request.EndUtc));
            if (end <= start) return Results.Text("The meeting must end after it starts.", statusCode: 400);
            MeetingStore.Meeting? meeting;
            lock (meetings.Gate)
            {
                meeting = meetings.Find(eventId);
                if (Refusal(meeting, me, organizerOnly: true) is { } refused) return refused;
                (meeting!.Title, meeting.Description) = (request.Title.Trim(), request.Description);
                meetings.Reschedule(meeting, start, end);
            }
            if (OpenEventOf(meeting, cards) is { } ev)
                await ShowEventAsync(cards.Edit(ev.MessageId, me.Id, meeting.Title, meeting.Description, start, end, ev.Location), hub);
            await ShowChangeAsync(meeting, "MeetingUpdated", meetings, store, hub);
            return Results.NoContent();
        });

        api.MapDelete("/{eventId:long}", async (long eventId, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is not { } me) return Results.Forbid();
            MeetingStore.Meeting? meeting;
            lock (meetings.Gate)
            {
                meeting = meetings.Find(eventId);
                if (Refusal(meeting, me, organizerOnly: true) is { } refused) return refused;
                meetings.Cancel(meeting!);
            }
            if (OpenEventOf(meeting!, cards) is { } ev) await ShowEventAsync(cards.Cancel(ev.MessageId, me.Id), hub);
            await ShowChangeAsync(meeting!, "MeetingCancelled", meetings, store, hub);
            return Results.NoContent();
        });

        api.MapPost("/{eventId:long}/respond", async (long eventId, RespondToMeetingRequest request, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is not { } me) return Results.Forbid();
            string? status = request.Status?.Trim().ToLowerInvariant() switch
            {
                "accept" or "accepted" => "Accepted",
                "maybe" or "tentative" => "Tentative",
                "decline" or "declined" => "Declined",
                _ => null,
            };
            if (status is null) return Results.Text("Answer accept, maybe or decline.", statusCode: 400);
            MeetingStore.Meeting? meeting;
            lock (meetings.Gate)
            {
                meeting = meetings.Find(eventId);
                if (Refusal(meeting, me, organizerOnly: false) is { } refused) return refused;
                if (!meeting!.Attendees.Contains(me.Id)) return Results.Text("The organizer does not answer their own invitation.", statusCode: 400);
                if (meeting.EndUtc <= DateTime.UtcNow) return Results.Text("This meeting is over.", statusCode: 409);
                meeting.Responses.RemoveAll(r => r.UserId == me.Id.ToString());
                meeting.Responses.Add(new MeetingInviteResponse { UserId = me.Id.ToString(), Name = me.DisplayName, Status = status });
            }
            var invite = await ShowChangeAsync(meeting!, null, meetings, store, hub);
            return invite is null ? Results.NotFound() : Results.Json(invite);
        });

        api.MapPost("/{eventId:long}/session", (long eventId, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is not { } me) return Results.Forbid();
            lock (meetings.Gate)
            {
                var meeting = meetings.Find(eventId);
                if (meeting is null || meeting.Cancelled || meeting.EndUtc + JoinAfterEnd < DateTime.UtcNow) return Results.NotFound();
                if (!meeting.Involves(me.Id)) return Results.Text("You are not invited to this meeting.", statusCode: 403);
                return Results.Json(liveKit.Session(me, meeting.RoomName, me.Id.ToString(), startWithVideo: false,
                    isCallOwner: meeting.OrganizerId == me.Id));
            }
        });

        MapCalendar(api, meetings, users);
        MapGuestLobby(app, meetings, hub);
    }

    private static void MapCalendar(RouteGroupBuilder api, MeetingStore meetings, UserDirectory users)
    {
        api.MapGet("/calendar", (DateTime startUtc, DateTime endUtc, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is not { } me) return Results.Forbid();
            var (from, to) = (ChatHub.AsUtc(startUtc), ChatHub.AsUtc(endUtc));
            lock (meetings.Gate)
            {
                // EventType: a meeting is a call (0, it has a room); leave 2, a break 3, time away 4.
                var entries = meetings.MeetingsOf(me.Id).Where(m => m.StartUtc < to && from < m.EndUtc)
                    .Select(m => new CalendarEntryDto
                    {
                        EventId = m.EventId, Title = m.Title, Description = m.Description, StartUtc = m.StartUtc, EndUtc = m.EndUtc,
                        RoomName = m.RoomName, IsOrganizer = m.OrganizerId == me.Id, EventType = 0,
                    })
                    .Concat(meetings.LeaveOf(me.Id).Where(l => l.StartUtc < to && from < l.EndUtc)
                        .Select(l => new CalendarEntryDto
                        {
                            EventId = l.EventId, Title = l.Title, Description = l.Note, StartUtc = l.StartUtc, EndUtc = l.EndUtc,
                            IsOrganizer = true, IsAllDay = true, EventType = l.LeaveType switch { "Break" => 3, "Away" => 4, _ => 2 },
                        }))
                    .OrderBy(e => e.StartUtc)
                    .ToList();
                return Results.Json(entries);
            }
        });

        api.MapDelete("/calendar-entry/{eventId:long}", (long eventId, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is not { } me) return Results.Forbid();
            lock (meetings.Gate)
            {
                if (meetings.RemoveLeave(eventId, me.Id)) return Results.NoContent();
                if (meetings.Find(eventId) is { } meeting && meeting.Involves(me.Id) && meeting.RemovedBy.Add(me.Id)) return Results.NoContent();
                return Results.Text("That entry is not on your calendar.", statusCode: 404);
            }
        });

        api.MapPost("/availability", (MeetingAvailabilityRequest request, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is not { } me) return Results.Forbid();
            var (start, end) = (ChatHub.AsUtc(request.StartUtc), ChatHub.AsUtc(request.EndUtc));
            var conversationId = request.IsGroup ? request.TargetId
                : users.Find(request.TargetId) is { } peer ? ChatStore.DirectConversationId(me.Id, peer.Id) : string.Empty;
            var asked = request.AttendeeIds.Count > 0
                ? request.AttendeeIds.Select(users.Find).OfType<StubUser>().Select(u => u.Id)
                : ChatHub.PeopleOf(conversationId, users).Where(id => id != me.Id);
            List<MemberAvailability> members;
            lock (meetings.Gate)
                members = asked.Distinct().Select(id => new MemberAvailability { UserId = id.ToString(), IsBusy = meetings.IsBusy(id, start, end) }).ToList();
            return Results.Json(new MeetingAvailabilityResponse
            {
                Members = members,
                AllAvailable = members.All(m => !m.IsBusy),
                BusyNames = members.Where(m => m.IsBusy).Select(m => users.Find(m.UserId)?.DisplayName ?? m.UserId).ToList(),
            });
        });

        api.MapGet("/holidays", (int year, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is null) return Results.Forbid();
            lock (meetings.Gate)
                return Results.Json(meetings.Holidays.Select(h => h.Dto).Where(h => h.Date.Year == year).OrderBy(h => h.Date).ToList());
        });

        api.MapPost("/holidays", (CreateHolidayRequest request, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is not { } me) return Results.Forbid();
            if (string.IsNullOrWhiteSpace(request.Name)) return Results.Text("Give the holiday a name.", statusCode: 400);
            lock (meetings.Gate)
            {
                var holiday = new HolidayDto
                {
                    Id = meetings.NextId(), Name = request.Name.Trim(), Description = request.Description,
                    Date = ChatHub.AsUtc(request.DateUtc).Date, IsCompanyHoliday = true,
                };
                meetings.AddHoliday(new MeetingStore.Holiday(holiday, me.Id));
                return Results.Json(holiday);
            }
        });

        api.MapDelete("/holidays/{holidayId:long}", (long holidayId, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is not { } me) return Results.Forbid();
            lock (meetings.Gate)
            {
                if (meetings.FindHoliday(holidayId) is not { } holiday) return Results.Text("There is no such holiday.", statusCode: 404);
                if (holiday.CreatedBy != me.Id) return Results.Text("Only the person who added a holiday can remove it.", statusCode: 403);
                meetings.RemoveHoliday(holiday);
                return Results.NoContent();
            }
        });

        api.MapPost("/leave", (CreateLeaveRequest request, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is not { } me) return Results.Forbid();
            if (request.LeaveType is not ("Leave" or "Break" or "Away")) return Results.Text("Unknown kind of leave.", statusCode: 400);
            var (first, last) = (ChatHub.AsUtc(request.StartDate).Date, ChatHub.AsUtc(request.EndDate).Date);
            if (last < first) return Results.Text("'To' is before 'From'.", statusCode: 400);
            lock (meetings.Gate)
                meetings.AddLeave(new MeetingStore.Leave(meetings.NextId(), me.Id, request.LeaveType,
                    string.IsNullOrWhiteSpace(request.Title) ? request.LeaveType : request.Title.Trim(), request.Note,
                    DateTime.SpecifyKind(first, DateTimeKind.Utc), DateTime.SpecifyKind(last.AddDays(1), DateTimeKind.Utc)));
            return Results.NoContent();
        });

        api.MapGet("/leave/balance", (ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is not { } me) return Results.Forbid();
            int year = DateTime.UtcNow.Year;
            lock (meetings.Gate)
            {
                var taken = meetings.LeaveOf(me.Id).Where(l => l.BalanceType is not null)
                    .GroupBy(l => l.BalanceType!)
                    .ToDictionary(g => g.Key, g => g.Sum(l => WeekdaysIn(l.StartUtc, l.EndUtc, year)));
                return Results.Json(new LeaveBalanceResponse
                {
                    Year = year,
                    Items = meetings.LeaveAllowanceDays.Select(a => new LeaveBalanceItem
                    {
                        LeaveType = a.Key, AllowanceDays = a.Value, UsedDays = taken.GetValueOrDefault(a.Key),
                        RemainingDays = Math.Max(0, a.Value - taken.GetValueOrDefault(a.Key)),
                    }).ToList(),
                });
            }
        });
    }

    private static void MapGuestLobby(WebApplication app, MeetingStore meetings, IHubContext<ChatHub> hub)
    {
        app.MapGet("/guest/meeting/{eventId:long}", async (long eventId, string? key, string? name) =>
        {
            MeetingStore.LobbyGuest guest;
            List<string> people;
            lock (meetings.Gate)
            {
                var meeting = meetings.Find(eventId);
                if (meeting is null || meeting.Cancelled || meeting.GuestKey is null || key != meeting.GuestKey) return Results.NotFound();
                guest = new MeetingStore.LobbyGuest
                {
                    RequestId = Guid.NewGuid().ToString("N"), RoomName = meeting.RoomName,
                    Name = string.IsNullOrWhiteSpace(name) ? "Guest" : name.Trim(),
                };
                meetings.Knock(guest);
                people = meeting.People.Select(ChatHub.UserGroup).ToList();
            }
            await hub.Clients.Groups(people).SendAsync("MeetingLobbyChanged", guest.RoomName);
            return Results.Json(new { requestId = guest.RequestId, status = guest.Status });
        });

        app.MapGet("/guest/lobby/{requestId}", (string requestId) =>
        {
            lock (meetings.Gate)
                return meetings.FindGuest(requestId) is { } guest
                    ? Results.Json(new { status = guest.Status, session = guest.Session })
                    : Results.NotFound();
        });
    }

    /// <summary>Why the caller may not act on the meeting, or null when they may; run under the store's lock.</summary>
    private static IResult? Refusal(MeetingStore.Meeting? meeting, StubUser me, bool organizerOnly)
    {
        if (meeting is null) return Results.Text("There is no such meeting.", statusCode: 404);
        if (meeting.Cancelled) return Results.Text("This meeting was cancelled.", statusCode: 409);
        if (organizerOnly && meeting.OrganizerId != me.Id) return Results.Text("Only the organizer can change this meeting.", statusCode: 403);
        if (!meeting.Involves(me.Id)) return Results.Text("You are not invited to this meeting.", statusCode: 403);
        return null;
    }

    /// <summary>
    /// Rewrites the invite card from the meeting as it now stands and shows it to the conversation
    /// (MessageEdited); with <paramref name="notification"/>, tells the attendees too. Returns the card.
    /// </summary>
    private static async Task<ChatMessage?> ShowChangeAsync(MeetingStore.Meeting meeting, string? notification, MeetingStore meetings,
        ChatStore store, IHubContext<ChatHub> hub)
    {
        string content;
        MeetingNotification note;
        List<string> attendees;
        lock (meetings.Gate)
        {
            content = meeting.ToInvite().ToJson();
            note = meeting.ToNotification();
            attendees = meeting.Attendees.Select(ChatHub.UserGroup).ToList();
        }
        var invite = meeting.InviteMessageId is { } id ? store.Find(id) : null;
        if (invite is not null)
        {
            store.Edit(invite, content);
            await ChatHub.Audience(hub.Clients, invite.ConversationId).SendAsync("MessageEdited", invite.Id, content);
        }
        if (notification is not null) await hub.Clients.Groups(attendees).SendAsync(notification, note);
        return invite;
    }

    /// <summary>The event card whose call the meeting is, while the event is neither cancelled nor over.</summary>
    private static ChatEventDto? OpenEventOf(MeetingStore.Meeting meeting, CardStore cards) =>
        meeting.EventMessageId is { } card && cards.FindEvent(card) is { Cancelled: false } ev && ev.EndUtc > DateTime.UtcNow ? ev : null;

    private static Task ShowEventAsync(ChatEventDto ev, IHubContext<ChatHub> hub) =>
        ChatHub.Audience(hub.Clients, ev.ConversationId).SendAsync("EventUpdated", ev);

    /// <summary>The weekdays of [startUtc, endUtc) that fall in <paramref name="year"/>.</summary>
    private static int WeekdaysIn(DateTime startUtc, DateTime endUtc, int year) =>
        Enumerable.Range(0, Math.Max(0, (endUtc.Date - startUtc.Date).Days))
            .Select(i => startUtc.Date.AddDays(i))
            .Count(d => d.Year == year && d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday));
}
