/*
 * Shows the signed-in user's calendar as a day, week or month view, drawn element by element in
 * code from data that the meeting service returns for the visible range. The displayed period
 * comes from two fields, _view and _anchor. ReloadAsync turns them into a local range, fetches
 * entries and holidays for it, and then calls Render, which chooses between the month grid and the
 * hourly time grid and rebuilds every child element. View, navigation and cell clicks change those
 * fields before reloading, and dialogs that report success trigger a reload. Clicking an event
 * opens an action menu. Clicking an empty time slot opens the scheduler. A one-minute timer
 * redraws the day and week views so the now-line keeps moving.
 */
using Microsoft.Extensions.DependencyInjection;
using Telnotor.Common.Models;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.ViewModels;
using GarvaRio.WPF.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GarvaRio.WPF.Views;

/// <summary>The calendar as a Day / Week / Month view:
/// a range header, a stats line (“14 events · 9 h booked”), and the entries (meetings spread
/// over every day they cover), with holiday chips, weekend shading, today highlighted, and a red now-line.</summary>
public partial class CalendarWindow : Window
{
    // fixed event colours
    private static readonly Brush HolidayBrush = new SolidColorBrush(Color.FromRgb(0xc2, 0x53, 0x6b));
    /// <summary>
    /// Same hue as HolidayBrush but translucent; it tints the background of a whole in-month cell
    /// that has a holiday, while the chip keeps the opaque brush.
    /// </summary>
    private static readonly Brush HolidayCellBrush = new SolidColorBrush(Color.FromArgb(0x2e, 0xc2, 0x53, 0x6b));
    private static readonly Brush CallBrush = new SolidColorBrush(Color.FromRgb(0x1a, 0x73, 0xe8));       // call
    private static readonly Brush MeetingBrush = new SolidColorBrush(Color.FromRgb(0x9c, 0x6a, 0xde));    // purple
    private static readonly Brush LeaveBrush = new SolidColorBrush(Color.FromRgb(0xe2, 0x66, 0x4f));
    private static readonly Brush BreakBrush = new SolidColorBrush(Color.FromRgb(0xe0, 0xa3, 0x2e));
    private static readonly Brush AwayBrush = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
    /// <summary>
    /// Looks up a theme brush by key at every call, so the current application resources decide the
    /// colour. TryFindResource returns null for a missing key, and this falls back to gray instead
    /// of throwing.
    /// </summary>
    private static Brush Theme(string key) =>
        (Application.Current.TryFindResource(key) as Brush) ?? Brushes.Gray;
    /// <summary>
    /// Every vertical position in the time grid is hours × 44: a full day is 24 × 44 = 1056 px, and
    /// 14:30 sits at 14.5 × 44 = 638 px.
    /// </summary>
    private const double HourHeight = 44; // px per hour in the week/day time grid

    /// <summary>
    /// Left-edge accent paired with BrushFor's fill, using the same eventType codes. Unlike
    /// BrushFor, it creates a new brush on each call.
    /// </summary>
    private static Brush AccentFor(int eventType) => eventType switch
    {
        0 => new SolidColorBrush(Color.FromRgb(0x0d, 0x47, 0xa1)), // call
        1 => new SolidColorBrush(Color.FromRgb(0x5e, 0x35, 0xb1)), // meeting
        2 => new SolidColorBrush(Color.FromRgb(0xb7, 0x3e, 0x2a)), // leave
        3 => new SolidColorBrush(Color.FromRgb(0xa8, 0x74, 0x0e)), // break
        _ => new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55))  // away
    };

    /// <summary>
    /// Resolved once in the constructor from the app-wide service provider and used for every later
    /// call.
    /// </summary>
    private readonly IMeetingService _meetings;
    private readonly IUserSession _userSession;
    private readonly IChatService _chatService;
    private readonly ILiveKitCallLauncher _launcher;

    /// <summary>
    /// Compared as a plain string in VisibleRange, Render, StepAsync and the timer. Any value other
    /// than "day" or "week" takes the month branch of VisibleRange and StepAsync.
    /// </summary>
    private string _view = "month"; // "day" | "week" | "month"
    /// <summary>
    /// Any date inside the period to show. VisibleRange normalises it to the start of the day, week
    /// or month, so it never needs to sit on a boundary.
    /// </summary>
    private DateTime _anchor = DateTime.Today;
    /// <summary>
    /// Replaced wholesale on each reload and left empty after a failed load. Both render paths
    /// filter this list again per cell or column.
    /// </summary>
    private List<CalendarEntryDto> _entries = new();
    private List<HolidayDto> _holidays = new();

    public CalendarWindow()
    {
        InitializeComponent();
        // GetRequiredService throws if a service is not registered, so construction fails instead
        // of leaving a field null.
        _meetings = AppServices.Services.GetRequiredService<IMeetingService>();
        _userSession = AppServices.Services.GetRequiredService<IUserSession>();
        _chatService = AppServices.Services.GetRequiredService<IChatService>();
        _launcher = AppServices.Services.GetRequiredService<ILiveKitCallLauncher>();
        // The first fetch waits for Loaded so that the named elements it writes to exist and are
        // laid out.
        Loaded += async (_, _) => await ReloadAsync();

        // keep the red "now" line ticking while the window is open (no API call),
        // so it always lands on the right time of day.
        var nowTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        // Skips the month view because it has no now-line. Render resets the scroll to 07:00, so
        // the offset is saved before the redraw and restored after it, leaving the user's scroll
        // position where it was.
        nowTimer.Tick += (_, _) =>
        {
            if (_view != "month" && IsVisible)
            {
                var offset = TimeGridScrollViewer.VerticalOffset;
                Render();
                TimeGridScrollViewer.ScrollToVerticalOffset(offset);
            }
        };
        nowTimer.Start();
        // Stops the timer when the window closes, so its Tick no longer rebuilds a closed window.
        Closed += (_, _) => nowTimer.Stop();
    }

    /// <summary>
    /// Fill colour per eventType: 0 call, 1 meeting, 2 leave, 3 break, and any other value falls to
    /// the away grey.
    /// </summary>
    private static Brush BrushFor(int eventType) => eventType switch
    {
        0 => CallBrush,
        1 => MeetingBrush,
        2 => LeaveBrush,
        3 => BreakBrush,
        _ => AwayBrush
    };

    /// <summary>[inclusive start, exclusive end) of what the current view covers, in local time.</summary>
    private (DateTime Start, DateTime End) VisibleRange()
    {
        // End is exclusive. A day view of the 12th covers the 12th 00:00 to the 13th 00:00. A
        // month view covers the 1st of the anchor's month to the 1st of the next.
        switch (_view)
        {
            case "day":
                return (_anchor.Date, _anchor.Date.AddDays(1));
            case "week":
                // The week range starts on the Monday on or before _anchor, so stepping through
                // weeks keeps Monday-to-Sunday columns.
                var weekStart = StartOfWeek(_anchor);
                return (weekStart, weekStart.AddDays(7));
            default:
                var monthStart = new DateTime(_anchor.Year, _anchor.Month, 1);
                return (monthStart, monthStart.AddMonths(1));
        }
    }

    /// <summary>Monday-start week containing the given date.</summary>
    private static DateTime StartOfWeek(DateTime d)
    {
        // Adding 7 before % 7 keeps the result non-negative. Sunday (0) gives (0 - 1 + 7) % 7 = 6
        // days back to Monday, and Wednesday (3) gives 2.
        var daysFromMon = ((int)d.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
        return d.Date.AddDays(-daysFromMon);
    }

    private async System.Threading.Tasks.Task ReloadAsync()
    {
        // The loading label stays visible across both fetches and is hidden only just before
        // Render.
        LoadingText.Visibility = Visibility.Visible;
        string? loadError = null;
        try
        {
            // The local boundaries are converted to UTC for the request, so a day view asks for
            // local midnight to midnight expressed in UTC.
            var (startLocal, endLocal) = VisibleRange();
            // UTC boundaries for the wire
            _entries = await _meetings.GetCalendarAsync(_userSession.CurrentUserId ?? string.Empty,
                startLocal.ToUniversalTime(), endLocal.ToUniversalTime());
        }
        catch (Exception ex)
        {
            // On failure the old entries are dropped rather than kept, so the grid never shows
            // events from a previously displayed range.
            _entries = new();
            loadError = $"Calendar unavailable: {ex.Message}";
            SummaryText.Text = loadError;
        }

        // Holidays for the years the visible range touches — fetched separately so a
        // failure there never sinks the calendar itself.
        try
        {
            var (startLocal, endLocal) = VisibleRange();
            // The end is exclusive, so the last covered day is used. A December month view ends on
            // the 1st of January, and the minus-one day keeps it in December so only one year is
            // fetched. A week crossing New Year gets both years, and the set removes the duplicate
            // otherwise.
            var years = new HashSet<int> { startLocal.Year, endLocal.AddDays(-1).Year };
            var holidays = new List<HolidayDto>();
            foreach (var y in years)
            {
                holidays.AddRange(await _meetings.GetHolidaysAsync(_userSession.CurrentUserId ?? string.Empty, y));
            }
            _holidays = holidays;
        }
        catch
        {
            // A holiday failure only clears the chips; the entries fetched above are still
            // rendered.
            _holidays = new();
        }

        LoadingText.Visibility = Visibility.Collapsed;
        Render();
        // Render overwrites SummaryText with the event statistics, so the load error is written
        // again afterwards to keep it on screen.
        if (loadError != null) SummaryText.Text = loadError;
    }

    private void Render()
    {
        var (startLocal, endLocal) = VisibleRange();

        // The active view's button gets the raised style and the other two the outlined one.
        // FindResource, unlike Theme, throws if a style key is missing.
        foreach (var (btn, view) in new[] { (DayButton, "day"), (WeekButton, "week"), (MonthButton, "month") })
            btn.Style = (Style)FindResource(_view == view ? "MaterialDesignRaisedButton" : "MaterialDesignOutlinedButton");

        // The week title ends at endLocal minus one day because the range end is exclusive, giving
        // Monday to Sunday.
        RangeTitle.Text = _view switch
        {
            "day" => _anchor.ToString("dddd, dd MMMM yyyy"),
            "week" => $"{startLocal:dd MMM} – {endLocal.AddDays(-1):dd MMM yyyy}",
            _ => _anchor.ToString("MMMM yyyy")
        };

        // Keeps entries that overlap the half-open range at all, including ones that started
        // before it or end after it.
        var inRange = _entries.Where(e => e.EndUtc.ToLocalTime() > startLocal && e.StartUtc.ToLocalTime() < endLocal).ToList();
        // Each entry is clipped to the range before its hours are summed. In a day view, an entry
        // from 22:00 the day before to 02:00 counts 2 h. Overlapping entries each add their own
        // hours.
        var bookedHours = inRange.Sum(e =>
            (Math.Min(e.EndUtc.ToLocalTime().Ticks, endLocal.Ticks) -
             Math.Max(e.StartUtc.ToLocalTime().Ticks, startLocal.Ticks)) / (double)TimeSpan.TicksPerHour);
        // The "0.#" format drops a zero fraction, so 9.0 shows as "9 h" and 7.5 as "7.5 h". A
        // single entry drops the plural "s".
        SummaryText.Text = $"{inRange.Count} event{(inRange.Count == 1 ? "" : "s")} · {bookedHours:0.#} h booked";

        if (_view == "month")
        {
            MonthGridHost.Visibility = Visibility.Visible;
            TimeGridScroll.Visibility = Visibility.Collapsed;
            RenderMonth();
        }
        else
        {
            MonthGridHost.Visibility = Visibility.Collapsed;
            TimeGridScroll.Visibility = Visibility.Visible;
            // The day view draws one column and the week view seven, both starting at the range
            // start. After the grid is built, the scroll to 8 × 44 − 44 = 308 px puts the 07:00
            // row at the top edge with 08:00 one row below.
            RenderTimeGrid(_view == "day" ? 1 : 7, startLocal);
            // land on ~8am rather than midnight (midnight pinned the view to the top).
            TimeGridScrollViewer.ScrollToVerticalOffset(8 * HourHeight - HourHeight);
        }
    }

    private void RenderMonth()
    {
        MonthHeaderRow.Children.Clear();
        MonthGrid.Children.Clear();

        foreach (var dow in new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" })
            MonthHeaderRow.Children.Add(new TextBlock
            {
                Text = dow,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = Theme("TextSecondaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 4)
            });

        // The 42 cells are six Monday-start weeks beginning on the Monday on or before the 1st. If
        // the 1st is a Wednesday, the first two cells belong to the previous month.
        var monthStart = new DateTime(_anchor.Year, _anchor.Month, 1);
        var gridStart = StartOfWeek(monthStart);

        for (var i = 0; i < 42; i++)
        {
            var date = gridStart.AddDays(i);
            var inMonth = date.Month == _anchor.Month;
            // An entry appears on every day from its start date while it ends after that day's
            // midnight. An entry from 23:00 Monday to 01:00 Tuesday shows on both days, but one
            // ending exactly at 00:00 Tuesday shows only on Monday.
            var dayEntries = _entries
                .Where(e => e.StartUtc.ToLocalTime().Date <= date && e.EndUtc.ToLocalTime() > date)
                .OrderBy(e => e.StartUtc)
                .ToList();
            // Holidays are matched by calendar date only, ignoring any time part of holiday.Date.
            var dayHolidays = _holidays.Where(h => h.Date.Date == date).ToList();

            var stack = new StackPanel { Margin = new Thickness(4) };
            stack.Children.Add(new TextBlock
            {
                Text = date.Day.ToString(System.Globalization.CultureInfo.InvariantCulture),
                FontSize = 12,
                FontWeight = date == DateTime.Today ? FontWeights.Bold : FontWeights.Normal,
                Foreground = date == DateTime.Today ? CallBrush : inMonth ? Theme("TextPrimaryBrush") : Theme("TextDisabledBrush")
            });

            // Company/public holiday chips sit above the events. A left-click opens the card —
            // company holidays get a Delete action; public holidays are read-only.
            foreach (var holiday in dayHolidays)
            {
                var chip = new Border
                {
                    Background = HolidayBrush,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 1, 5, 1),
                    Margin = new Thickness(0, 2, 0, 0),
                    Cursor = Cursors.Hand,
                    ToolTip = (holiday.IsCompanyHoliday ? "Company holiday: " : "Public holiday: ") + holiday.Name
                        + (string.IsNullOrWhiteSpace(holiday.Description) ? "" : "\n" + holiday.Description),
                    Child = new TextBlock
                    {
                        Text = (holiday.IsCompanyHoliday ? "🏢 " : "🎉 ") + holiday.Name,
                        FontSize = 10,
                        Foreground = Brushes.White,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    }
                };
                // Marking the click handled stops it from bubbling to the cell, whose own click
                // would otherwise switch to the day view.
                chip.MouseLeftButtonUp += async (_, e) => { e.Handled = true; await OnHolidayClickedAsync(holiday); };
                stack.Children.Add(chip);
            }

            // With five entries on a day, the first three by start time get blocks and a "+2 more"
            // line follows.
            const int maxShown = 3;
            foreach (var entry in dayEntries.Take(maxShown))
            {
                var eventBlock = new Border
                {
                    Background = BrushFor(entry.EventType),
                    BorderBrush = AccentFor(entry.EventType),
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(5, 1, 5, 1),
                    Margin = new Thickness(0, 2, 0, 0),
                    Cursor = Cursors.Hand,
                    Child = new TextBlock
                    {
                        Text = entry.IsAllDay
                            ? entry.Title
                            : $"{entry.StartUtc.ToLocalTime():HH:mm} {entry.Title}",
                        FontSize = 10,
                        Foreground = Brushes.White,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    },
                    ToolTip = EventTooltip(entry)
                };
                // Each block passes itself as the menu's anchor, so the menu opens at the clicked
                // event.
                eventBlock.MouseLeftButtonUp += (sender, e) =>
                {
                    e.Handled = true; // don't let the cell's open-day handler also fire
                    ShowEntryMenu(entry, (FrameworkElement)sender);
                };
                stack.Children.Add(eventBlock);
            }
            if (dayEntries.Count > maxShown)
                stack.Children.Add(new TextBlock
                {
                    Text = $"+{dayEntries.Count - maxShown} more",
                    FontSize = 10,
                    Foreground = Theme("TextSecondaryBrush"),
                    Margin = new Thickness(0, 2, 0, 0)
                });

            var isWeekend = date.DayOfWeek == DayOfWeek.Sunday || date.DayOfWeek == DayOfWeek.Saturday;
            // Checked in order, so an in-month holiday tint wins over weekend shading. Days from
            // neighbouring months get the hover brush even if they are holidays or weekends.
            var cellBg = (dayHolidays.Count > 0 && inMonth) ? HolidayCellBrush
                : !inMonth ? Theme("HoverBackgroundBrush")
                : isWeekend ? Theme("SidebarBrush")
                : Theme("SurfaceBrush");

            // Tag carries the cell's date for the click handler below. Today's cell gets a 2 px
            // border in the call colour.
            var cell = new Border
            {
                BorderBrush = date == DateTime.Today ? CallBrush : Theme("DividerBrush"),
                BorderThickness = date == DateTime.Today ? new Thickness(2) : new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(2),
                Background = cellBg,
                Cursor = Cursors.Hand,
                Tag = date,
                Child = stack
            };

            // hover: highlight the cell's border so it's obvious the whole day is a
            // click target (not just empty space you'd miss).
            cell.MouseEnter += (_, _) =>
            {
                // Today's cell is skipped on hover so its highlighted border is never replaced or
                // reset to the divider colour.
                if (date != DateTime.Today)
                    cell.BorderBrush = Theme("ThemePrimaryBrush");
            };
            cell.MouseLeave += (_, _) =>
            {
                if (date != DateTime.Today)
                    cell.BorderBrush = Theme("DividerBrush");
            };

            // Drilling into a day sets the anchor and view first, because ReloadAsync derives its
            // range from them. The reload is not awaited, since this handler returns void.
            cell.MouseLeftButtonUp += (_, _) =>
            {
                _anchor = (DateTime)cell.Tag;
                _view = "day";
                _ = ReloadAsync();
            };
            MonthGrid.Children.Add(cell);
        }
    }

    /// <summary>
    /// Rebuilds both grids from scratch on each render. The header and body get the same column
    /// layout, a 52 px label column plus one star column per day, so the day headers sit over their
    /// columns.
    /// </summary>
    private void RenderTimeGrid(int days, DateTime startLocal)
    {
        TimeGridHost.Children.Clear();
        TimeGridHost.ColumnDefinitions.Clear();
        TimeGridHost.RowDefinitions.Clear();

        TimeHeaderHost.Children.Clear();
        TimeHeaderHost.ColumnDefinitions.Clear();
        TimeHeaderHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        for (var i = 0; i < days; i++) TimeHeaderHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        TimeGridHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        for (var i = 0; i < days; i++) TimeGridHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        TimeGridHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        TimeGridHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (var i = 0; i < days; i++)
        {
            // Header and body columns both use startLocal plus i, so column i + 1 in each grid
            // shows the same date.
            var date = startLocal.AddDays(i);
            var headerCell = new StackPanel { Margin = new Thickness(2, 6, 2, 6) };
            headerCell.Children.Add(new TextBlock
            {
                Text = days == 1 ? date.ToString("dddd, dd MMMM") : date.ToString("ddd dd"),
                FontSize = 12,
                FontWeight = date == DateTime.Today ? FontWeights.Bold : FontWeights.Normal,
                Foreground = date == DateTime.Today ? CallBrush : Theme("TextSecondaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            // company/public holidays sit in the header below the day label
            foreach (var holiday in _holidays.Where(h => h.Date.Date == date))
            {
                var chip = new Border
                {
                    Background = HolidayBrush,
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(0, 3, 0, 0),
                    Cursor = Cursors.Hand,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    ToolTip = (holiday.IsCompanyHoliday ? "Company holiday" : "Public holiday")
                        + (string.IsNullOrWhiteSpace(holiday.Description) ? "" : ": " + holiday.Description),
                    Child = new TextBlock
                    {
                        Text = (holiday.IsCompanyHoliday ? "🏢 " : "🎉 ") + holiday.Name,
                        FontSize = 11,
                        Foreground = Brushes.White,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxWidth = 180
                    }
                };
                chip.MouseLeftButtonUp += async (_, e) => { e.Handled = true; await OnHolidayClickedAsync(holiday); };
                headerCell.Children.Add(chip);
            }

            Grid.SetColumn(headerCell, i + 1);
            Grid.SetRow(headerCell, 0);
            TimeHeaderHost.Children.Add(headerCell);
        }

        // hour labels
        var labelStack = new StackPanel();
        // Each label is exactly HourHeight tall and stacked from the top, so label h starts at h ×
        // 44 px, level with the matching hour line in the canvases.
        for (var h = 0; h < 24; h++)
        {
            labelStack.Children.Add(new TextBlock
            {
                Text = $"{h:00}:00",
                FontSize = 10,
                Foreground = Theme("TextSecondaryBrush"),
                Height = HourHeight,
                Margin = new Thickness(4, 0, 4, 0)
            });
        }
        Grid.SetColumn(labelStack, 0);
        Grid.SetRow(labelStack, 1);
        TimeGridHost.Children.Add(labelStack);

        // columns
        for (var i = 0; i < days; i++)
        {
            var date = startLocal.AddDays(i);
            var isWeekend = date.DayOfWeek == DayOfWeek.Sunday || date.DayOfWeek == DayOfWeek.Saturday;
            // Tag carries the column's midnight, which the empty-slot click adds its minutes to.
            // Today's column gets the selected background.
            var canvas = new Canvas
            {
                Height = 24 * HourHeight,
                Background = date == DateTime.Today ? Theme("SelectedBackgroundBrush")
                           : isWeekend ? Theme("SidebarBrush")
                           : Theme("SurfaceBrush"),
                Tag = date // day this column represents, for click-to-schedule
            };

            // night hours (19:00–07:00) shade as a distinct band
            foreach (var (fromHour, toHour) in new[] { (0, 7), (19, 24) }) // night bands 12–7am & 7–12pm
            {
                // A band covering hours 0–7 is 7 × 44 = 308 px tall at top 0, and one covering
                // 19–24 is 220 px tall at 836 px. The fixed 4000 px width is used instead of
                // binding to the column width.
                var band = new Rectangle
                {
                    Height = (toHour - fromHour) * HourHeight,
                    Width = 4000,
                    Fill = new SolidColorBrush(Color.FromArgb(0x2e, 0xb0, 0xb8, 0xc8))
                };
                Canvas.SetTop(band, fromHour * HourHeight);
                canvas.Children.Add(band);
            }

            // hour lines — thin light grey
            for (var h = 1; h < 24; h++)
            {
                var line = new Rectangle { Height = 1, Fill = new SolidColorBrush(Color.FromRgb(0xe9, 0xec, 0xf2)), Width = 4000 };
                Canvas.SetTop(line, h * HourHeight);
                canvas.Children.Add(line);
            }

            // now line (only on today's column)
            if (date == DateTime.Today)
            {
                // Redrawn only when Render runs, which the one-minute timer provides in day and
                // week views.
                var now = DateTime.Now;
                var nowLine = new Rectangle { Height = 2, Width = 4000, Fill = new SolidColorBrush(Color.FromRgb(0xe5, 0x39, 0x35)) };
                Canvas.SetTop(nowLine, now.TimeOfDay.TotalHours * HourHeight);
                canvas.Children.Add(nowLine);

                // small dot at the left edge of the line as the "now" marker
                var nowDot = new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(Color.FromRgb(0xe5, 0x39, 0x35)) };
                // The −3 centres the 8 px dot on the 2 px line. At 638 px the line covers 638–640
                // and the dot covers 635–643.
                Canvas.SetTop(nowDot, now.TimeOfDay.TotalHours * HourHeight - 3);
                Canvas.SetLeft(nowDot, 0);
                canvas.Children.Add(nowDot);
            }

            // clicking an empty slot pre-fills "Schedule a meeting" at that spot.
            canvas.MouseLeftButtonUp += async (s, e) =>
            {
                // Only the canvas itself or its background rectangles (bands, hour lines,
                // now-line) count as empty space. Anything else, such as the now-dot or the parts
                // of an event block, returns here.
                if (e.OriginalSource is not Canvas && e.OriginalSource is not Rectangle) return; // clicked an event block, not empty space
                var host = (Canvas)s;
                var y = e.GetPosition(host).Y;
                // The click height is converted to minutes and floored to a half hour. At y = 500,
                // 500 / 44 × 60 ≈ 681.8 minutes, which floors to 22 × 30 = 660, giving 11:00.
                var minutes = y / HourHeight * 60;
                var slot = ((DateTime)host.Tag).AddMinutes(Math.Floor(minutes / 30) * 30);
                // past the current time only — an organiser can't schedule a meeting in the past.
                if (slot <= DateTime.Now) return;
                await OpenSchedulerAtAsync(slot);
            };

            // Selects entries that overlap this local day, including multi-day ones, which then
            // get one segment in each column they touch.
            foreach (var entry in _entries.Where(e => e.StartUtc.ToLocalTime() < date.AddDays(1) && e.EndUtc.ToLocalTime() > date))
            {
                // The segment is clipped to this day's midnight-to-midnight, so an entry from
                // 22:00 to 02:00 draws 22:00–24:00 in one column and 00:00–02:00 in the next.
                var segStart = entry.StartUtc.ToLocalTime() < date ? date : entry.StartUtc.ToLocalTime();
                var segEnd = entry.EndUtc.ToLocalTime() > date.AddDays(1) ? date.AddDays(1) : entry.EndUtc.ToLocalTime();

                var inner = new StackPanel();
                inner.Children.Add(new TextBlock { Text = entry.Title, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
                inner.Children.Add(new TextBlock
                {
                    Text = entry.IsAllDay ? "All day" : $"{entry.StartUtc.ToLocalTime():HH:mm} – {entry.EndUtc.ToLocalTime():HH:mm}",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromArgb(0xd8, 0xff, 0xff, 0xff))
                });
                var block = new Border
                {
                    Background = BrushFor(entry.EventType),
                    BorderBrush = AccentFor(entry.EventType),
                    BorderThickness = new Thickness(4, 0, 0, 0),
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(7, 3, 7, 3),
                    Opacity = 0.95, // subtle transparency so nearby overlaps read well
                    Cursor = Cursors.Hand,
                    Child = inner,
                    ToolTip = EventTooltip(entry)
                };
                // Top is the segment's hours after midnight × 44. Height is duration × 44 minus a
                // 2 px gap, with a 20 px minimum: a 30-minute entry is exactly 20 px, and a
                // 15-minute one is raised from 9 px to 20 px.
                Canvas.SetTop(block, (segStart - date).TotalHours * HourHeight);
                // All blocks share a left of 4 px, so overlapping entries draw over one another,
                // with later entries in _entries on top.
                block.Height = Math.Max(20, (segEnd - segStart).TotalHours * HourHeight - 2);
                block.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    ShowEntryMenu(entry, (FrameworkElement)s);
                };
                block.MouseEnter += (_, _) => block.Opacity = 1.0; // un-transparent on hover
                block.MouseLeave += (_, _) => block.Opacity = 0.95;
                // A canvas has no width to inherit, so each block follows the column's actual
                // width minus 8 px, leaving 4 px on each side, and never shrinks below 40 px.
                canvas.SizeChanged += (_, _) =>
                {
                    block.Width = Math.Max(40, canvas.ActualWidth - 8);
                };
                Canvas.SetLeft(block, 4);
                canvas.Children.Add(block);
            }

            var columnBorder = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xe0, 0xe0, 0xe0)),
                BorderThickness = new Thickness(1, 0, 0, 0),
                Child = canvas
            };
            Grid.SetColumn(columnBorder, i + 1);
            Grid.SetRow(columnBorder, 1);
            TimeGridHost.Children.Add(columnBorder);
        }
    }

    /// <summary>
    /// A non-null RoomName marks an entry as a joinable call. This text is used both as the hover
    /// tooltip and as the Details dialog body.
    /// </summary>
    private static string EventTooltip(CalendarEntryDto e) =>
        $"{e.Title}\n{e.StartUtc.ToLocalTime():ddd, dd MMM HH:mm} – {e.EndUtc.ToLocalTime():HH:mm}" +
        (e.RoomName != null ? "\nRNChat call — click to join" : "") +
        (e.IsOrganizer ? "\nOrganized by you" : "");

    /// <summary>Click menu for a calendar event: Join / Edit / Cancel / Delete /
    /// Details, shown as a context menu anchored on the event the user clicked.</summary>
    private void ShowEntryMenu(CalendarEntryDto entry, FrameworkElement anchor)
    {
        var menu = new ContextMenu();
        // Compared in UTC against the UTC start, so "upcoming" means the entry has not started
        // yet.
        var upcoming = DateTime.UtcNow < entry.StartUtc;

        // Wraps every action so that an exception from the service or a dialog becomes an error
        // toast instead of escaping the async Click handler.
        void Add(string header, Func<Task> action)
        {
            var item = new MenuItem { Header = header };
            item.Click += async (_, _) =>
            {
                try { await action(); }
                catch (Exception ex) { WpfToastService.NotifyError(ex.Message); }
            };
            menu.Items.Add(item);
        }

        // Join only for an in-room call, until 15 minutes after end.
        if (entry.RoomName is not null && DateTime.UtcNow <= entry.EndUtc.AddMinutes(15))
            Add("▶  Join", () => JoinEntryAsync(entry));

        // Organiser of a meeting: edit or cancel, while upcoming.
        var meeting = entry.RoomName is not null;
        // Edit and Cancel appear only for room-backed entries that the user organises and that
        // have not started yet. Join is offered from any time before the start until 15 minutes
        // after the end.
        if (meeting && entry.IsOrganizer && upcoming)
        {
            Add("✏  Edit…", () => EditEntryAsync(entry));
            Add("✖  Cancel meeting", () => CancelEntryAsync(entry));
        }

        // Personal calendar event (leave, break, …): organiser may delete it, any time.
        if (!meeting && entry.IsOrganizer)
        {
            // Entries without a room can be deleted by their organiser at any time, even after
            // they have passed.
            Add("🗑  Delete", () => DeleteEntryAsync(entry));
        }

        // Details is added unconditionally, so the menu is never empty.
        Add("ℹ  Details", () => { new RichDialogWindow("Event", EventTooltip(entry), DialogType.Info).ShowDialog(); return Task.CompletedTask; });

        // The menu is placed on the clicked element and opened in code, since it is not attached
        // to any element's ContextMenu property.
        menu.PlacementTarget = anchor;
        menu.IsOpen = true;
    }

    private async Task JoinEntryAsync(CalendarEntryDto entry)
    {
        // The session is requested from the service at click time, not built from the entry, and
        // then handed to the launcher.
        var session = await _meetings.GetMeetingSessionAsync(entry.EventId, _userSession.CurrentUserId ?? string.Empty);
        _launcher.Launch(session);
    }

    private async Task EditEntryAsync(CalendarEntryDto entry)
    {
        // The edit dialog receives a copy built from the entry. A missing RoomName becomes an
        // empty string.
        var content = new MeetingInviteContent
        {
            EventId = entry.EventId,
            RoomName = entry.RoomName ?? string.Empty,
            Title = entry.Title,
            Description = entry.Description,
            StartUtc = entry.StartUtc,
            EndUtc = entry.EndUtc
        };
        // Reloads only when the dialog reports success, so closing or cancelling it leaves the
        // view untouched.
        var win = new EditMeetingWindow(content) { Owner = this };
        if (win.ShowDialog() == true) await ReloadAsync();
    }

    private async Task CancelEntryAsync(CalendarEntryDto entry)
    {
        var confirm = new RichDialogWindow("Cancel Meeting",
            $"Cancel '{entry.Title}'?\n\nAttendees will be notified and the meeting will be removed from calendars.",
            DialogType.Warning);
        if (confirm.ShowDialog() != true) return;
        // Runs only after the user confirms. Exceptions from here reach the menu wrapper's toast,
        // and the reload is then skipped.
        await _meetings.CancelMeetingAsync(entry.EventId, _userSession.CurrentUserId ?? string.Empty);
        await ReloadAsync();
    }

    private async Task DeleteEntryAsync(CalendarEntryDto entry)
    {
        // One minute is taken off the end so an entry ending at midnight shows the last day it
        // covers. Leave ending at 00:00 on the 6th reads "– 05".
        var confirm = new RichDialogWindow("Delete",
            $"Delete '{entry.Title}' ({entry.StartUtc.ToLocalTime():dd MMM} – {entry.EndUtc.ToLocalTime().AddMinutes(-1):dd MMM})?",
            DialogType.Warning);
        if (confirm.ShowDialog() != true) return;
        await _meetings.DeleteCalendarEntryAsync(entry.EventId, _userSession.CurrentUserId ?? string.Empty);
        await ReloadAsync();
    }

    private async void AddLeaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The current anchor is passed to the dialog, so it opens on the day or period being
        // viewed.
        var win = new AddLeaveWindow(_anchor) { Owner = this };
        if (win.ShowDialog() == true)
            await ReloadAsync();
    }

    /// <summary>Open the meeting scheduler with the picked time already filled in (slot clicked in
    /// the week or day view).</summary>
    private async Task OpenSchedulerAtAsync(DateTime slotLocal)
    {
        try
        {
            // The chat users are loaded before the scheduler opens, because its constructor takes
            // the list. The hub's list includes the user themself, whom the chat list leaves out too.
            var users = (await _chatService.GetChatUsersAsync(_userSession.CurrentUserId ?? string.Empty))
                .Where(u => u.StringId != _userSession.CurrentUserId).ToList();
            // The list excludes the current user before the scheduler receives it. Any failure
            // while loading users or in the dialog becomes a toast.
            var win = new ScheduleMeetingWindow(users, slotLocal) { Owner = this };
            if (win.ShowDialog() == true)
                await ReloadAsync();
        }
        catch (Exception ex)
        {
            WpfToastService.NotifyError(ex.Message);
        }
    }

    /// <summary>A holiday chip on the calendar was clicked: show its details card (public, read-only)
    /// or confirm + delete a company holiday.</summary>
    private async Task OnHolidayClickedAsync(HolidayDto holiday)
    {
        // Public holidays only get an information card and return immediately. Only company
        // holidays reach the delete path below.
        if (!holiday.IsCompanyHoliday)
        {
            new RichDialogWindow("Public Holiday",
                $"{holiday.Name}\n{holiday.Date:dddd, dd MMMM yyyy}" +
                (string.IsNullOrWhiteSpace(holiday.Description) ? "" : "\n\n" + holiday.Description) +
                "\n\nPublic holidays cannot be changed from RNChat.",
                DialogType.Info).ShowDialog();
            return;
        }

        // Deletion asks for confirmation first; declining returns before any service call.
        var confirm = new RichDialogWindow("Delete Holiday",
            $"Delete the company holiday '{holiday.Name}' ({holiday.Date:dd MMM yyyy})?\nIt disappears for everyone in your organisation.",
            DialogType.Warning);
        if (confirm.ShowDialog() != true) return;

        try
        {
            // The reload runs only if the delete succeeds. On failure the chips stay as they are
            // and a toast shows the error.
            await _meetings.DeleteHolidayAsync(holiday.Id, _userSession.CurrentUserId ?? string.Empty);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            WpfToastService.NotifyError(ex.Message);
        }
    }

    private async void AddHolidayButton_Click(object sender, RoutedEventArgs e)
    {
        var win = new AddHolidayWindow(_anchor) { Owner = this };
        if (win.ShowDialog() == true)
            await ReloadAsync();
    }

    private async void ViewButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be exactly "day", "week" or "month", since every switch compares
        // _view against those strings.
        _view = (string)((Button)sender).Tag;
        await ReloadAsync();
    }

    private async void PrevButton_Click(object sender, RoutedEventArgs e) => await StepAsync(-1);
    private async void NextButton_Click(object sender, RoutedEventArgs e) => await StepAsync(+1);
    private async void TodayButton_Click(object sender, RoutedEventArgs e)
    {
        _anchor = DateTime.Today;
        await ReloadAsync();
    }

    private async System.Threading.Tasks.Task StepAsync(int direction)
    {
        // Steps by the length of the current view. AddMonths clamps the day, so stepping forward
        // from the 31st of January lands on the last day of February.
        _anchor = _view switch
        {
            "day" => _anchor.AddDays(direction),
            "week" => _anchor.AddDays(7 * direction),
            _ => _anchor.AddMonths(direction)
        };
        await ReloadAsync();
    }
}
