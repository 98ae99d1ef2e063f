/*
 * Dialog that creates a holiday through the meeting service for the current user. The constructor
 * resolves services from the app container and preselects a date. The Save handler validates
 * input, sends the request, and closes with DialogResult true only on success.
 */
using System;
using System.Windows;
using GarvaRio.Core.Interfaces;
using GarvaRio.WPF.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.WPF.Views;

public partial class AddHolidayWindow : Window
{
    private readonly IMeetingService _meetings;
    private readonly IUserSession _userSession;

    public AddHolidayWindow(DateTime defaultDate)
    {
        InitializeComponent();
        _meetings = AppServices.Services.GetRequiredService<IMeetingService>();
        _userSession = AppServices.Services.GetRequiredService<IUserSession>();
        // Past dates are moved to today; e.g. yesterday shows today, while next week stays.
        DateBox.SelectedDate = defaultDate.Date < DateTime.Today ? DateTime.Today : defaultDate.Date;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed; empty or whitespace-only names stop with a red message.
        var name = NameBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusText.Text = "Give the holiday a name.";
            StatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            return;
        }

        if (DateBox.SelectedDate is not { } day)
        {
            StatusText.Text = "Pick a date.";
            StatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            return;
        }

        // Disabled while the request runs so a second click cannot send a duplicate; the catch
        // re-enables it.
        SaveButton.IsEnabled = false;
        StatusText.Text = "Saving…";
        StatusText.Foreground = System.Windows.Media.Brushes.Gray;
        try
        {
            // The chosen day is labelled UTC without conversion, and a missing user id is sent as
            // an empty string.
            await _meetings.CreateHolidayAsync(new Telnotor.Common.Models.CreateHolidayRequest
            {
                UserId = _userSession.CurrentUserId ?? string.Empty,
                Name = name,
                Description = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim(),
                DateUtc = DateTime.SpecifyKind(day.Date, DateTimeKind.Utc),
            });
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Any failure shows its message and leaves the dialog open for another try.
            StatusText.Text = ex.Message;
            StatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            SaveButton.IsEnabled = true;
        }
    }
}
