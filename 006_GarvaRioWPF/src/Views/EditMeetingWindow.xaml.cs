/*
 * Edits an already scheduled meeting: the constructor prefills the fields from the invite,
 * converting its UTC start to local time, and saving validates the input and sends an update
 * through the meeting service taken from the app's service container. The new end is always the
 * start plus the minutes in the selected duration entry's Tag, so a length not offered in the list
 * is replaced on save. The window closes with a true result only after the update call returns; a
 * thrown exception leaves it open with the message shown.
 */
using GarvaRio.Core.Interfaces;
using GarvaRio.WPF.Services;
using Telnotor.Common.Models;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace GarvaRio.WPF.Views;

/// <summary>
/// Lets the scheduling host change the title, timing and agenda of a meeting they have
/// already scheduled.
/// </summary>
public partial class EditMeetingWindow : Window
{
    private readonly MeetingInviteContent _meeting;
    private readonly IMeetingService _meetings;
    private readonly IUserSession _userSession;

    public EditMeetingWindow(MeetingInviteContent meeting)
    {
        InitializeComponent();
        _meeting = meeting;
        _meetings = AppServices.Services.GetRequiredService<IMeetingService>();
        _userSession = AppServices.Services.GetRequiredService<IUserSession>();

        TitleBox.Text = meeting.Title;
        AgendaBox.Text = meeting.Description ?? string.Empty;

        var localStart = meeting.StartUtc.ToLocalTime();
        DateBox.SelectedDate = localStart.Date;
        TimeBox.SelectedTime = localStart;

        // The stored length in whole minutes is matched against each item's Tag, which must parse
        // as an integer; for example, 9:00 to 10:30 UTC gives 90.
        var minutes = (int)(meeting.EndUtc - meeting.StartUtc).TotalMinutes;
        foreach (ComboBoxItem item in DurationBox.Items)
        {
            if (int.Parse((string)item.Tag) == minutes)
            {
                item.IsSelected = true;
                break;
            }
        }
        // A duration that isn't one of the offered ones falls back to the second entry.
        if (DurationBox.SelectedItem is null) ((ComboBoxItem)DurationBox.Items[1]).IsSelected = true;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var title = TitleBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            StatusText.Text = "Give the meeting a title.";
            StatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            return;
        }
        if (DateBox.SelectedDate is not { } date || TimeBox.SelectedTime is not { } time)
        {
            StatusText.Text = "Pick a date and a start time.";
            StatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            return;
        }

        var startLocal = date.Date + time.TimeOfDay;
        if (startLocal <= DateTime.Now)
        {
            StatusText.Text = "The new meeting time is in the past.";
            StatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            return;
        }

        // This relies on the constructor always leaving an item selected; the Tag string holds the
        // duration in minutes.
        var minutes = int.Parse((string)((ComboBoxItem)DurationBox.SelectedItem).Tag);
        var startUtc = startLocal.ToUniversalTime();

        SaveButton.IsEnabled = false;
        StatusText.Text = "Saving…";
        StatusText.Foreground = System.Windows.Media.Brushes.Gray;
        try
        {
            // OrganizerId falls back to an empty string when the session has no current user id.
            await _meetings.UpdateMeetingAsync(_meeting.EventId, new UpdateMeetingRequest
            {
                OrganizerId = _userSession.CurrentUserId ?? string.Empty,
                Title = title,
                Description = string.IsNullOrWhiteSpace(AgendaBox.Text) ? null : AgendaBox.Text.Trim(),
                StartUtc = startUtc,
                EndUtc = startUtc.AddMinutes(minutes)
            });
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            StatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            // Re-enabled only on failure; on success the window has already closed.
            SaveButton.IsEnabled = true;
        }
    }
}
