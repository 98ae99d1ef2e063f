/*
 * Collects a call's title, start, duration, attendees, guest emails, agenda and files, shows live
 * busy/free state and public-holiday warnings, and then books the call. The constructor builds two
 * panels up front, a composer and a success view, and wires events. When the window opens, it
 * loads the attendee rows and only then allows availability lookups. Later edits to the date,
 * time, duration or ticked attendees restart a 600 ms timer whose tick runs one combined
 * availability and holiday check. Scheduling validates the inputs, uploads the attachments one by
 * one, creates the meeting, and then either shows the guest link or closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Telnotor.Common.Models;
using GarvaRio.Core.Interfaces;
using GarvaRio.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// "Schedule" window for a conversation: organizer picks a title + time + duration, sees live
/// availability for every selected attendee, then books it — which posts an invitation card into
/// the chat. External guests are added by email.
/// </summary>
public sealed class ScheduleMeetingWindow : MeetingDialogWindow
{
    /// <summary>
    /// Null in generic-calendar mode until a conversation is picked. Both the availability check
    /// and scheduling return early while it is null, and each new conversation selection replaces
    /// it.
    /// </summary>
    private ChatUser? _target;
    private readonly IMeetingService _meetings;
    private readonly IUserSession _userSession;
    private readonly IChatService _chatService;
    private readonly DispatcherTimer _debounce;
    /// <summary>
    /// Every non-group chat user appears here as one row. This list, not the checkbox controls, is
    /// the record of who is selected, and the visible list is rebuilt from it.
    /// </summary>
    private readonly List<AttendeeRow> _allRows = [];
    /// <summary>
    /// Local files chosen by the user, kept without duplicate paths. They are uploaded only when
    /// Schedule is pressed.
    /// </summary>
    private readonly List<AttachItem> _attachments = [];
    /// <summary>
    /// Holiday lists keyed by calendar year, so moving between dates in the same year costs at most
    /// one successful lookup.
    /// </summary>
    private readonly Dictionary<int, List<HolidayDto>> _holidayCache = [];
    /// <summary>
    /// Stays false until the first attendee load finishes, which blocks availability lookups that
    /// would otherwise run with no attendee rows.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// A picked file: Name is the bare file name shown on the chip, and Path is the full local path
    /// that gets uploaded.
    /// </summary>
    private sealed class AttachItem
    {
        public string Name { get; init; } = "";
        public string Path { get; init; } = "";
    }

    /// <summary>The chat message carrying the invitation card, set after a successful booking.</summary>
    public ChatMessage? BookedMessage { get; private set; }

    // Header + slot
    private readonly TextBlock _headerText;
    /// <summary>Visible only when scheduling from the generic calendar (no single conversation open)
    /// — picks which conversation the invite should be posted in.</summary>
    private readonly ComboBox _conversationBox = new() { PlaceholderText = "Post the invite in…", Margin = new(0, 0, 0, 14), IsVisible = false, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox _titleBox = new() { PlaceholderText = "Title (e.g. Sprint planning)", FontSize = 14, Margin = new(0, 0, 0, 14) };
    private readonly CalendarDatePicker _dateBox = DatePickerBox("Date");
    private readonly TimePicker _timeBox = TimePickerBox();
    private readonly ComboBox _durationBox = DurationBox();
    private readonly TextBox _attendeeSearchBox = new() { PlaceholderText = "Search people to add…", FontSize = 12, Margin = new(0, 0, 0, 6) };
    private readonly StackPanel _attendeeList = new();
    private readonly TextBox _guestsBox = new() { PlaceholderText = "External guests — emails, comma separated (optional)", FontSize = 12, Margin = new(0, 12, 0, 0) };
    private readonly TextBox _agendaBox = new() { PlaceholderText = "Agenda / notes (optional)", AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinLines = 1, MaxLines = 2, FontSize = 12, Margin = new(0, 10, 0, 0) };
    private readonly WrapPanel _attachList = new() { Margin = new(0, 6, 0, 0) };
    private readonly TextBlock _availabilityText = StatusLine();
    private readonly Button _scheduleButton = PrimaryButton("Schedule");

    // Success state (after booking)
    private readonly Grid _composerPanel;
    private readonly StackPanel _bookedPanel = new() { IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _bookedInfoText = new() { FontSize = 13, Foreground = new SolidColorBrush(Color.Parse("#555555")), Margin = new(0, 10, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap, TextAlignment = Avalonia.Media.TextAlignment.Center };
    private readonly TextBox _guestLinkBox = new() { IsReadOnly = true, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    /// <summary>
    /// Conversation-specific entry point: the invite goes to this chat, and the conversation picker
    /// stays hidden.
    /// </summary>
    public ScheduleMeetingWindow(ChatUser target) : this(target, null, null) { }

    /// <summary>Generic-calendar constructor: no single conversation selected — the organizer picks
    /// which conversation hosts the invite card. <paramref name="prefillStartLocal"/> (the day the
    /// user clicked on the calendar) seeds the date/time fields.</summary>
    public ScheduleMeetingWindow(IEnumerable<ChatUser>? conversations, DateTime? prefillStartLocal) : this(null, conversations, prefillStartLocal) { }

    /// <summary>
    /// Resolves the meeting, session and chat services from the desktop service container. Both the
    /// composer and success panels are built here, and only one of them is visible at a time.
    /// </summary>
    private ScheduleMeetingWindow(ChatUser? target, IEnumerable<ChatUser>? conversations, DateTime? prefillStartLocal) : base("Schedule a call", 480, 700)
    {
        var services = DesktopServices.Services;
        _target = target;
        _meetings = services.GetRequiredService<IMeetingService>();
        _userSession = services.GetRequiredService<IUserSession>();
        _chatService = services.GetRequiredService<IChatService>();
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // Stopping the timer inside Tick makes it one-shot, so a burst of edits within 600 ms
        // produces a single lookup.
        _debounce.Tick += async (_, _) => { _debounce.Stop(); await RefreshAvailabilityAsync(); };
        // Stops any pending lookup from firing after the window has closed.
        Closed += (_, _) => _debounce.Stop();

        // Composer panel
        _headerText = Heading("Schedule a call");
        if (target != null)
        {
            _headerText.Text = "Schedule a call — " + target.DisplayName;
        }
        else
        {
            _headerText.Text = "Schedule a call";
            _conversationBox.IsVisible = true;
            // Shows each conversation by its display name. A null source list becomes an empty
            // picker, not an error.
            _conversationBox.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ChatUser>((u, _) => new TextBlock { Text = u?.DisplayName });
            _conversationBox.ItemsSource = (conversations ?? []).ToList();
            _conversationBox.SelectionChanged += (_, _) => ConversationBox_SelectionChanged();
        }

        // With no prefill, the start rounds up to the next half hour. At 10:17 it adds 30 - 17 =
        // 13 minutes, giving 10:30. At 10:45 it adds 15, giving 11:00. At exactly 10:30 it adds a
        // full 30, giving 11:00.
        DateTime start = prefillStartLocal ?? DateTime.Now.AddMinutes(30 - DateTime.Now.Minute % 30);
        _dateBox.SelectedDate = start.Date;
        // Seconds are dropped here, so the picker holds only whole minutes.
        _timeBox.SelectedTime = new TimeSpan(start.Hour, start.Minute, 0);
        // Reacts only to a change in the selected value, ignoring the picker's other property
        // changes such as layout or focus.
        _dateBox.PropertyChanged += (_, e) => { if (e.Property == CalendarDatePicker.SelectedDateProperty) QueueAvailabilityRefresh(); };
        _timeBox.PropertyChanged += (_, e) => { if (e.Property == TimePicker.SelectedTimeProperty) QueueAvailabilityRefresh(); };
        _durationBox.SelectionChanged += (_, _) => QueueAvailabilityRefresh();

        // Filtering re-renders from the rows held in memory and makes no service call.
        _attendeeSearchBox.TextChanged += (_, _) => RenderAttendees();
        _scheduleButton.Click += async (_, _) => await ScheduleAsync();

        Grid slotColumns = Columns(_dateBox, _timeBox, _durationBox);
        slotColumns.Margin = new(0, 0, 0, 14);

        var attachButton = new Button
        {
            Height = 28, FontSize = 12, Margin = new(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            Content = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Children = { new MaterialIcon { Kind = MaterialIconKind.Paperclip, Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 0) }, new TextBlock { Text = "Attach files", VerticalAlignment = VerticalAlignment.Center } } },
        };
        attachButton.WithControlTheme("MaterialOutlineButton");
        attachButton.Click += async (_, _) => await AttachButton_ClickAsync();

        _availabilityText.Margin = new(0, 10, 0, 0);

        var scrollInner = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new(0, 14, 0, 0),
            Children =
            {
                _conversationBox,
                _titleBox,
                slotColumns,

                new TextBlock { Text = "ATTENDEES", FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.Parse("#999999")), Margin = new(0, 0, 0, 4) },
                _attendeeSearchBox,
                ThemeExtensions.Themed(new Border
                {
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Height = 170,
                    Child = new ScrollViewer { Content = _attendeeList, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto },
                }, Border.BorderBrushProperty, "DividerBrush"),
                _guestsBox,
                _agendaBox,
                attachButton,
                _attachList,
                _availabilityText,
            },
        };

        _composerPanel = Layout(
            _headerText,
            new ScrollViewer { Content = scrollInner, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto },
            Footer(_scheduleButton, 14));
        // Clears whatever margin Layout applied, because the outer panel already adds 24 on every
        // side.
        _composerPanel.Margin = new(0);

        // Booked / success state
        _bookedPanel.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new MaterialIcon { Kind = MaterialIconKind.CheckCircle, Width = 20, Height = 20, Foreground = SuccessBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0) },
                new TextBlock { Text = "Call scheduled", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = SuccessBrush, VerticalAlignment = VerticalAlignment.Center },
            },
        });
        _bookedPanel.Children.Add(_bookedInfoText);
        _bookedPanel.Children.Add(new TextBlock { Text = "Guest join link:", FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#999999")), Margin = new(0, 18, 0, 4) });
        _bookedPanel.Children.Add(_guestLinkBox);

        var copyButton = new Button { Content = "Copy link" }.WithControlTheme("MaterialOutlineButton");
        copyButton.Click += async (_, _) =>
        {
            // A missing clipboard is skipped and a failed copy is ignored, so the success panel
            // never shows an error for this button.
            try { if (Clipboard is { } cb) await cb.SetTextAsync(_guestLinkBox.Text ?? ""); } catch { }
        };
        var doneButton = PrimaryButton("Done");
        doneButton.Margin = new(10, 0, 0, 0);
        // Closes with a positive result. Callers can then read BookedMessage, which ScheduleAsync
        // set before showing this panel.
        doneButton.Click += (_, _) => CloseWith(true);
        _bookedPanel.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 16, 0, 0), Children = { copyButton, doneButton } });

        // Both panels share one cell. ScheduleAsync switches between them by toggling IsVisible
        // rather than replacing Content.
        Content = new Panel { Margin = new(24), Children = { _composerPanel, _bookedPanel } };

        Opened += async (_, _) =>
        {
            await LoadAttendeesAsync();
            // The order matters: rows must exist before the flag opens the gate, and the first
            // refresh is queued only after that.
            _loaded = true;
            QueueAvailabilityRefresh();
        };
    }

    // ── attendees ─────────────────────────────────────────────────────────

    /// <summary>Switching the conversation re-targets the invite and rebuilds the attendee list
    /// (pre-ticked with that conversation's members) before refreshing availability.</summary>
    private void ConversationBox_SelectionChanged()
    {
        ChatUser? u = _conversationBox.SelectedItem as ChatUser;
        // A cleared selection keeps the previous conversation as the target.
        if (u == null) return;
        _target = u;
        // Fire-and-forget is used here because LoadAttendeesAsync catches its own exceptions.
        _ = ReloadForConversationAsync();
    }

    private async Task ReloadForConversationAsync()
    {
        // Clearing the rows first stops ticks from the previous conversation carrying over. Fresh
        // rows are then pre-ticked from the new conversation's members.
        _attendeeList.Children.Clear();
        _allRows.Clear();
        await LoadAttendeesAsync();
        QueueAvailabilityRefresh();
    }

    private async Task LoadAttendeesAsync()
    {
        try
        {
            // The member ids are case-insensitive and always include the current user, so the
            // organizer starts ticked.
            HashSet<string> memberIds = new(StringComparer.OrdinalIgnoreCase);
            string currentUserId = _userSession.CurrentUserId ?? "";
            memberIds.Add(currentUserId);
            if (_target != null)
            {
                // A group pre-ticks every member returned for it. A direct chat pre-ticks only the
                // other person.
                if (_target.IsGroup)
                {
                    foreach (ChatUser? member in await _chatService.GetGroupMembersAsync(_target.StringId))
                        memberIds.Add(member.StringId);
                }
                else
                {
                    memberIds.Add(_target.StringId);
                }
            }

            // Groups are excluded, so only individual users can be attendees, and the rows start
            // in display-name order.
            List<ChatUser> users = (await _chatService.GetAllUsersAsync(currentUserId))
                .Where(u => !u.IsGroup)
                .OrderBy(u => u.DisplayName)
                .ToList();
            _allRows.Clear();
            foreach (ChatUser u in users)
            {
                // The organizer's own row is labelled "(you)" and cannot be unticked.
                // SelectedAttendeeIds includes it even if its IsSelected flag were false.
                bool isSelf = string.Equals(u.StringId, currentUserId, StringComparison.OrdinalIgnoreCase);
                _allRows.Add(new AttendeeRow
                {
                    UserId = u.StringId,
                    Name = isSelf ? u.DisplayName + " (you)" : u.DisplayName,
                    IsSelected = memberIds.Contains(u.StringId),
                    CanToggle = !isSelf,
                });
            }

            RenderAttendees();
        }
        catch (Exception ex)
        {
            // A failure in either service call lands in the shared status line. Rows from an
            // earlier load are left as they were.
            SetStatus(_availabilityText, "Could not load users: " + ex.Message, ErrorBrush);
        }
    }

    /// <summary>
    /// Holds one user's selection state together with its checkbox and chip. The controls live on
    /// the row so they survive re-rendering.
    /// </summary>
    private sealed class AttendeeRow
    {
        public string UserId { get; init; } = "";
        public string Name { get; init; } = "";
        public bool IsSelected { get; set; }
        public bool CanToggle { get; init; } = true;

        /// <summary>
        /// Both controls are created lazily by BuildRow and reused afterwards, so the tick state
        /// and the busy/free chip persist through filtering.
        /// </summary>
        public Border? Chip;
        public CheckBox? Box;
        public readonly TextBlock ChipText = new() { FontSize = 11, Foreground = Brushes.White };
        /// <summary>
        /// Always updates the text. The background is applied only once the chip border has been
        /// created.
        /// </summary>
        public void SetChip(string text, IBrush brush)
        {
            ChipText.Text = text;
            if (Chip != null) Chip.Background = brush;
        }
    }

    private void RenderAttendees()
    {
        string filter = _attendeeSearchBox.Text?.Trim() ?? "";
        _attendeeList.Children.Clear();
        // The checkbox toggles whether that chat user is an attendee; checked rows are listed first.
        // A busy/free chip on the right only appears for checked rows once the availability lookup
        // returns.
        foreach (AttendeeRow row in _allRows
                     .Where(r => filter.Length == 0 || r.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(r => r.IsSelected)
                     .ThenBy(r => r.Name))
        {
            _attendeeList.Children.Add(BuildRow(row));
        }
    }

    /// <summary>Row with the checkbox + name on the left and the availability chip on the right;
    /// the controls are created once per row and the chip stays empty until <c>SetChip</c> fills it.</summary>
    private Control BuildRow(AttendeeRow row)
    {
        // The checkbox and chip are built once on the first render. Later renders only re-parent
        // them into a fresh grid.
        if (row.Box == null)
        {
            row.Box = new CheckBox
            {
                Content = row.Name,
                FontSize = 13,
                IsChecked = row.IsSelected,
                IsEnabled = row.CanToggle,
                VerticalAlignment = VerticalAlignment.Center,
            };
            row.Box.IsCheckedChanged += (_, _) =>
            {
                // Updates the row's state and queues a lookup without re-rendering, so the row
                // does not jump position while the user clicks.
                row.IsSelected = row.Box.IsChecked == true;
                QueueAvailabilityRefresh();
            };

            row.Chip = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = row.ChipText,
            };
        }

        // Rows can be removed and re-added (e.g. filtering), so an Avalonia logical parent may
        // still point to the previous panel. Always re-home the logical child before attaching it
        // to the visual subtree.
        (row.Box.Parent as Panel)?.Children.Clear();

        // Grid so the chip spans the FULL row width and sits flush at the right edge, with the
        // checkbox pinned left — a StackPanel would grow to content width and could leave the chip
        // floating mid-row. Container margin adds the breathing room between consecutive rows.
        Grid rowGrid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(10, 4),
        };
        rowGrid.Children.Add(row.Box);
        Grid.SetColumn(row.Chip!, 1);
        rowGrid.Children.Add(row.Chip!);

        return rowGrid;
    }

    // ── availability ──────────────────────────────────────────────────────

    private void QueueAvailabilityRefresh()
    {
        if (!_loaded) return;
        // Stop then Start restarts the 600 ms countdown, so only the last of several quick changes
        // triggers a lookup.
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>
    /// Rows that cannot be toggled, namely the organizer, count as attendees whatever their flag
    /// says.
    /// </summary>
    private List<string> SelectedAttendeeIds() => _allRows.Where(r => r.IsSelected || !r.CanToggle).Select(r => r.UserId).ToList();

    /// <summary>
    /// Combines the picked date and time into a local time, rejects a missing or past value, and
    /// converts it to UTC. The end is the start plus the selected duration, so a 14:00 start with
    /// 45 minutes ends 45 minutes later in UTC.
    /// </summary>
    private bool TryGetSlot(out DateTime startUtc, out DateTime endUtc, out string? error)
    {
        endUtc = startUtc = default;
        error = null;
        if (_dateBox.SelectedDate is not { } date || _timeBox.SelectedTime is not { } t) { error = "Pick a date and a start time."; return false; }
        // CalendarDatePicker gives a local midnight; combine with the picker time.
        DateTime local = date.Date + t;
        // A start equal to the current moment is also rejected.
        if (local <= DateTime.Now) { error = "The meeting time is in the past."; return false; }
        int minutes = SelectedMinutes(_durationBox);
        startUtc = local.ToUniversalTime();
        endUtc = startUtc.AddMinutes(minutes);
        return true;
    }

    private async Task RefreshAvailabilityAsync()
    {
        if (_target == null) return;
        // An invalid slot silently skips the lookup. The error text is shown only when
        // ScheduleAsync is attempted.
        if (!TryGetSlot(out DateTime startUtc, out DateTime endUtc, out _)) return;
        try
        {
            MeetingAvailabilityResponse result = await _meetings.CheckAvailabilityAsync(new MeetingAvailabilityRequest
            {
                OrganizerId = _userSession.CurrentUserId ?? "",
                TargetId = _target.StringId,
                IsGroup = _target.IsGroup,
                StartUtc = startUtc,
                EndUtc = endUtc,
                AttendeeIds = SelectedAttendeeIds()
            });

            // Duplicate user ids in the response make ToDictionary throw, which ends in the
            // "unavailable" message below.
            Dictionary<string, bool> byId = result.Members.ToDictionary(m => m.UserId, m => m.IsBusy, StringComparer.OrdinalIgnoreCase);
            foreach (AttendeeRow row in _allRows)
            {
                // Chips show only for ticked rows the server reported on. Unticked rows and rows
                // missing from the reply are cleared.
                if (row.IsSelected && byId.TryGetValue(row.UserId, out bool busy))
                    row.SetChip(busy ? "Busy" : "Free", busy ? WarningBrush : SuccessBrush);
                else
                    row.SetChip("", Brushes.Transparent);
            }

            // The holiday check uses the start's local calendar day, converted back from UTC.
            string? holidayWarn = await HolidayWarningAsync(startUtc.ToLocalTime().Date);
            // The holiday text, when present, is prefixed to the busy summary. The line is green
            // only when everyone is free and there is no holiday; anything else gives the warning
            // colour.
            SetStatus(_availabilityText,
                holidayWarn + (result.AllAvailable ? "✔ Everyone is free at this time." : "⚠ Busy: " + string.Join(", ", result.BusyNames)),
                result.AllAvailable && holidayWarn == null ? SuccessBrush : WarningBrush);
        }
        catch
        {
            // Any failure leaves the chips from the previous successful lookup in place and shows
            // a neutral notice instead.
            SetStatus(_availabilityText, "Availability check unavailable.", NeutralBrush);
        }
    }

    /// <summary>
    /// Cached lookup for a public holiday on this date. Returns a "this date is a holiday" prefix
    /// for the status line, or null when the date is clear. Best-effort: a lookup failure just
    /// yields null — no warning.
    /// </summary>
    private async Task<string?> HolidayWarningAsync(DateTime localDate)
    {
        try
        {
            // A year is cached only after a successful fetch. A failed fetch throws before the
            // assignment, so the next refresh tries again.
            if (!_holidayCache.TryGetValue(localDate.Year, out List<HolidayDto>? list))
            {
                list = await _meetings.GetHolidaysAsync(_userSession.CurrentUserId ?? "", localDate.Year);
                _holidayCache[localDate.Year] = list;
            }
            // Matches on the date part only, so a holiday stored with a time of day still matches.
            HolidayDto? hol = list.FirstOrDefault(h => h.Date.Date == localDate);
            return hol == null ? null : $"⚠ {localDate:dd MMM} is {hol.Name}. ";
        }
        catch
        {
            return null;
        }
    }

    // ── schedule ──────────────────────────────────────────────────────────

    private async Task ScheduleAsync()
    {
        // The checks run in a fixed order, conversation, then title, then slot, and only the first
        // failure is reported.
        if (_target == null) { SetStatus(_availabilityText, "Pick a conversation to post the invite in.", ErrorBrush); return; }
        string? title = _titleBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(title)) { SetStatus(_availabilityText, "Give the meeting a title.", ErrorBrush); return; }
        if (!TryGetSlot(out DateTime startUtc, out DateTime endUtc, out string? slotError)) { SetStatus(_availabilityText, slotError!, ErrorBrush); return; }

        List<string> guests = (_guestsBox.Text ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(g => g.Contains('@')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // The button stays disabled after a successful booking. It is re-enabled only in the catch
        // block, so a retry is possible only after a failure.
        _scheduleButton.IsEnabled = false;
        _availabilityText.Foreground = NeutralBrush;
        try
        {
            // Upload any attached files first so the server can persist them alongside the card.
            List<MeetingAttachment> uploaded = [];
            // Files upload one at a time with a progress count. If any upload fails, the booking
            // is not sent, and a retry uploads every file again because the uploaded list is local
            // to this call.
            for (int i = 0; i < _attachments.Count; i++)
            {
                _availabilityText.Text = $"Uploading files ({i + 1}/{_attachments.Count})…";
                string url = await _chatService.UploadAttachmentAsync(_attachments[i].Path);
                uploaded.Add(new MeetingAttachment { FileName = _attachments[i].Name, Url = url });
            }

            _availabilityText.Text = "Booking…";
            CreateMeetingResponse created = await _meetings.CreateMeetingAsync(new CreateMeetingRequest
            {
                OrganizerId = _userSession.CurrentUserId ?? "",
                TargetId = _target.StringId,
                IsGroup = _target.IsGroup,
                Title = title,
                Description = string.IsNullOrWhiteSpace(_agendaBox.Text) ? null : _agendaBox.Text.Trim(),
                StartUtc = startUtc,
                EndUtc = endUtc,
                AttendeeIds = SelectedAttendeeIds(),
                GuestEmails = guests.Count > 0 ? guests : null,
                Attachments = uploaded.Count > 0 ? uploaded : null
            });

            // Set before either branch below, so callers see the message whether the window closes
            // now or later via Done.
            BookedMessage = created.Message;

            // When the server returns a guest link, the window stays open on the success panel so
            // the link can be copied. Otherwise it closes at once.
            if (!string.IsNullOrEmpty(created.GuestLink))
            {
                _composerPanel.IsVisible = false;
                _bookedPanel.IsVisible = true;
                _guestLinkBox.Text = created.GuestLink;
                // The wording depends on whether the server reports that the invitation emails
                // were sent.
                _bookedInfoText.Text = created.GuestEmailsSent
                    ? "Invitation emails were sent to: " + string.Join(", ", guests) + "."
                    : "Email sending is not configured — copy the link below and send it to: " + string.Join(", ", guests) + ".";
            }
            else
            {
                CloseWith(true);
            }
        }
        catch (Exception ex)
        {
            // The composer stays visible with every input intact, so the user can correct the
            // problem and press Schedule again.
            SetStatus(_availabilityText, ex.Message, ErrorBrush);
            _scheduleButton.IsEnabled = true;
        }
    }

    // ── attachments ─────────────────────────────────────────────────────

    private async Task AttachButton_ClickAsync()
    {
        // Multiple files can be picked in one go. Cancelling the picker returns no files, and the
        // attachment list is simply re-rendered.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Attach files to the meeting", AllowMultiple = true });
        foreach (var file in files)
        {
            string? local = file.TryGetLocalPath();
            // Files without a local path are skipped, as are paths already attached, compared
            // without regard to case.
            if (string.IsNullOrEmpty(local) || _attachments.Any(a => a.Path.Equals(local, StringComparison.OrdinalIgnoreCase))) continue;
            _attachments.Add(new AttachItem { Name = System.IO.Path.GetFileName(local), Path = local });
        }
        RenderAttachments();
    }

    /// <summary>
    /// Rebuilds every chip from the _attachments list. Each remove button captures its own item,
    /// then removes it and re-renders.
    /// </summary>
    private void RenderAttachments()
    {
        _attachList.Children.Clear();
        foreach (AttachItem att in _attachments)
        {
            var remove = new Button { Padding = new Thickness(4, 0), Margin = new Thickness(4, 0, 0, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 12, Height = 12, Foreground = new SolidColorBrush(Color.Parse("#333333")) } };
            remove.Click += (_, _) => { _attachments.Remove(att); RenderAttachments(); };
            _attachList.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.Parse("#EEF3FD")),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3),
                Margin = new Thickness(0, 0, 6, 4),
                Child = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Children =
                    {
                        new TextBlock { Text = att.Name, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 140, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, Foreground = new SolidColorBrush(Color.Parse("#333333")) },
                        remove,
                    },
                },
            });
        }
    }
}
