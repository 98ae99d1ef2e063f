/*
 * Renders a calendar window with day, week and month views of the user's calendar entries and
 * holidays, and offers actions on them. Every navigation or change goes through ReloadAsync, which
 * fetches entries and holidays for the visible range and then calls Render. Render rebuilds the
 * body from scratch with BuildMonth or BuildTimeGrid. The shared state is _view, _anchor and the
 * two fetched lists, and it is always changed before a reload. Dialogs opened from menus, chips or
 * empty slots reload the window only when they report that something was saved, booked or deleted.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using GarvaRio.Core.Interfaces;
using GarvaRio.Desktop.Services;
using Telnotor.Common.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// The in-client calendar: day / week / month view of
/// calls, meetings, leave and holidays; tapping an entry opens its
/// actions.
/// </summary>
public sealed class CalendarWindow : Window
{
    // Event type → colour.
    private static readonly IBrush CallBrush = Hex("#1A73E8");
    private static readonly IBrush MeetingBrush = Hex("#9C6ADE");
    private static readonly IBrush LeaveBrush = Hex("#E2664F");
    private static readonly IBrush BreakBrush = Hex("#E0A32E");
    private static readonly IBrush AwayBrush = Hex("#888888");
    private static readonly IBrush HolidayBrush = Hex("#C2536B");
    private static readonly IBrush HolidayCellBrush = Hex("#2EC2536B");
    private static readonly Cursor Hand = new Cursor(StandardCursorType.Hand);
    /// <summary>
    /// Divider and Secondary are properties, not fields, so each access looks the brush up again
    /// through ThemeExtensions.
    /// </summary>
    private static IBrush Divider => ThemeExtensions.Brush("DividerBrush");
    private static IBrush Secondary => ThemeExtensions.Brush("TextSecondaryBrush");
    /// <summary>
    /// Pixel height of one hour in the day and week grids; all vertical positions, block heights
    /// and slot clicks are hours multiplied or divided by this value.
    /// </summary>
    private const double HourHeight = 44;

    private readonly IMeetingService _meetings;
    private readonly IUserSession _user;
    private readonly ILiveKitCallLauncher _launcher;
    private readonly IChatService _chatService;

    /// <summary>
    /// One of "day", "week" or "month". Any other value falls into the month branch of every
    /// switch.
    /// </summary>
    private string _view = "month";
    /// <summary>
    /// Date the visible range is built around. Only its date part matters, and in month view only
    /// its year and month.
    /// </summary>
    private DateTime _anchor = DateTime.Today;
    private List<CalendarEntryDto> _entries = new();
    private List<HolidayDto> _holidays = new();
    /// <summary>
    /// Scroll offset carried across a timer-driven re-render so the time grid does not jump back to
    /// 07:00; null means use the default offset.
    /// </summary>
    private Vector? _keepOffset;

    private readonly TextBlock _rangeTitle;
    private readonly TextBlock _summary;
    private readonly TextBlock _loading;
    private readonly Panel _body;
    /// <summary>
    /// View buttons keyed by view name, so Render can highlight the button that matches _view.
    /// </summary>
    private readonly Dictionary<string, Button> _viewButtons = new();

    public CalendarWindow()
    {
        // Services come from the app's static provider; GetRequiredService throws if any of the
        // four is not registered, so the window cannot be built without them.
        var services = DesktopServices.Services;
        _meetings = services.GetRequiredService<IMeetingService>();
        _user = services.GetRequiredService<IUserSession>();
        _launcher = services.GetRequiredService<ILiveKitCallLauncher>();
        _chatService = services.GetRequiredService<IChatService>();

        Title = "My Calendar";
        Width = 1080;
        Height = 720;
        MinWidth = 760;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = ThemeExtensions.Brush("AppBackgroundBrush");

        _rangeTitle = new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0) };
        _summary = new TextBlock { FontSize = 12, Foreground = Secondary, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) };
        _loading = new TextBlock { Text = "Loading calendar…", FontSize = 14, Foreground = Secondary, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _body = new Panel();

        // ── Top bar ────────────────────────────────────────────────────
        var nav = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Spacing = 6 };
        nav.Children.Add(ToolButton("◀", async () => await StepAsync(-1)));
        // Today resets only the anchor; the current view is kept.
        nav.Children.Add(ToolButton("Today", async () => { _anchor = DateTime.Today; await ReloadAsync(); }));
        nav.Children.Add(ToolButton("▶", async () => await StepAsync(1)));
        nav.Children.Add(_rangeTitle);

        var legend = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0), Spacing = 4 };
        foreach (var (label, brush) in new[] { ("Call", CallBrush), ("Meeting", MeetingBrush), ("Leave", LeaveBrush), ("Holiday", HolidayBrush) })
        {
            legend.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = brush, VerticalAlignment = VerticalAlignment.Center });
            legend.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Secondary, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        }
        var viewGroup = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Spacing = 6 };
        viewGroup.Children.Add(legend);
        viewGroup.Children.Add(_summary);
        foreach (var (label, view) in new[] { ("Day", "day"), ("Week", "week"), ("Month", "month") })
        {
            // Each button's closure captures its own view name from the tuple, so the three
            // handlers set different values.
            var button = ToolButton(label, async () => { _view = view; await ReloadAsync(); });
            _viewButtons[view] = button;
            viewGroup.Children.Add(button);
        }
        var addLeave = ToolButton("+ Leave", AddLeaveAsync);
        addLeave.WithControlTheme("MaterialOutlineButton");
        addLeave.Margin = new Thickness(8, 0, 0, 0);
        ToolTip.SetTip(addLeave, "Block your own time — personal/sick leave, break, away");
        viewGroup.Children.Add(addLeave);
        var addHoliday = ToolButton("+ Holiday", AddHolidayAsync);
        addHoliday.WithControlTheme("MaterialOutlineButton");
        ToolTip.SetTip(addHoliday, "Add a company holiday (visible to everyone in your organisation)");
        viewGroup.Children.Add(addHoliday);

        var topBar = new Border
        {
            Background = ThemeExtensions.Brush("HeaderBrush"),
            BorderBrush = Divider,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 10),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { nav, viewGroup }
            }
        };
        // nav stays in the default column 0 and viewGroup goes to column 2, leaving the star
        // column between them as flexible space.
        viewGroup.SetValue(Grid.ColumnProperty, 2);

        Grid.SetRow(_body, 1);
        // _loading shares row 1 with _body and is added after it, so while visible it sits over
        // the body content.
        Grid.SetRow(_loading, 1);
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children =
            {
                topBar,
                _body,
                _loading
            }
        };
        // The first fetch waits for Opened rather than running in the constructor, so the data
        // load starts only once the window is shown.
        Opened += async (_, _) =>
        {
            await ReloadAsync();
        };

        // Keep the day/week "now" marker fresh.
        var nowTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        // Once a minute the day or week view is rebuilt from the already-loaded lists so the now
        // line moves; no fetch is made. The month view is skipped because it has no time marker.
        nowTimer.Tick += (_, _) =>
        {
            if (_view != "month" && IsVisible)
            {
                // The body's only child is the ScrollViewer in day and week views. Its offset is
                // saved before Render replaces it and is cleared afterwards, so later navigation
                // still opens at the default 07:00.
                _keepOffset = (_body.Children.FirstOrDefault() as ScrollViewer)?.Offset;
                Render();
                _keepOffset = null;
            }
        };
        nowTimer.Start();
        // The timer is stopped on close so its ticks no longer re-render a closed window.
        Closed += (_, _) => nowTimer.Stop();
    }

    private static IBrush Hex(string hex) => new SolidColorBrush(Color.Parse(hex));

    /// <summary>
    /// Type codes: 0 call, 1 meeting, 2 leave, 3 break; every other value uses the away colour.
    /// </summary>
    private static IBrush BrushFor(int type) =>
        type switch
        {
            0 => CallBrush,
            1 => MeetingBrush,
            2 => LeaveBrush,
            3 => BreakBrush,
            _ => AwayBrush
        };

    /// <summary>
    /// Left-edge accent colour for the same type codes as BrushFor. A new brush is created on each
    /// call.
    /// </summary>
    private static IBrush AccentFor(int type) =>
        type switch
        {
            0 => Hex("#0D47A1"),
            1 => Hex("#5E35B1"),
            2 => Hex("#B73E2A"),
            3 => Hex("#A8740E"),
            _ => Hex("#555555")
        };

    /// <summary>
    /// The end of each range is exclusive. For example, a day view of the 10th gives the 10th at
    /// 00:00 up to the 11th at 00:00, and a month view gives the 1st of the month up to the 1st of
    /// the next month.
    /// </summary>
    private (DateTime Start, DateTime End) VisibleRange() => _view switch
    {
        "day" => (_anchor.Date, _anchor.Date.AddDays(1)),
        "week" => (StartOfWeek(_anchor), StartOfWeek(_anchor).AddDays(7)),
        _ => (new DateTime(_anchor.Year, _anchor.Month, 1),
              new DateTime(_anchor.Year, _anchor.Month, 1).AddMonths(1))
    };

    private static DateTime StartOfWeek(DateTime d)
    {
        d = d.Date;
        // Weeks start on Monday. DayOfWeek numbers Sunday as 0, so Monday maps to (1-1+7)%7 = 0
        // days back, Wednesday to 2 and Sunday to (0-1+7)%7 = 6.
        return d.AddDays(-(((int)d.DayOfWeek - 1 + 7) % 7));
    }

    private async Task ReloadAsync()
    {
        // Shows the loading overlay for the whole fetch. It is hidden again just before Render,
        // whether or not either fetch failed.
        _loading.IsVisible = true;
        var (start, end) = VisibleRange();
        string? error = null;
        try
        {
            // The bounds are local calendar times converted to UTC for the service. The month
            // bounds built with new DateTime have unspecified kind, which ToUniversalTime treats
            // as local.
            _entries = await _meetings.GetCalendarAsync(_user.CurrentUserId ?? string.Empty, start.ToUniversalTime(), end.ToUniversalTime());
        }
        catch (Exception ex)
        {
            // A failed entry fetch leaves an empty list, so the views still render. The error text
            // is written into the summary only after Render, because Render overwrites the
            // summary.
            _entries = new List<CalendarEntryDto>();
            error = "Calendar unavailable: " + ex.Message;
        }

        // Public holidays (every calendar year the
        // visible range touches) plus company holidays
        // (org-scoped).
        try
        {
            var holidays = new List<HolidayDto>();
            // Holidays are fetched per calendar year. The exclusive end is moved back one day so a
            // range ending at midnight on 1 January does not fetch the next year. A week running
            // from late December into January fetches both years, and Distinct stops the same year
            // being fetched twice.
            foreach (var year in new[] { start.Year, end.AddDays(-1).Year }.Distinct())
            {
                holidays.AddRange(await _meetings.GetHolidaysAsync(_user.CurrentUserId ?? string.Empty, year));
            }
            _holidays = holidays;
        }
        catch
        {
            // A failed holiday fetch is silently replaced by an empty list; unlike the entry
            // fetch, it shows no message.
            _holidays = new List<HolidayDto>();
        }

        _loading.IsVisible = false;
        Render();
        if (error != null)
            _summary.Text = error;
    }

    private void Render()
    {
        var (start, end) = VisibleRange();
        // The accent class is set on the active view's button and cleared on the others.
        foreach (var (view, button) in _viewButtons)
            button.Classes.Set("accent", view == _view);

        _rangeTitle.Text = _view switch
        {
            "day" => _anchor.ToString("dddd, dd MMMM yyyy"),
            "week" => $"{start:dd MMM} – {end.AddDays(-1):dd MMM yyyy}",
            _ => _anchor.ToString("MMMM yyyy")
        };

        // An entry is counted if it overlaps the range at all, comparing local times against the
        // local range bounds.
        var inRange = _entries
            .Where(e => e.EndUtc.ToLocalTime() > start && e.StartUtc.ToLocalTime() < end)
            .ToList();
        // Each entry's hours are clipped to the range. For example, an entry from 22:00 to 02:00
        // next day, in a day view of its first day, counts min(02:00 next day, 24:00) minus
        // max(22:00, 00:00), which is 2 hours.
        var totalHours = inRange.Sum(e =>
            (Math.Min(e.EndUtc.ToLocalTime().Ticks, end.Ticks)
             - Math.Max(e.StartUtc.ToLocalTime().Ticks, start.Ticks)) / (double)TimeSpan.TicksPerHour);
        _summary.Text = $"{inRange.Count} event{(inRange.Count == 1 ? "" : "s")} · {totalHours:0.#} h booked";

        _body.Children.Clear();
        // The body is replaced rather than updated, so every render builds new controls and
        // handlers.
        _body.Children.Add(_view == "month" ? BuildMonth() : BuildTimeGrid(_view == "day" ? 1 : 7, start));
    }

    private Control BuildMonth()
    {
        // A separate seven-column header row of weekday names, placed above the cell grid in the
        // host grid.
        var grid = new UniformGrid { Columns = 7 };
        foreach (var day in new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" })
            grid.Children.Add(new TextBlock { Text = day, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Secondary, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4) });

        var cells = new UniformGrid { Columns = 7, Rows = 6 };
        // The 6×7 grid starts on the Monday on or before the 1st, so it always covers the whole
        // month plus days from the neighbouring months; six weeks are enough for any month layout.
        var first = StartOfWeek(new DateTime(_anchor.Year, _anchor.Month, 1));
        for (var i = 0; i < 42; i++)
        {
            var date = first.AddDays(i);
            var inMonth = date.Month == _anchor.Month;
            var today = date == DateTime.Today;
            // A multi-day entry appears on every day from its start date up to, but not including,
            // its end instant. Leave from Monday 00:00 to Wednesday 00:00 shows on Monday and
            // Tuesday only.
            var dayEntries = _entries
                .Where(e => e.StartUtc.ToLocalTime().Date <= date && e.EndUtc.ToLocalTime() > date)
                .OrderBy(e => e.StartUtc)
                .ToList();
            var dayHolidays = _holidays.Where(h => h.Date.Date == date).ToList();

            var dayStack = new StackPanel { Margin = new Thickness(6, 4) };
            dayStack.Children.Add(new TextBlock
            {
                Text = date.Day.ToString(System.Globalization.CultureInfo.InvariantCulture),
                FontSize = 12,
                FontWeight = today ? FontWeight.Bold : FontWeight.Normal,
                Foreground = today ? CallBrush : (inMonth ? ThemeExtensions.Brush("TextPrimaryBrush") : ThemeExtensions.Brush("TextDisabledBrush"))
            });
            // Public holidays: a chip, tappable for details.
            foreach (var holiday in dayHolidays)
                dayStack.Children.Add(HolidayChip(holiday, 10));
            // At most three entries are drawn per cell, in start order, and a "+N more" line
            // counts the rest.
            foreach (var entry in dayEntries.Take(3))
            {
                // All-day entries show only the title; timed entries get a local HH:mm prefix.
                var title = entry.IsAllDay ? entry.Title : $"{entry.StartUtc.ToLocalTime():HH:mm} {entry.Title}";
                var pill = Chip(title, BrushFor(entry.EventType), AccentFor(entry.EventType), 3);
                ToolTip.SetTip(pill, EventTooltip(entry));
                pill.PointerReleased += (s, args) =>
                {
                    // Marking the release as handled keeps the click on the pill from also
                    // reaching the cell handler, which would switch to day view.
                    args.Handled = true;
                    ShowEntryMenu(entry, s as Control ?? this);
                };
                dayStack.Children.Add(pill);
            }
            if (dayEntries.Count > 3)
                dayStack.Children.Add(new TextBlock { Text = $"+{dayEntries.Count - 3} more", FontSize = 10, Foreground = Secondary, Margin = new Thickness(0, 2, 0, 0) });

            var weekend = date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
            var cell = new Border
            {
                BorderBrush = today ? CallBrush : Divider,
                BorderThickness = new Thickness(today ? 2 : 1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(2),
                Background = dayHolidays.Count > 0 && inMonth ? HolidayCellBrush : (inMonth ? (weekend ? ThemeExtensions.Brush("SidebarBrush") : ThemeExtensions.Brush("SurfaceBrush")) : ThemeExtensions.Brush("AppBackgroundBrush")),
                Child = dayStack,
                Cursor = Hand
            };
            // Today's cell keeps its highlighted border on hover; other cells swap the divider
            // brush for the primary brush on hover and back on exit.
            cell.PointerEntered += (_, _) => { if (!today) cell.BorderBrush = ThemeExtensions.Brush("ThemePrimaryBrush"); };
            cell.PointerExited += (_, _) => { if (!today) cell.BorderBrush = Divider; };
            // Clicking anywhere else in a cell drills into the day view for that date and reloads.
            cell.PointerReleased += async (_, _) => { _anchor = date; _view = "day"; await ReloadAsync(); };
            cells.Children.Add(cell);
        }

        var host = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Margin = new Thickness(8) };
        host.Children.Add(grid);
        cells.SetValue(Grid.RowProperty, 1);
        host.Children.Add(cells);
        return host;
    }

    /// <summary>Day / week view: hour rulers, events in position,
    /// now line, shaded off-hours.</summary>
    private Control BuildTimeGrid(int days, DateTime start)
    {
        var grid = new Grid { Margin = new Thickness(8, 0, 8, 8) };
        // Column 0 is a fixed 52-pixel hour-label gutter, and each day gets an equal star column
        // after it, so day d lives in column d + 1.
        grid.ColumnDefinitions.Add(new ColumnDefinition(52, GridUnitType.Pixel));
        for (var d = 0; d < days; d++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (var d = 0; d < days; d++)
        {
            var date = start.AddDays(d);
            var header = new StackPanel { Margin = new Thickness(2, 6) };
            header.Children.Add(new TextBlock
            {
                Text = days == 1 ? date.ToString("dddd, dd MMMM") : date.ToString("ddd dd"),
                FontSize = 12,
                FontWeight = date == DateTime.Today ? FontWeight.Bold : FontWeight.Normal,
                Foreground = date == DateTime.Today ? CallBrush : Secondary,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            foreach (var holiday in _holidays.Where(h => h.Date.Date == date))
            {
                var chip = HolidayChip(holiday, 11);
                chip.HorizontalAlignment = HorizontalAlignment.Center;
                header.Children.Add(chip);
            }
            header.SetValue(Grid.ColumnProperty, d + 1);
            grid.Children.Add(header);
        }

        var labels = new StackPanel();
        for (var h = 0; h < 24; h++)
        {
            labels.Children.Add(new TextBlock
            {
                Text = $"{h:00}:00",
                FontSize = 10,
                Foreground = Secondary,
                Height = HourHeight,
                Margin = new Thickness(4, 0)
            });
        }
        labels.SetValue(Grid.RowProperty, 1);
        grid.Children.Add(labels);

        for (var d = 0; d < days; d++)
        {
            var date = start.AddDays(d);
            var weekend = date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
            // Each day is a canvas 24 × HourHeight = 1056 pixels tall. Today, weekends and
            // weekdays get different backgrounds.
            var canvas = new Canvas
            {
                Height = HourHeight * 24,
                Background = date == DateTime.Today ? ThemeExtensions.Brush("SelectedBackgroundBrush") : (weekend ? ThemeExtensions.Brush("SidebarBrush") : ThemeExtensions.Brush("SurfaceBrush"))
            };
            // Off-hours shading (outside 07:00–19:00).
            foreach (var (from, to) in new[] { (0, 7), (19, 24) })
            {
                // The shading bands, hour lines and now line use a fixed width of 4000 pixels,
                // relying on the column to cut off the overflow, instead of tracking the canvas
                // width.
                var band = new Rectangle { Height = (to - from) * HourHeight, Width = 4000, Fill = Hex("#2EB0B8C8") };
                Canvas.SetTop(band, from * HourHeight);
                canvas.Children.Add(band);
            }
            for (var h = 1; h < 24; h++)
            {
                var line = new Rectangle { Height = 1, Width = 4000, Fill = Hex("#E9ECF2") };
                Canvas.SetTop(line, h * HourHeight);
                canvas.Children.Add(line);
            }
            // "Now" line.
            if (date == DateTime.Today)
            {
                // The now line is placed by the fraction of the day elapsed. At 13:30 it sits at
                // 13.5 × 44 = 594 pixels, and the 8-pixel dot is raised 3 pixels to straddle the
                // 2-pixel line.
                var y = DateTime.Now.TimeOfDay.TotalHours * HourHeight;
                var now = new Rectangle { Height = 2, Width = 4000, Fill = Hex("#E53935") };
                Canvas.SetTop(now, y);
                canvas.Children.Add(now);
                var dot = new Ellipse { Width = 8, Height = 8, Fill = Hex("#E53935") };
                Canvas.SetTop(dot, y - 3);
                canvas.Children.Add(dot);
            }

            // Empty-slot booking: clicking a free slot on
            // the day lanes opens the scheduler pre-filled there.
            // Events sit above and handle their own clicks; the
            // handler skips the scheduler for slots that have
            // already passed.
            canvas.PointerReleased += async (s, e) =>
            {
                // Only releases whose source is the canvas itself or one of its rectangles (bands,
                // hour lines, now line) count as empty-slot clicks; clicks on an entry block or
                // its text have another source. The now dot is an Ellipse, so clicking it does
                // nothing.
                if (e.Handled || e.Source is not (Canvas or Rectangle)) return;
                var hourFraction = e.GetPosition(s as Visual).Y / HourHeight;
                // The click is snapped down to a half hour. For example, Y = 430 gives 430 / 44 ≈
                // 9.77 hours, then 9.77 × 60 / 30 ≈ 19.5, floored to 19, times 30 is 570 minutes,
                // which is 09:30.
                var slotLocal = date.AddMinutes(Math.Floor(hourFraction * 60 / 30) * 30);
                if (slotLocal <= DateTime.Now) return;
                await OpenSchedulerAtAsync(slotLocal);
            };

            // Entries: positioned where they fall on this day.
            foreach (var entry in _entries.Where(e =>
                e.StartUtc.ToLocalTime() < date.AddDays(1) && e.EndUtc.ToLocalTime() > date))
            {
                // The start and end are clamped to this day's midnight bounds, so an entry from
                // 22:00 to 02:00 draws from 22:00 to 24:00 on its first day and from 00:00 to
                // 02:00 on the next.
                var startLocal = entry.StartUtc.ToLocalTime() < date ? date : entry.StartUtc.ToLocalTime();
                var endLocal = entry.EndUtc.ToLocalTime() > date.AddDays(1) ? date.AddDays(1) : entry.EndUtc.ToLocalTime();
                var content = new StackPanel();
                content.Children.Add(new TextBlock { Text = entry.Title, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
                content.Children.Add(new TextBlock { Text = entry.IsAllDay ? "All day" : $"{entry.StartUtc.ToLocalTime():HH:mm} – {entry.EndUtc.ToLocalTime():HH:mm}", FontSize = 10, Foreground = Hex("#D8FFFFFF") });
                var block = new Border
                {
                    Background = BrushFor(entry.EventType),
                    BorderBrush = AccentFor(entry.EventType),
                    BorderThickness = new Thickness(4, 0, 0, 0),
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(7, 3),
                    Opacity = 0.95,
                    Cursor = Hand,
                    Child = content,
                    Height = Math.Max(20, (endLocal - startLocal).TotalHours * HourHeight - 2)
                };
                ToolTip.SetTip(block, EventTooltip(entry));
                Canvas.SetTop(block, (startLocal - date).TotalHours * HourHeight);
                // Every block uses the same left offset and width, so entries overlapping in time
                // are drawn over one another, the later one in the list on top.
                Canvas.SetLeft(block, 4);
                block.PointerReleased += (bs, args) =>
                {
                    args.Handled = true;
                    ShowEntryMenu(entry, bs as Control ?? this);
                };
                block.PointerEntered += (_, _) => block.Opacity = 1;
                block.PointerExited += (_, _) => block.Opacity = 0.95;
                // The canvas does not size its children, so each block's width follows the canvas
                // width minus 4 pixels of margin on each side, with a minimum of 40 pixels.
                canvas.SizeChanged += (_, _) => block.Width = Math.Max(40, canvas.Bounds.Width - 8);
                canvas.Children.Add(block);
            }

            var column = new Border
            {
                BorderBrush = Divider,
                BorderThickness = new Thickness(1, 0, 0, 0),
                Child = canvas
            };
            column.SetValue(Grid.ColumnProperty, d + 1);
            column.SetValue(Grid.RowProperty, 1);
            grid.Children.Add(column);
        }

        var scroll = new ScrollViewer { Content = grid, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        // With no saved offset, the view scrolls to 07:00 (7 × 44 = 308 pixels). The offset is
        // read now, while _keepOffset is still set by the timer tick.
        var offset = _keepOffset ?? new Vector(0, 7 * HourHeight);
        // The offset is set through a background-priority dispatcher post rather than immediately,
        // so it runs after the new grid has gone through layout.
        Dispatcher.UIThread.Post(() => scroll.Offset = offset, DispatcherPriority.Background);
        return scroll;
    }

    /// <summary>
    /// accentWidth becomes the left border thickness, so it is the width of the coloured edge bar;
    /// passing 0 gives a chip with no bar.
    /// </summary>
    private static Border Chip(string text, IBrush background, IBrush accent, double accentWidth) => new()
    {
        Background = background,
        BorderBrush = accent,
        BorderThickness = new Thickness(accentWidth, 0, 0, 0),
        CornerRadius = new CornerRadius(5),
        Padding = new Thickness(5, 1),
        Margin = new Thickness(0, 2, 0, 0),
        Cursor = Hand,
        Child = new TextBlock { Text = text, FontSize = 10, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis }
    };

    private Border HolidayChip(HolidayDto holiday, double fontSize)
    {
        // Holiday chips pass a zero accent width and use one colour for fill and border; the
        // prefix marks company holidays apart from public ones.
        var chip = Chip((holiday.IsCompanyHoliday ? "🏢 " : "🎉 ") + holiday.Name, HolidayBrush, HolidayBrush, 0);
        // Chip always builds a TextBlock child, so this pattern match is what lets the caller
        // choose the font size after construction.
        if (chip.Child is TextBlock label)
            label.FontSize = fontSize;
        ToolTip.SetTip(chip, (holiday.IsCompanyHoliday ? "Company holiday: " : "Public holiday: ") + holiday.Name
            + (string.IsNullOrWhiteSpace(holiday.Description) ? "" : "\n" + holiday.Description));
        chip.PointerReleased += async (_, e) =>
        {
            // Handled stops the click from also reaching the month cell and switching to day view.
            e.Handled = true;
            await OnHolidayClickedAsync(holiday);
        };
        return chip;
    }

    private static string EventTooltip(CalendarEntryDto e) =>
        $"{e.Title}\n{e.StartUtc.ToLocalTime():ddd, dd MMM HH:mm} – {e.EndUtc.ToLocalTime():HH:mm}"
        + (e.RoomName != null ? "\nTelnotor call — click to join" : "")
        + (e.IsOrganizer ? "\nOrganized by you" : "");

    private void ShowEntryMenu(CalendarEntryDto entry, Control anchor)
    {
        // Each menu action runs through this async void wrapper. An exception from the action
        // would otherwise reach no caller, so it is caught here and shown in a dialog. This is how
        // failures in join, edit, cancel and delete reach the user.
        async void Run(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                await MessageDialog.ShowAsync("Calendar", ex.Message, owner: this);
            }
        }

        var menu = new WpfMenu(220);
        var isCall = entry.RoomName != null;
        // Join is offered any time before the call ends plus a 15-minute grace period, comparing
        // UTC with UTC.
        if (isCall && DateTime.UtcNow <= entry.EndUtc.AddMinutes(15))
        {
            menu.Item("Join", MaterialIconKind.Phone, () => Run(() => JoinEntryAsync(entry)), new SolidColorBrush(Color.Parse("#1565C0")));
        }

        // Edit and cancel are offered only to the organiser, and only before the start time.
        if (isCall && entry.IsOrganizer && DateTime.UtcNow < entry.StartUtc)
        {
            menu.Item("Edit…", MaterialIconKind.Pencil, () => Run(() => EditEntryAsync(entry)));
            menu.Item("Cancel meeting", MaterialIconKind.Cancel, () => Run(() => CancelEntryAsync(entry)), WpfMenu.Danger);
        }

        // Non-call entries offer Delete only when the user is marked as their organiser; other
        // people's blocks show Details alone.
        if (!isCall && entry.IsOrganizer)
        {
            // Leave/break/away blocks are personal —
            // removable by their owner.
            menu.Item("Delete", MaterialIconKind.Delete, () => Run(() => DeleteBlockAsync(entry)), WpfMenu.Danger);
        }

        menu.Item("Details", MaterialIconKind.InformationOutline, () => Run(() => MessageDialog.ShowAsync("Event", EventTooltip(entry), owner: this)));
        menu.ShowAt(anchor, PlacementMode.BottomEdgeAlignedLeft);
    }

    private async Task EditEntryAsync(CalendarEntryDto entry)
    {
        var updated = await new EditMeetingWindow(new MeetingInviteContent
        {
            EventId = entry.EventId,
            RoomName = entry.RoomName ?? string.Empty,
            Title = entry.Title,
            Description = entry.Description,
            StartUtc = entry.StartUtc,
            EndUtc = entry.EndUtc
        }).ShowOverAsync(this);
        // The window reloads only when the edit dialog reports a change.
        if (updated) await ReloadAsync();
    }

    private async Task AddLeaveAsync()
    {
        // The leave dialog is seeded with the current anchor date; a reload follows only if it
        // reports a save.
        var saved = await new AddLeaveWindow(_anchor).ShowOverAsync(this);
        if (saved) await ReloadAsync();
    }

    /// <summary>A company holiday creation dialog.</summary>
    private async Task AddHolidayAsync()
    {
        var saved = await new AddHolidayWindow(_anchor).ShowOverAsync(this);
        if (saved) await ReloadAsync();
    }

    /// <summary>An empty calendar slot books a meeting —
    /// the scheduler opens pre-filled for that date and time.</summary>
    private async Task OpenSchedulerAtAsync(DateTime slotLocal)
    {
        try
        {
            // The hub's list includes the user themself, whom the chat list leaves out too.
            var people = (await _chatService.GetChatUsersAsync(_user.CurrentUserId ?? string.Empty))
                .Where(u => u.StringId != _user.CurrentUserId).ToList();
            // The scheduler receives the snapped local slot time; a booking triggers a reload so
            // the new meeting shows up.
            var booked = await new ScheduleMeetingWindow(people, slotLocal).ShowOverAsync(this);
            if (booked) await ReloadAsync();
        }
        catch (Exception ex)
        {
            await MessageDialog.ShowAsync("Calendar", ex.Message, owner: this);
        }
    }

    /// <summary>
    /// Public holidays carry details and nothing else;
    /// only company holidays can be deleted.
    /// </summary>
    private async Task OnHolidayClickedAsync(HolidayDto holiday)
    {
        // Public holidays only show an information dialog and return, so no delete path exists for
        // them.
        if (!holiday.IsCompanyHoliday)
        {
            await MessageDialog.ShowAsync(
                "Public Holiday",
                $"{holiday.Name}\n{holiday.Date:dddd, dd MMMM yyyy}"
                + (string.IsNullOrWhiteSpace(holiday.Description) ? "" : "\n\n" + holiday.Description)
                + "\n\nPublic holidays cannot be changed from RNChat.",
                owner: this);
            return;
        }

        // Company holiday deletion needs confirmation first; declining returns before any service
        // call.
        if (!await MessageDialog.ShowAsync(
                "Delete Holiday",
                $"Delete the company holiday '{holiday.Name}' ({holiday.Date:dd MMM yyyy})?\nIt disappears for everyone in your organisation.",
                "Yes",
                owner: this))
            return;

        try
        {
            // A successful delete reloads the window; errors are shown in a dialog and the current
            // view is left unchanged.
            await _meetings.DeleteHolidayAsync(holiday.Id, _user.CurrentUserId ?? string.Empty);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            await MessageDialog.ShowAsync("Calendar", ex.Message, owner: this);
        }
    }

    /// <summary>Delete one of your own availability
    /// blocks.</summary>
    private async Task DeleteBlockAsync(CalendarEntryDto entry)
    {
        if (!await MessageDialog.ShowAsync("Delete",
                $"Delete '{entry.Title}' ({entry.StartUtc.ToLocalTime():dd MMM} – {entry.EndUtc.ToLocalTime().AddMinutes(-1):dd MMM})?",
                "Yes",
                owner: this))
        {
            return;
        }

        // Errors here are not caught locally; they surface through the Run wrapper in
        // ShowEntryMenu.
        await _meetings.DeleteCalendarEntryAsync(entry.EventId, _user.CurrentUserId ?? string.Empty);
        await ReloadAsync();
    }

    private async Task JoinEntryAsync(CalendarEntryDto entry)
    {
        // A session is requested from the meeting service for this event and user, then handed
        // straight to the call launcher; a failure here also surfaces through Run.
        var session = await _meetings.GetMeetingSessionAsync(entry.EventId, _user.CurrentUserId ?? string.Empty);
        _launcher.Launch(session);
    }

    private async Task CancelEntryAsync(CalendarEntryDto entry)
    {
        if (!await MessageDialog.ShowAsync("Cancel Meeting", $"Cancel '{entry.Title}'?\n\nAttendees will be notified and the meeting will be removed from calendars.", "Yes", owner: this))
            return;
        // The cancel request is sent only after the confirmation dialog returns true, and the
        // window reloads so the cancelled meeting drops off the view.
        await _meetings.CancelMeetingAsync(entry.EventId, _user.CurrentUserId ?? string.Empty);
        await ReloadAsync();
    }

    private static Button ToolButton(string text, Func<Task> click)
    {
        var button = new Button { Content = text, Height = 32, MinWidth = 36, Padding = new Thickness(12, 0), VerticalContentAlignment = VerticalAlignment.Center };
        // The Click handler is an async lambda the button does not await, so an exception thrown
        // by the click function is not caught here.
        button.Click += async (_, _) => await click();
        return button;
    }

    private async Task StepAsync(int direction)
    {
        // The step size follows the current view. In month view AddMonths keeps the day where it
        // can and clamps it otherwise, so the 31st stepped forward lands on the last day of a
        // shorter month.
        _anchor = _view switch
        {
            "day" => _anchor.AddDays(direction),
            "week" => _anchor.AddDays(7 * direction),
            _ => _anchor.AddMonths(direction)
        };
        await ReloadAsync();
    }
}
