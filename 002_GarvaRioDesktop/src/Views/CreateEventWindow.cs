using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Telnotor.Common.Models;
using Microsoft.Extensions.DependencyInjection;
using GarvaRio.Core.ViewModels;
using GarvaRio.Desktop.Services;

namespace GarvaRio.Desktop.Views;

/// <summary>Create (or edit) an event on the calendar.</summary>
public sealed partial class CreateEventWindow : MeetingDialogWindow
{
    private readonly ChatMessage? _editing;
    private readonly TextBox _nameBox, _descriptionBox, _locationBox;
    private readonly CalendarDatePicker _dateBox;
    private readonly TimePicker _startBox, _endBox;
    private readonly CheckBox _callBox;
    private readonly TextBlock _status;
    private readonly Button _saveButton;

    public CreateEventWindow() : this(editing: null) { }

    private static StackPanel Labelled(string label, Control control)
    {
        var p = new StackPanel();
        p.Children.Add(CreatePollWindow.Label(label));
        p.Children.Add(control);
        return p;
    }

    private async Task SaveAsync()
    {
        var name = _nameBox.Text?.Trim() ?? "";
        if (name.Length == 0)
        {
            SetStatus(_status, "Give the event a name.", ErrorBrush);
            _nameBox.Focus();
            return;
        }

        if (_dateBox.SelectedDate is not { } day || _startBox.SelectedTime is not { } startTime ||
            _endBox.SelectedTime is not { } endTime)
        {
            SetStatus(_status, "Choose the date and the start and end times.", ErrorBrush);
            return;
        }

        // Both ends are built on the chosen day in local time; the value goes to UTC only when it
        // is saved.
        var start = DateTime.SpecifyKind(day.Date + startTime, DateTimeKind.Local);
        var end = DateTime.SpecifyKind(day.Date + endTime, DateTimeKind.Local);
        // Equal times are refused, as they would mean either nothing or a full 24 hours.
        if (end == start)
        {
            SetStatus(_status, "The end time must be after the start time.", ErrorBrush);
            return;
        }
        // An end earlier than the start is read as the next day, so a 22:00 start and 01:00 end
        // gives three hours ending the next morning.
        if (end < start) end = end.AddDays(1); // an event running through midnight
        // Only the end has to be in the future, so an event that has already started but not
        // finished can still be saved.
        if (end <= DateTime.Now)
        {
            SetStatus(_status, "That time has already passed.", ErrorBrush);
            return;
        }

        var description = string.IsNullOrWhiteSpace(_descriptionBox.Text) ? null : _descriptionBox.Text.Trim();
        var location = string.IsNullOrWhiteSpace(_locationBox.Text) ? null : _locationBox.Text.Trim();

        // Save is disabled while the request runs so a second click cannot create a duplicate
        // event.
        _saveButton.IsEnabled = false;
        SetStatus(_status, _editing is null ? "Creating the event…" : "Saving…", NeutralBrush);

        var vm = DesktopServices.Services.GetRequiredService<ChatViewModel>();
        // Only a new event can be set up with a call; an edit leaves the call setting as it was.
        var ok = _editing is null
            ? await vm.CreateEventAsync(name, description, start.ToUniversalTime(),
                                        end.ToUniversalTime(), location, _callBox.IsChecked == true)
            : await vm.EditEventAsync(_editing, name, description, start.ToUniversalTime(),
                                      end.ToUniversalTime(), location);

        if (ok) CloseWith(true);
        else
        {
            // On failure the dialog stays open and Save is enabled again; the status is cleared,
            // so any error text has to come from the view model.
            _saveButton.IsEnabled = true;
            SetStatus(_status, null, NeutralBrush);
        }
    }
}
