/*
 * Blocks a date range for leave, a break or away time. The user picks one of four types, an
 * inclusive from/to range and an optional note, and SaveAsync sends one CreateLeaveRequest through
 * the meeting service. When the window opens, LoadBalanceAsync fetches the caller's leave balance
 * and keeps it in _balance, showing it in a line below the note when it has rows. Before saving, a
 * Sick or Personal request starting in the balance's year counts the weekdays in the range. If
 * that count exceeds the remaining days, the user must confirm before anything is sent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GarvaRio.Core.Interfaces;
using GarvaRio.Desktop.Services;
using Telnotor.Common.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// Quick "block my time for leave": a leave-type affordance (Personal / Sick / Break / Away) over a date
/// range that marks you Busy for scheduling. Shows the caller's leave balance (when there is one) so a
/// shortfall is flagged inline.
/// </summary>
public sealed class AddLeaveWindow : MeetingDialogWindow
{
    private readonly IMeetingService _meetings;
    private readonly IUserSession _userSession;

    private readonly ComboBox _typeBox;
    /// <summary>
    /// SaveAsync compares the selected item against these instances by reference to choose the
    /// title and balance type, so they must be the very objects added to _typeBox.
    /// </summary>
    private readonly ComboBoxItem _personalLeaveItem, _sickLeaveItem, _breakItem, _awayItem;
    private readonly CalendarDatePicker _fromBox;
    private readonly CalendarDatePicker _toBox;
    private readonly TextBox _noteBox;
    private readonly TextBlock _balanceText;
    private readonly TextBlock _statusText;
    private readonly Button _saveButton;

    /// <summary>
    /// Stays null until LoadBalanceAsync completes, and also when the fetch fails; while it is null
    /// SaveAsync skips the balance check.
    /// </summary>
    private LeaveBalanceResponse? _balance;

    public AddLeaveWindow(DateTime defaultDate)
        : base("Add leave", width: 400, height: 420)
    {
        _typeBox = new ComboBox { PlaceholderText = "Type", Margin = new Thickness(0, 0, 0, 16), HorizontalAlignment = HorizontalAlignment.Stretch };
        _personalLeaveItem = TypeItem(Material.Icons.MaterialIconKind.CalendarRemove, "Personal Leave", "Leave");
        _sickLeaveItem = TypeItem(Material.Icons.MaterialIconKind.Stethoscope, "Sick Leave", "Leave");
        _breakItem = TypeItem(Material.Icons.MaterialIconKind.Coffee, "Break", "Break");
        _awayItem = TypeItem(Material.Icons.MaterialIconKind.Walk, "Away / Out of office", "Away");
        _fromBox = DatePickerBox("From (inclusive)");
        _toBox = DatePickerBox("To (inclusive)");
        _noteBox = new TextBox { PlaceholderText = "Note (optional)", FontSize = 12 };
        _balanceText = new TextBlock
        {
            Margin = new Thickness(0, 12, 0, 0),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        }.Themed(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        _statusText = StatusLine();
        _saveButton = PrimaryButton("Block time");

        var services = DesktopServices.Services;
        _meetings = services.GetRequiredService<IMeetingService>();
        _userSession = services.GetRequiredService<IUserSession>();

        foreach (var item in new[] { _personalLeaveItem, _sickLeaveItem, _breakItem, _awayItem })
            _typeBox.Items.Add(item);
        // Index 0 is Personal Leave, matching the order of the array above.
        _typeBox.SelectedIndex = 0;
        var defaultStart = defaultDate.Date < DateTime.Today ? DateTime.Today : defaultDate.Date;   // a past default day is clamped to today
        _fromBox.SelectedDate = defaultStart;
        // Both ends default to the same day, giving a one-day range.
        _toBox.SelectedDate = defaultStart;
        _saveButton.Click += async (_, _) => await SaveAsync();

        var form = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 16, 0, 0) };
        form.Children.Add(_typeBox);
        var range = Columns(_fromBox, _toBox);
        range.Margin = new Thickness(0, 0, 0, 16);
        form.Children.Add(range);
        form.Children.Add(_noteBox);
        form.Children.Add(_balanceText);
        form.Children.Add(_statusText);

        Content = Layout(IconHeading(Material.Icons.MaterialIconKind.CalendarRemove, "Block my time",
                "Marks you Busy for scheduling; visible on your calendar."),
            form, Footer(_saveButton));

        // Loaded only after the window opens; a save made before this finishes has no balance to
        // check against.
        Opened += async (_, _) => await LoadBalanceAsync();
    }

    /// <summary>
    /// The tag becomes the LeaveType sent on save: "Leave" for both Personal and Sick, "Break" and
    /// "Away" for the others, so Personal and Sick differ only in title.
    /// </summary>
    private static ComboBoxItem TypeItem(Material.Icons.MaterialIconKind icon, string text, string tag)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new Material.Icons.Avalonia.MaterialIcon
        {
            Kind = icon,
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });

        return new ComboBoxItem
        {
            Content = content,
            Tag = tag
        };
    }

    private async Task LoadBalanceAsync()
    {
        try { _balance = await _meetings.GetLeaveBalanceAsync(); }
        catch { _balance = null; }   // balance is informational – swallow errors so the sheet still opens/saves
        // A missing or empty Items list leaves the balance line hidden.
        if (_balance is null || (_balance.Items?.Count ?? 0) == 0) return;
        // For example, two rows produce "<Year> balance: Sick 3 of 10 left  ·  Personal 5 of 20
        // left".
        _balanceText.Text = $"{_balance.Year} balance: " + string.Join("  ·  ",
            _balance.Items.Select(i => $"{i.LeaveType} {i.RemainingDays} of {i.AllowanceDays} left"));
        _balanceText.IsVisible = true;
    }

    private async Task SaveAsync()
    {
        // The patterns bind from and to only when both pickers have a date.
        if (_fromBox.SelectedDate is not { } from || _toBox.SelectedDate is not { } to)
        {
            SetStatus(_statusText, "Pick the from and to dates.", ErrorBrush);
            return;
        }
        // A one-day range has equal ends and passes this check.
        if (to.Date < from.Date)
        {
            SetStatus(_statusText, "'To' is before 'From'.", ErrorBrush);
            return;
        }

        // With nothing selected, the request falls back to Personal Leave.
        var selected = _typeBox.SelectedItem as ComboBoxItem ?? _personalLeaveItem;
        var title = ReferenceEquals(selected, _personalLeaveItem) ? "Personal Leave"
                  : ReferenceEquals(selected, _sickLeaveItem) ? "Sick Leave"
                  : ReferenceEquals(selected, _breakItem) ? "Break"
                  : ReferenceEquals(selected, _awayItem) ? "Away / Out of office"
                  : "Leave";
        // The type is the selected item's tag, not its displayed text.
        var type = selected.Tag as string;

        // Going over the balance is advisory – confirm rather than block.
        var balanceType = ReferenceEquals(selected, _sickLeaveItem) ? "Sick"
                        : ReferenceEquals(selected, _personalLeaveItem) ? "Personal"
                        : null;
        // Only Sick and Personal are matched to balance rows, by the LeaveType strings "Sick" and
        // "Personal"; Break, Away and an unmatched type skip the check.
        var balanceRow = balanceType is null ? null : _balance?.Items?.FirstOrDefault(i => i.LeaveType == balanceType);
        // Only the start date's year is compared. A range that runs into the next year is counted
        // in full against this balance.
        if (balanceRow is not null && from.Year == _balance!.Year)
        {
            // Counts the weekdays in the inclusive range, ignoring company holidays. For example,
            // Friday to Monday spans 4 calendar days, giving (Monday − Friday).Days + 1 = 4
            // offsets, of which Saturday and Sunday are dropped, so days = 2.
            var days = Enumerable.Range(0, (to.Date - from.Date).Days + 1)
                .Count(i => { var d = from.Date.AddDays(i).DayOfWeek; return d is not (DayOfWeek.Saturday or DayOfWeek.Sunday); });
            // With days = 6 and RemainingDays = 4, the dialog appears. Declining returns before
            // the button is disabled, so the form stays editable.
            if (days > balanceRow.RemainingDays
                && !await MessageDialog.ShowAsync("Over your balance",
                    $"This is {days} day(s) but you have {balanceRow.RemainingDays} {balanceType} day(s) left. Add it anyway?", "Yes", this))
                return;
        }
        _saveButton.IsEnabled = false;
        SetStatus(_statusText, "Saving…", NeutralBrush);

        try
        {
            // StartDate and EndDate are the picked dates' Date parts with their Kind left
            // unchanged. A missing user id is sent as an empty string.
            await _meetings.CreateLeaveAsync(new CreateLeaveRequest
            {
                UserId = _userSession.CurrentUserId ?? string.Empty,
                LeaveType = type,
                Title = title,
                Note = string.IsNullOrWhiteSpace(_noteBox.Text) ? null : _noteBox.Text.Trim(),
                StartDate = from.Date,
                EndDate = to.Date
            });
            CloseWith(true);
        }
        catch (Exception ex)
        {
            // The button is re-enabled only on failure, because success ends with CloseWith.
            SetStatus(_statusText, ex.Message, ErrorBrush);
            _saveButton.IsEnabled = true;
        }
    }
}
