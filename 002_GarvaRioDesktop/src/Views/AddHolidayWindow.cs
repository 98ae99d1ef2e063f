/*
 * Collects a holiday name, a date and an optional note, then sends one CreateHolidayRequest
 * through the meeting service taken from DesktopServices. The constructor builds the controls,
 * sets the default date, wires the save button and lays out the form. SaveAsync checks the inputs
 * and disables the button while the request runs. On success it calls CloseWith(true); on failure
 * it shows the exception message and re-enables the button.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using GarvaRio.Core.Interfaces;
using GarvaRio.Desktop.Services;
using Telnotor.Common.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// Quick "company holiday": a one-off named day off on the shared organisation calendar, visible on the
/// calendar of everyone in the organisation.
/// </summary>
public sealed class AddHolidayWindow : MeetingDialogWindow
{
    /// <summary>
    /// Both services are resolved from the DesktopServices container inside the constructor rather
    /// than passed in.
    /// </summary>
    private readonly IMeetingService _meetings;
    private readonly IUserSession _userSession;

    private readonly TextBox _nameBox;
    private readonly CalendarDatePicker _dateBox;
    private readonly TextBox _noteBox;

    private readonly TextBlock _statusText;
    private readonly Button _saveButton;

    public AddHolidayWindow(DateTime defaultDate)
        : base("Add company holiday", width: 380, height: 360)
    {
        _nameBox = new TextBox { PlaceholderText = "Holiday name (e.g. Founders' Day)", FontSize = 14, Margin = new Thickness(0, 0, 0, 16) };
        _dateBox = DatePickerBox("Date");
        _noteBox = new TextBox { PlaceholderText = "Note (optional)", FontSize = 12 };
        _statusText = StatusLine();
        _saveButton = PrimaryButton("Add holiday");

        var services = DesktopServices.Services;
        _meetings = services.GetRequiredService<IMeetingService>();
        _userSession = services.GetRequiredService<IUserSession>();

        // A past default day is clamped to today; today and future days stand.
        _dateBox.SelectedDate = defaultDate.Date < DateTime.Today ? DateTime.Today : defaultDate.Date;
        _dateBox.Margin = new Thickness(0, 0, 0, 16);
        // Nothing here stops a second click while a save is running; SaveAsync handles that by
        // disabling the button before it awaits.
        _saveButton.Click += async (_, _) => await SaveAsync();

        var form = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 16, 0, 0) };
        form.Children.Add(_nameBox);
        form.Children.Add(_dateBox);
        form.Children.Add(_noteBox);
        form.Children.Add(_statusText);

        Content = Layout(IconHeading(Material.Icons.MaterialIconKind.Coffee, "Add company holiday",
                "Visible on the calendar of everyone in your organisation."),
            form, Footer(_saveButton));
    }

    private async Task SaveAsync()
    {
        // The name is trimmed before the check, so an all-space name gets the name prompt and "
        // Offsite " is sent as "Offsite".
        var name = _nameBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(name)) { SetStatus(_statusText, "Give the holiday a name.", ErrorBrush); return; }
        if (_dateBox.SelectedDate is not { } date) { SetStatus(_statusText, "Pick a date.", ErrorBrush); return; }

        // The button is re-enabled only in the catch block, because success ends with CloseWith.
        _saveButton.IsEnabled = false;
        SetStatus(_statusText, "Saving…", NeutralBrush);
        try
        {
            // With no signed-in user, UserId is sent as an empty string rather than null. DateUtc
            // is the picked day's midnight marked as UTC without conversion, so any picked day is
            // sent as 00:00 UTC on that same day, whatever the local offset.
            await _meetings.CreateHolidayAsync(new CreateHolidayRequest
            {
                UserId = _userSession.CurrentUserId ?? string.Empty,
                Name = name,
                Description = string.IsNullOrWhiteSpace(_noteBox.Text) ? null : _noteBox.Text.Trim(),
                DateUtc = DateTime.SpecifyKind(date.Date, DateTimeKind.Utc)
            });
            CloseWith(true);
        }
        catch (Exception ex)
        {
            // The exception's own message is shown to the user unchanged.
            SetStatus(_statusText, ex.Message, ErrorBrush);
            _saveButton.IsEnabled = true;
        }
    }
}
