/*
 * Runs a dialog that creates or edits a calendar event in the current chat, built from
 * MeetingDialogWindow helpers for layout, status text and closing. The constructor fills the form
 * either from an existing event's EventView, converted to local time, or with a default one-hour
 * slot. SaveAsync validates the input and combines the date and times into local DateTimes. It
 * then passes them as UTC to ChatViewModel.CreateEventAsync or EditEventAsync, resolved from
 * DesktopServices, and closes with true on success.
 */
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
    /// <summary>
    /// A null value means create mode. It selects the titles, whether the call box is enabled, and
    /// which view-model method SaveAsync calls.
    /// </summary>
    private readonly ChatMessage? _editing;
    private readonly TextBox _nameBox, _descriptionBox, _locationBox;
    private readonly CalendarDatePicker _dateBox;
    private readonly TimePicker _startBox, _endBox;
    private readonly CheckBox _callBox;
    private readonly TextBlock _status;
    private readonly Button _saveButton;

    public CreateEventWindow() : this(editing: null) { }

    /// <summary>
    /// A new event, or with <paramref name="editing"/> the event message to change, its fields
    /// filled in from the event as it stands.
    /// </summary>
    public CreateEventWindow(ChatMessage? editing)
        : base(editing is null ? "Create event" : "Edit event", 460, 660)
    {
        _editing = editing;
        _nameBox = new TextBox { PlaceholderText = "Event name", FontSize = 14, MaxLength = 200 };
        _descriptionBox = new TextBox { PlaceholderText = "What is it about? (optional)", AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 80 };
        _locationBox = new TextBox { PlaceholderText = "Where? (optional)" };
        _dateBox = DatePickerBox("Date");
        _startBox = TimePickerBox();
        _endBox = TimePickerBox();
        _callBox = new CheckBox { Content = "Add a Telnotor call" }.Themed(ForegroundProperty, "TextPrimaryBrush");
        _status = StatusLine();
        _saveButton = PrimaryButton(editing is null ? "Create" : "Save");
        _saveButton.Click += async (_, _) => await SaveAsync();

        // A message with no EventView falls through to the new-event defaults, even though the
        // titles were chosen from editing being non-null.
        if (editing?.EventView is { } view)
        {
            var start = view.StartUtc.ToLocalTime();
            _nameBox.Text = view.Title;
            _descriptionBox.Text = view.Description;
            _locationBox.Text = view.Location;
            _dateBox.SelectedDate = start.Date;
            _startBox.SelectedTime = start.TimeOfDay;
            // Only the end's time of day is kept. SaveAsync pairs it with the start date and moves
            // it to the next day when it is earlier than the start.
            _endBox.SelectedTime = view.EndUtc.ToLocalTime().TimeOfDay;
            _callBox.IsChecked = view.HasCall;
        }
        else
        {
            // A new event starts at the next full hour and lasts an hour.
            var next = DateTime.Now.Date.AddHours(DateTime.Now.Hour + 1);
            // For example, at 14:25 the start is 15:00 and the end 16:00. At 23:40 the start
            // becomes 00:00 tomorrow, with the date set to tomorrow.
            _dateBox.SelectedDate = next.Date;
            _startBox.SelectedTime = next.TimeOfDay;
            _endBox.SelectedTime = next.AddHours(1).TimeOfDay;
        }
        // The call is set up only with a new event; an edit keeps it as it was.
        _callBox.IsEnabled = editing is null;

        var form = new StackPanel { Spacing = 12, Margin = new Thickness(0, 14, 0, 0) };
        form.Children.Add(Labelled("NAME", _nameBox));
        form.Children.Add(Labelled("DATE", _dateBox));
        form.Children.Add(Columns(Labelled("STARTS", _startBox), Labelled("ENDS", _endBox)));
        form.Children.Add(Labelled("LOCATION", _locationBox));
        form.Children.Add(Labelled("DESCRIPTION", _descriptionBox));
        form.Children.Add(_callBox);
        form.Children.Add(_status);

        Content = Layout(
            IconHeading(Material.Icons.MaterialIconKind.CalendarPlus, editing is null ? "Create event" : "Edit event",
                "Everyone in this chat sees it and can say whether they are going."),
            new ScrollViewer { Content = form },
            Footer(_saveButton));
        Opened += (_, _) => _nameBox.Focus();
    }

    /// <summary>
    /// Stacks a caption made by CreatePollWindow.Label above the given control.
    /// </summary>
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

        // All three pickers must hold a value. A missing one stops the save before any time
        // arithmetic.
        if (_dateBox.SelectedDate is not { } day || _startBox.SelectedTime is not { } startTime ||
            _endBox.SelectedTime is not { } endTime)
        {
            SetStatus(_status, "Choose the date and the start and end times.", ErrorBrush);
            return;
        }

        var start = DateTime.SpecifyKind(day.Date + startTime, DateTimeKind.Local);
        var end = DateTime.SpecifyKind(day.Date + endTime, DateTimeKind.Local);
        // Equal times are rejected here because the next step would not move them, leaving a
        // zero-length event.
        if (end == start)
        {
            SetStatus(_status, "The end time must be after the start time.", ErrorBrush);
            return;
        }
        // Any end earlier than the start is read as the next day. Start 23:00 with end 01:00 gives
        // two hours, and start 15:00 with end 14:00 gives twenty-three.
        if (end < start) end = end.AddDays(1); // an event running through midnight
        // Only the end is checked against now, so an event already under way can still be saved.
        if (end <= DateTime.Now)
        {
            SetStatus(_status, "That time has already passed.", ErrorBrush);
            return;
        }

        // Blank description or location text is sent as null, and other text is trimmed.
        var description = string.IsNullOrWhiteSpace(_descriptionBox.Text) ? null : _descriptionBox.Text.Trim();
        var location = string.IsNullOrWhiteSpace(_locationBox.Text) ? null : _locationBox.Text.Trim();

        // The button stays disabled while the view-model call is awaited, so a second click cannot
        // start a duplicate save.
        _saveButton.IsEnabled = false;
        SetStatus(_status, _editing is null ? "Creating the event…" : "Saving…", NeutralBrush);

        var vm = DesktopServices.Services.GetRequiredService<ChatViewModel>();
        // The call checkbox is passed only when creating. Editing leaves the call unchanged.
        var ok = _editing is null
            ? await vm.CreateEventAsync(name, description, start.ToUniversalTime(),
                                        end.ToUniversalTime(), location, _callBox.IsChecked == true)
            : await vm.EditEventAsync(_editing, name, description, start.ToUniversalTime(),
                                      end.ToUniversalTime(), location);

        // On failure the button is enabled again and the status text set to null. Any error text
        // shown comes from the view model, not this dialog.
        if (ok) CloseWith(true);
        else
        {
            _saveButton.IsEnabled = true;
            SetStatus(_status, null, NeutralBrush);
        }
    }
}
