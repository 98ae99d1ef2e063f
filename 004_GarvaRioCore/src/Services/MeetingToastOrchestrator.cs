/*
 * Bridges the chat service's four meeting events to the user. Each handler plays the message
 * sound, then shows a notification whose title and text depend on the event. Subscriptions are
 * made in the constructor, so nothing is shown until an instance exists, and no reference to the
 * chat service is kept. Start times are shown in local time.
 */
using Telnotor.Common.Models;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.Core.Services;

/// <summary>
/// Turns meeting events from the chat service into a sound and a notification.
/// </summary>
public sealed class MeetingToastOrchestrator
{
    private readonly INotificationService _notifications;
    private readonly IAudioService _audio;

    public MeetingToastOrchestrator(IChatService chatService, INotificationService notifications, IAudioService audio)
    {
        _notifications = notifications;
        _audio = audio;

        chatService.MeetingScheduled += OnMeetingScheduled;
        chatService.MeetingReminder += OnMeetingReminder;
        chatService.MeetingUpdated += OnMeetingUpdated;
        chatService.MeetingCancelled += OnMeetingCancelled;
    }

    private void OnMeetingUpdated(MeetingNotification n)
    {
        // The empty catch keeps an audio or notification failure from escaping into the code that
        // raised the event. Because both calls share one try, a throwing sound also suppresses the
        // notification.
        try
        {
            _audio.PlayMessageNotification();
            _notifications.ShowMessageNotification("📅 Meeting updated",
                $"{n.OrganizerName} moved '{n.Title}' to {FormatLocal(n.StartUtc)}");
        }
        catch
        {
        }
    }

    private void OnMeetingCancelled(MeetingNotification n)
    {
        try
        {
            _audio.PlayMessageNotification();
            _notifications.ShowMessageNotification("📅 Meeting cancelled", n.OrganizerName + " cancelled '" + n.Title + "'");
        }
        catch
        {
        }
    }

    private void OnMeetingScheduled(MeetingNotification n)
    {
        try
        {
            _audio.PlayMessageNotification();
            _notifications.ShowMessageNotification("📅 Call scheduled",
                $"{n.OrganizerName} scheduled '{n.Title}' — {FormatLocal(n.StartUtc)}");
        }
        catch
        {
        }
    }

    private void OnMeetingReminder(MeetingNotification n, int minutesToStart)
    {
        try
        {
            _audio.PlayMessageNotification();
            // Zero or negative minutes get the join prompt; for example, 5 gives starts in 5 min.
            var when = minutesToStart <= 0 ? "is starting now — open the chat and hit Join" : $"starts in {minutesToStart} min";
            _notifications.ShowMessageNotification("⏰ Meeting reminder", "'" + n.Title + "' " + when);
        }
        catch
        {
        }
    }

    private static string FormatLocal(DateTime utc)
    {
        // Same-day times drop the date and read like today 03:30 PM, since hh and tt give a
        // 12-hour clock. Other days add the abbreviated weekday, day and month.
        var local = utc.ToLocalTime();
        return local.Date == DateTime.Now.Date ? $"today {local:hh:mm tt}" : $"{local:ddd, dd MMM hh:mm tt}";
    }
}
