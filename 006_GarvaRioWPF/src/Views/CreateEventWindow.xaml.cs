using GarvaRio.Core.ViewModels;
using Telnotor.Common.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GarvaRio.WPF.Views;

/// <summary>
/// Creates an event in the current conversation, optionally with a call, or edits an
/// event that is already in the timeline. Saving goes through <see cref="ChatViewModel"/>.
/// </summary>
public partial class CreateEventWindow : Window
{
    /// <summary>
    /// Null only when no view model was passed; every save path dereferences it with the
    /// null-forgiving operator.
    /// </summary>
    private readonly ChatViewModel? _vm;
    private readonly ChatMessage? _editing;
    private TimeSpan _duration = TimeSpan.FromHours(1);
    private bool _syncingEnd;   // suppresses the end-follows-start push while the times are set in code

    /// <summary>Create: the pickers open on the next whole hour with a one-hour block.</summary>
    public CreateEventWindow(ChatViewModel vm)
    {
        InitializeComponent();
        _vm = vm;

        var now = DateTime.Now;
        // Rounds up to the next whole hour, e.g. 14:20 gives 15:00. At 23:xx the hour becomes 24,
        // which rolls onto tomorrow's date.
        var start = now.Date.AddHours(now.Hour + 1);
        DateBox.SelectedDate = start.Date;
        SetTimes(start, start + _duration);
        // The earliest selectable day is today, so a new event can't be dated in the past.
        DateBox.DisplayDateStart = DateTime.Today;

        Loaded += (_, _) => TitleBox.Focus();
    }

    /// <summary>Edit: prefilled from the selected event row; saving corrects that row in place.</summary>
    public CreateEventWindow(ChatViewModel vm, ChatMessage message) : this(vm)
    {
        _editing = message;
        // The edit path assumes the message carries an event view; a plain message would throw
        // here.
        var view = message.EventView!;
        Title = HeaderText.Text = "Edit event";
        SaveButton.Content = "Save";
        WithCallBox.Visibility = Visibility.Collapsed;   // a call can't be added to an event already in the timeline

        TitleBox.Text = view.Title;
        DescriptionBox.Text = view.Description ?? string.Empty;
        LocationBox.Text = view.Location ?? string.Empty;

        var start = view.StartUtc.ToLocalTime();
        var end = view.EndUtc.ToLocalTime();
        // A stored end that isn't after the start falls back to the one-hour default, so the
        // follow-the-start push never applies a zero or negative length.
        _duration = end > start ? end - start : TimeSpan.FromHours(1);
        // An event that started before today stays selectable, so opening it for edit doesn't clip
        // its own date.
        DateBox.DisplayDateStart = start.Date < DateTime.Today ? start.Date : DateTime.Today;
        DateBox.SelectedDate = start.Date;
        SetTimes(start, end);
    }

    /// <summary>
    /// Both pickers are set under the flag so the start change doesn't overwrite the end with start
    /// plus the old duration.
    /// </summary>
    private void SetTimes(DateTime start, DateTime end)
    {
        _syncingEnd = true;
        StartBox.SelectedTime = start;
        EndBox.SelectedTime = end;
        _syncingEnd = false;
    }

    /// <summary>Moving the start keeps the block's length, so the end follows it forwards.</summary>
    private void StartBox_SelectedTimeChanged(object sender, RoutedPropertyChangedEventArgs<DateTime?> e)
    {
        if (_syncingEnd || e.NewValue is not { } start) return;
        if (e.OldValue is { } previous && EndBox.SelectedTime is { } oldEnd)
        {
            // Only the time-of-day parts are compared, so a block that ran past midnight gives a
            // negative span and the previous duration is kept. Example: 23:00 to 01:00 is -22h and
            // is ignored.
            var span = oldEnd.TimeOfDay - previous.TimeOfDay;
            if (span > TimeSpan.Zero) _duration = span;   // a plausible block length is the one to keep
        }

        _syncingEnd = true;
        // The result's date part is irrelevant; only its time of day is read at save.
        EndBox.SelectedTime = start + _duration;
        _syncingEnd = false;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var title = TitleBox.Text?.Trim() ?? string.Empty;
        if (title.Length == 0)
        {
            StatusText.Text = "Give the event a name.";
            return;
        }

        if (DateBox.SelectedDate is not { } date
            || StartBox.SelectedTime is not { } startTod
            || EndBox.SelectedTime is not { } endTod)
        {
            StatusText.Text = "Pick a date, a start time and an end time.";
            return;
        }

        // The pickers' own dates are ignored; the day always comes from the date box.
        var startLocal = date.Date + startTod.TimeOfDay;
        var endLocal = date.Date + endTod.TimeOfDay;
        // An end that lands on (or before) the start is read as "ends after midnight".
        if (endLocal <= startLocal) endLocal = endLocal.AddDays(1);

        // A block that has already finished gives everyone a reminder about something over.
        if (endLocal <= DateTime.Now)
        {
            StatusText.Text = "That time has already passed — pick a time in the future.";
            return;
        }

        // A minute of slack lets the default start time be saved a moment after it passes. Edits
        // skip this check so an event already underway can still be corrected, as long as its end
        // is ahead.
        if (_editing is null && startLocal < DateTime.Now.AddMinutes(-1))
        {
            StatusText.Text = "The start time has already passed — pick a time in the future.";
            return;
        }

        var description = string.IsNullOrWhiteSpace(DescriptionBox.Text) ? null : DescriptionBox.Text.Trim();
        var location = string.IsNullOrWhiteSpace(LocationBox.Text) ? null : LocationBox.Text.Trim();
        var startUtc = startLocal.ToUniversalTime();
        var endUtc = endLocal.ToUniversalTime();

        StatusText.Text = string.Empty;
        SaveButton.IsEnabled = false;

        try
        {
            bool ok;
            if (_editing is null)
                ok = await _vm!.CreateEventAsync(title, description, startUtc, endUtc, location, WithCallBox.IsChecked == true);
            else
                ok = await _vm!.EditEventAsync(_editing, title, description, startUtc, endUtc, location);

            // On false the window stays open for another try; the view model is left to report
            // why.
            if (ok)
            {
                DialogResult = true;
                Close();
            }
        }
        finally
        {
            // On success the window is already closed; only re-enable while it is still loaded.
            if (IsLoaded) SaveButton.IsEnabled = true;
        }
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
