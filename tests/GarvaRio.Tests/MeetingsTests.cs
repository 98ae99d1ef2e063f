using System.Text.Json;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Services;
using GarvaRio.Core.ViewModels;
using Telnotor.Common.enums;
using Telnotor.Common.Models;
using Xunit;
using Fake = GarvaRio.Tests.SecurityAndCardsTests.Fake;

namespace GarvaRio.Tests;

/// <summary>
/// Meetings and the calendar through MeetingService, SignalRChatService and MeetingLobbyViewModel against
/// the chat stand-in: booking with its invite card and notifications, answers, availability, cancelling,
/// leave with its balance, company holidays, and a guest admitted from the lobby.
/// </summary>
[Collection(StubServersCollection.Name)]
public sealed class MeetingsTests : StandInTests
{
    [Fact]
    public async Task AMeeting_IsOnTheAttendeesCalendarAndInTheirChat_TheirAnswerReachesTheOrganizer_AndItIsCancelled()
    {
        var (ashaChat, ashaTokens) = await S.ConnectAsync(S.Asha);
        var (benChat, benTokens) = await S.ConnectAsync(S.Ben);
        var (asha, ben) = (new MeetingService(ashaTokens), new MeetingService(benTokens));
        // Both handlers are attached before booking, since the invite and the notification can
        // arrive before CreateMeetingAsync returns.
        var scheduled = StandIns.Next<MeetingNotification>(h => benChat.MeetingScheduled += h);
        var invited = StandIns.Next<ChatMessage>(h => benChat.MessageReceived += h);
        var start = DateTime.UtcNow.AddDays(1);

        var created = await asha.CreateMeetingAsync(Booking(start));
        var invite = await invited;
        Assert.Equal((created.Message.Id, MessageType.MeetingInvite, "Quarterly plan"), (invite.Id, invite.Type, invite.MeetingInfo!.Title));
        // The chat card and the scheduled notification must carry the same EventId, or the client
        // cannot match one to the other.
        Assert.Equal((invite.MeetingInfo.EventId, S.Asha.DisplayName), ((await scheduled).EventId, (await scheduled).OrganizerName));
        var entry = Assert.Single(await ben.GetCalendarAsync(S.Ben.Id.ToString(), start.AddHours(-1), start.AddHours(2)));
        // IsOrganizer is false because this is Ben's calendar and Asha booked the meeting.
        Assert.Equal((invite.MeetingInfo.EventId, invite.MeetingInfo.RoomName, false), (entry.EventId, entry.RoomName, entry.IsOrganizer));

        // Ben's answer rewrites the invite card in place, so Asha sees an edit of the same message
        // id, not a new message.
        var edited = StandIns.Next<(Guid Id, string Content)>(h => ashaChat.MessageEdited += (id, c) => h((id, c)));
        var answered = await ben.RespondToMeetingAsync(entry.EventId, "accept");
        Assert.Equal("Accepted", Assert.Single(answered.MeetingInfo!.Responses).Status);
        var (cardId, content) = await edited;
        // The edited content must still parse as an invite card, now with Ben as its only
        // responder.
        Assert.Equal((invite.Id, S.Ben.Id.ToString()), (cardId, Assert.Single(MeetingInviteContent.TryParse(content)!.Responses).UserId));
        // The 30 to 90 minute window overlaps the booked hour, and Ben is the only member
        // reported.
        var availability = await asha.CheckAvailabilityAsync(new MeetingAvailabilityRequest
        {
            OrganizerId = S.Asha.Id.ToString(), TargetId = S.Ben.Id.ToString(), StartUtc = start.AddMinutes(30), EndUtc = start.AddMinutes(90),
        });
        Assert.Equal(S.Ben.Id.ToString(), Assert.Single(availability.Members).UserId);

        var cancelled = StandIns.Next<MeetingNotification>(h => benChat.MeetingCancelled += h);
        await asha.CancelMeetingAsync(entry.EventId, S.Asha.Id.ToString());
        Assert.Equal(entry.EventId, (await cancelled).EventId);
        Assert.Empty(await ben.GetCalendarAsync(S.Ben.Id.ToString(), start.AddHours(-1), start.AddHours(2)));
        // Once cancelled, the meeting no longer yields a session for an attendee.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ben.GetMeetingSessionAsync(entry.EventId, S.Ben.Id.ToString()));
    }

    [Fact]
    public async Task AMeetingAboutToStart_RemindsItsAttendee_WithTheStartingNowToast()
    {
        var (_, ashaTokens) = await S.ConnectAsync(S.Asha);
        var (benChat, _) = await S.ConnectAsync(S.Ben);
        var toasts = new List<string>();
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inside the
        // notification handler, which still holds the toasts lock.
        var reminded = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var notifications = Fake.Of<INotificationService>().On("ShowMessageNotification", args =>
        {
            // The lock is needed because the handler may run on another thread than the final
            // assertion.
            lock (toasts) toasts.Add((string)args[0]!);
            // Only the reminder completes the task; the scheduled toast is only recorded.
            return args[0] is "⏰ Meeting reminder" && reminded.TrySetResult((string)args[1]!);
        }).Proxy;
        // The instance is discarded on purpose; the test sees its work only through the toasts.
        _ = new MeetingToastOrchestrator(benChat, notifications, Fake.Of<IAudioService>().Proxy);

        // The start is one second ahead, so the reminder falls well inside StandIns.Bound.
        await new MeetingService(ashaTokens).CreateMeetingAsync(Booking(DateTime.UtcNow.AddSeconds(1)));

        Assert.Equal("'Quarterly plan' is starting now — open the chat and hit Join", await reminded.Task.WaitAsync(StandIns.Bound));
        // Order matters: the scheduled toast must come before the reminder.
        lock (toasts) Assert.Equal(new[] { "📅 Call scheduled", "⏰ Meeting reminder" }, toasts);
    }

    [Fact]
    public async Task SickLeave_IsOnTheCalendarBesideItsBalance_AndACompanyHolidayIsEveryonesUntilTheAdderDeletesIt()
    {
        var (_, benTokens) = await S.ConnectAsync(S.Ben);
        var (_, ashaTokens) = await S.ConnectAsync(S.Asha);
        var (ben, asha) = (new MeetingService(benTokens), new MeetingService(ashaTokens));
        int year = DateTime.UtcNow.Year;
        // This is the first Monday on or after 2 March of this year; seven consecutive days always
        // contain one.
        var monday = Enumerable.Range(0, 7).Select(i => new DateTime(year, 3, 2).AddDays(i)).First(d => d.DayOfWeek == DayOfWeek.Monday);
        Assert.Contains((await ben.GetLeaveBalanceAsync())!.Items, i => i.LeaveType == "Sick");

        await ben.CreateLeaveAsync(new CreateLeaveRequest
        {
            UserId = S.Ben.Id.ToString(), LeaveType = "Leave", Title = "Sick Leave", StartDate = monday, EndDate = monday.AddDays(1),
        });

        // monday was built with an unspecified Kind, and the calendar values it is compared with
        // are UTC.
        var day = DateTime.SpecifyKind(monday, DateTimeKind.Utc);
        var leave = Assert.Single(await ben.GetCalendarAsync(S.Ben.Id.ToString(), day, day.AddDays(7)));
        // A leave from monday to monday+1 covers both days, so its end is midnight after the
        // second day: day+2.
        Assert.Equal(("Sick Leave", 2, true, day, day.AddDays(2)), (leave.Title, leave.EventType, leave.IsAllDay, leave.StartUtc, leave.EndUtc));

        var holiday = await ben.CreateHolidayAsync(new CreateHolidayRequest
        {
            UserId = S.Ben.Id.ToString(), Name = "Founders' Day", DateUtc = new DateTime(year, 6, 1, 0, 0, 0, DateTimeKind.Utc),
        });
        // Ben added the holiday, yet it is on Asha's list, because it is a company holiday.
        Assert.Contains(await asha.GetHolidaysAsync(S.Asha.Id.ToString(), year), h => h.Id == holiday.Id && h.IsCompanyHoliday);
        await ben.DeleteHolidayAsync(holiday.Id, S.Ben.Id.ToString());
        // This holds only while no other holiday exists in that year.
        Assert.Empty(await asha.GetHolidaysAsync(S.Asha.Id.ToString(), year));
    }

    [Fact]
    public async Task AGuestKnockingThroughTheLink_WaitsInTheLobby_AndIsAdmittedWithASession()
    {
        var (ashaChat, ashaTokens) = await S.ConnectAsync(S.Asha);
        var booking = Booking(DateTime.UtcNow.AddMinutes(30));
        booking.GuestEmails = new() { "dana@partner.example" };
        var created = await new MeetingService(ashaTokens).CreateMeetingAsync(booking);
        // The guest link below works even though no invitation mail went out.
        Assert.False(created.GuestEmailsSent);
        var room = created.Message.MeetingInfo!.RoomName;
        using var lobby = new MeetingLobbyViewModel(ashaChat, Fake.InlineDispatcher(), room);
        // The wait is set up before the knock, so a lobby change raised during the request is
        // caught.
        var waiting = StandIns.Until(lobby, () => lobby.HasWaiting);

        using var guest = new HttpClient();
        // GuestLink already carries a query string, so the name is appended with "&".
        using var knock = JsonDocument.Parse(await guest.GetStringAsync(created.GuestLink + "&name=Dana"));
        await waiting;
        Assert.Equal("Dana (guest) is waiting to join", lobby.Headline);

        await lobby.AdmitCommand.ExecuteAsync(lobby.Waiting[0]);
        // The refresh after the decision may be the one the lobby's change started, still under way.
        await StandIns.Until(lobby, () => !lobby.HasWaiting);
        using var status = JsonDocument.Parse(await guest.GetStringAsync(
            S.Servers.ApiBaseUrl + "guest/lobby/" + knock.RootElement.GetProperty("requestId").GetString()));
        Assert.Equal("admitted", status.RootElement.GetProperty("status").GetString());
        Assert.Equal(room, status.RootElement.GetProperty("session").GetProperty("roomName").GetString());

        // With the connection gone, a decision that cannot be sent shows an error instead of escaping the command.
        await ashaChat.DisconnectAsync();
        await lobby.DenyCommand.ExecuteAsync(new MeetingLobbyGuest { RequestId = knock.RootElement.GetProperty("requestId").GetString()! });
        Assert.Equal("The decision could not be sent.", lobby.Error);
    }

    private CreateMeetingRequest Booking(DateTime startUtc) => new()
    {
        OrganizerId = S.Asha.Id.ToString(), TargetId = S.Ben.Id.ToString(), IsGroup = false, Title = "Quarterly plan",
        StartUtc = startUtc, EndUtc = startUtc.AddHours(1), AttendeeIds = new() { S.Ben.Id.ToString() },
    };
}
