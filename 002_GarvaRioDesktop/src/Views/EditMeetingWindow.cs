/*
 * Opens a dialog pre-filled from an existing meeting invite so that its title, start, duration and
 * agenda can be changed. The constructor converts the stored UTC times into local picker values.
 * `SaveAsync` validates the input, converts the result back to UTC and sends one update request
 * keyed by the meeting's event id. The window closes on success; otherwise the exception message
 * is shown and saving is allowed again.
 */
namespace GarvaRio.Desktop.Views;

using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Telnotor.Common.Models;
using Microsoft.Extensions.DependencyInjection;
using GarvaRio.Core.Interfaces;

/// <summary>Dialog for rescheduling a meeting.</summary>
public sealed class EditMeetingWindow : MeetingDialogWindow
{
    /// <summary>
    /// This holds the invite being edited; only its `EventId` is reused when saving.
    /// </summary>
    private readonly MeetingInviteContent _meeting;
    private readonly TextBox _titleBox;
    private readonly CalendarDatePicker _dateBox;
    private readonly TimePicker _timeBox;
    private readonly ComboBox _durationBox;
    private readonly TextBox _agendaBox;
    private readonly TextBlock _statusText;
    private readonly Button _saveButton;
    private readonly IMeetingService _meetings;
    private readonly IUserSession _userSession;

    public EditMeetingWindow(MeetingInviteContent meeting)
        : base("Edit meeting", 420, 430)
    {
        _titleBox = new TextBox { PlaceholderText = "Title", FontSize = 14, Margin = new Thickness(0, 0, 0, 16) };
        _dateBox = DatePickerBox("Date");
        _timeBox = TimePickerBox();
        _durationBox = DurationBox();
        _agendaBox = new TextBox
        {
            PlaceholderText = "Agenda / notes (optional)",
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MinLines = 2,
            MaxLines = 4,
            FontSize = 12
        };
        _statusText = StatusLine();
        _saveButton = PrimaryButton("Save changes");
        _meeting = meeting;
        var services = Services.DesktopServices.Services;
        _meetings = services.GetRequiredService<IMeetingService>();
        _userSession = services.GetRequiredService<IUserSession>();
        _titleBox.Text = meeting.Title;
        _agendaBox.Text = meeting.Description ?? string.Empty;

        // Pickers work in local time. Seconds are dropped, so 09:30:45 shows as 09:30.
        var local = meeting.StartUtc.ToLocalTime();
        _dateBox.SelectedDate = local.Date;
        _timeBox.SelectedTime = new TimeSpan(local.Hour, local.Minute, 0);
        // Duration is derived from the stored span. For example, a start of 10:00 and an end of
        // 10:45 UTC gives 45 minutes.
        SelectMinutes(_durationBox, (int)(meeting.EndUtc - meeting.StartUtc).TotalMinutes);

        _saveButton.Click += async (_, _) => await SaveAsync();

        var form = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
        form.Children.Add(_titleBox);
        var when = Columns(_dateBox, _timeBox, _durationBox);
        when.Margin = new Thickness(0, 0, 0, 16);
        form.Children.Add(when);
        form.Children.Add(_agendaBox);
        form.Children.Add(_statusText);

        Content = Layout(Heading("Edit meeting"), form, Footer(_saveButton, 16));
    }

    private async Task SaveAsync()
    {
        var title = _titleBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            SetStatus(_statusText, "Give the meeting a title.", ErrorBrush);
            return;
        }

        // Either picker can be empty; the patterns bind both values only when both are set.
        if (_dateBox.SelectedDate is not { } date || _timeBox.SelectedTime is not { } time)
        {
            SetStatus(_statusText, "Pick a date and a start time.", ErrorBrush);
            return;
        }

        // `date.Date` removes any time part before the picked time is added. The check compares
        // local times against the local clock.
        var localStart = date.Date + time;
        if (localStart <= DateTime.Now)
        {
            SetStatus(_statusText, "The new meeting time is in the past.", ErrorBrush);
            return;
        }

        var minutes = SelectedMinutes(_durationBox);
        var start = localStart.ToUniversalTime();

        _saveButton.IsEnabled = false;
        SetStatus(_statusText, "Saving…", NeutralBrush);

        try
        {
            // The organizer falls back to an empty string when the session has no user. A blank
            // agenda is sent as null, and the end time is the start plus the selected minutes.
            await _meetings.UpdateMeetingAsync(_meeting.EventId, new UpdateMeetingRequest
            {
                OrganizerId = _userSession.CurrentUserId ?? string.Empty,
                Title = title,
                Description = string.IsNullOrWhiteSpace(_agendaBox.Text) ? null : _agendaBox.Text.Trim(),
                StartUtc = start,
                EndUtc = start.AddMinutes(minutes)
            });

            CloseWith(true);
        }
        catch (Exception exception)
        {
            // Any failure from the update is shown as its message, and the button is re-enabled so
            // the user can retry.
            SetStatus(_statusText, exception.Message, ErrorBrush);
            _saveButton.IsEnabled = true;
        }
    }
}
