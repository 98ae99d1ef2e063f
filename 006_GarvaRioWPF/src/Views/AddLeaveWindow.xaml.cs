/*
 * Lets the user request leave for a date range. The constructor takes both services from the app
 * container, moves the default date up to today if it is in the past, and loads the leave balance
 * once the window is shown. On save, the dates are checked, a title and leave type are taken from
 * the chosen item, and a warning appears if the request uses more working days than remain. After
 * that the request is sent, and the window closes with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using GarvaRio.Core.Interfaces;
using GarvaRio.WPF.Services;
using Telnotor.Common.Models;

namespace GarvaRio.WPF.Views;

public partial class AddLeaveWindow : Window
{
    private readonly IMeetingService _meetings;
    private readonly IUserSession _userSession;
    /// <summary>
    /// This stays null until the balance has loaded. It is used to show the balance text and for
    /// the check against the balance when saving.
    /// </summary>
    private LeaveBalanceResponse? _balance;

    public AddLeaveWindow(DateTime defaultDate)
    {
        InitializeComponent();
        _meetings = AppServices.Services.GetRequiredService<IMeetingService>();
        _userSession = AppServices.Services.GetRequiredService<IUserSession>();

        // A past default date becomes today. For example, last Monday opens as today, in both the
        // From and To boxes.
        var start = defaultDate.Date < DateTime.Today ? DateTime.Today : defaultDate.Date;
        FromBox.SelectedDate = start;
        ToBox.SelectedDate = start;

        Loaded += async (_, _) =>
        {
            try { await LoadBalanceAsync(); }
            catch (Exception) { /* balance text stays hidden */ }
        };
    }

    private async Task LoadBalanceAsync()
    {
        _balance = await _meetings.GetLeaveBalanceAsync();
        // If the items are null or empty, the balance text stays hidden, but `_balance` is still
        // set.
        if (_balance?.Items is not { Count: > 0 }) return;

        BalanceText.Text = $"{_balance.Year} balance: " +
            string.Join("  ·  ", _balance.Items.Select(i => $"{i.LeaveType} {i.RemainingDays} of {i.AllowanceDays} left"));
        BalanceText.Visibility = Visibility.Visible;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (FromBox.SelectedDate is not { } from || ToBox.SelectedDate is not { } to)
        {
            StatusText.Text = "Pick the from and to dates.";
            StatusText.Foreground = Brushes.IndianRed;
            return;
        }
        if (to.Date < from.Date)
        {
            StatusText.Text = "'To' is before 'From'.";
            StatusText.Foreground = Brushes.IndianRed;
            return;
        }

        var type = (ComboBoxItem)TypeBox.SelectedItem;
        var title = type == PersonalLeaveItem ? "Personal Leave"
                  : type == SickLeaveItem     ? "Sick Leave"
                  : type == BreakItem         ? "Break"
                  : type == AwayItem          ? "Away / Out of office"
                  : "Leave";
        // The item's Tag gives the leave type that is sent, and the title set above is the label
        // that is shown.
        var leaveType = (string)type.Tag;

        // Warn when the request eats into more than the year's balance. Weekends don't count.
        var balanceType = type == SickLeaveItem ? "Sick" : type == PersonalLeaveItem ? "Personal" : null;
        // Only Sick and Personal leave are checked against a balance. Break, Away and any other
        // choice skip the check.
        var entry = balanceType is null ? null : _balance?.Items?.FirstOrDefault(i => i.LeaveType == balanceType);
        // The check runs only when the start date falls in the same year as the loaded balance. A
        // non-null entry means `_balance` has loaded.
        if (entry is not null && from.Year == _balance!.Year)
        {
            // Counts weekdays from start to end, counting both ends. Friday to Monday gives a
            // range of 4 days, of which 2 are counted.
            var days = Enumerable.Range(0, (to.Date - from.Date).Days + 1)
                                  .Count(i => from.Date.AddDays(i).DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday));
            if (days > entry.RemainingDays && MessageBox.Show(this,
                    $"This is {days} day(s) but you have {entry.RemainingDays} {balanceType} day(s) left. Add it anyway?",
                    "Over your balance", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }

        // The button stays disabled while the request is pending, so a second click cannot send
        // the request twice.
        SaveButton.IsEnabled = false;
        StatusText.Text = "Saving…";
        StatusText.Foreground = Brushes.Gray;
        try
        {
            await _meetings.CreateLeaveAsync(new CreateLeaveRequest
            {
                UserId = _userSession.CurrentUserId ?? string.Empty,
                LeaveType = leaveType,
                Title = title,
                Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim(),
                StartDate = from.Date,
                EndDate = to.Date
            });
            // Setting DialogResult to true tells the caller of ShowDialog that the leave was
            // created.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // The error message is shown and the button turned back on, so the user can try again.
            StatusText.Text = ex.Message;
            StatusText.Foreground = Brushes.IndianRed;
            SaveButton.IsEnabled = true;
        }
    }
}
