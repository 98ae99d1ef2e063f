/*
 * Collects a meeting's title, slot, attendees, external guests, agenda and attachments, then books
 * it through the meeting service so an invite is posted in a chosen conversation. The constructor
 * sets the default slot and wires a debounce timer. After the window loads, the attendee list is
 * built from the chat service and every later change to the slot or selection restarts that timer,
 * which leads to a Free/Busy and holiday check. Scheduling validates the input, uploads
 * attachments one at a time, then books. The window either closes with BookedMessage set or
 * switches to a panel showing the guest link.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telnotor.Common.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using GarvaRio.Core.Interfaces;
using GarvaRio.WPF.Services;

namespace GarvaRio.WPF.Views
{
    /// <summary>
    /// Meeting scheduler: title, slot, attendee list with live Free/Busy availability, external guests, agenda
    /// and attachments. The invite is posted in the conversation this window was opened from, or in the one
    /// picked from the dropdown.
    /// </summary>
    public partial class ScheduleMeetingWindow : Window
    {
        /// <summary>The meeting invite message returned by the booking.</summary>
        public ChatMessage? BookedMessage { get; private set; }

        /// <summary>
        /// Conversation the invite goes to; it is reassigned when a conversation is picked from the
        /// dropdown, so it stays null until then in the no-context constructor.
        /// </summary>
        private ChatUser? _target;
        private readonly IMeetingService _meetings;
        private readonly IUserSession _userSession;
        private readonly IChatService _chatService;
        /// <summary>
        /// Restarted on every change, so a burst of edits leads to a single availability request
        /// once the controls have been quiet for 600 ms.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _debounce;
        /// <summary>
        /// Set only after the first attendee load completes; until then QueueAvailabilityRefresh
        /// ignores the change events the controls raise while being initialized.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Incremented by each attendee load, so a load that finishes after a newer one started can
        /// tell its results are stale and drop them.
        /// </summary>
        private int _loadGeneration;

        public ScheduleMeetingWindow(ChatUser target) : this(target, null, null) { }

        /// <summary>No conversation context: the conversation that receives the invite is picked from a
        /// dropdown of the given conversations.</summary>
        public ScheduleMeetingWindow(IEnumerable<ChatUser> conversations, DateTime? prefillStartLocal)
            : this(null, conversations, prefillStartLocal) { }

        private ScheduleMeetingWindow(ChatUser? target, IEnumerable<ChatUser>? conversations, DateTime? prefillStartLocal)
        {
            InitializeComponent();
            _target = target;
            _meetings = AppServices.Services.GetRequiredService<IMeetingService>();
            _userSession = AppServices.Services.GetRequiredService<IUserSession>();
            _chatService = AppServices.Services.GetRequiredService<IChatService>();
            _debounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            // The timer is stopped before refreshing so it fires once per quiet period instead of
            // repeating every 600 ms.
            _debounce.Tick += async (_, _) => { _debounce.Stop(); await RefreshAvailabilityAsync(); };

            AttendeeList.ItemsSource = _visibleRows;
            AttachList.ItemsSource = _attachments;
            if (target != null)
            {
                HeaderText.Text = "Schedule a call — " + target.DisplayName;
            }
            else
            {
                HeaderText.Text = "Schedule a call";
                ConversationBox.Visibility = Visibility.Visible;
                // The list is copied so the dropdown keeps a fixed snapshot of the conversations
                // it was given; a null sequence gives an empty dropdown.
                ConversationBox.ItemsSource = (conversations ?? Enumerable.Empty<ChatUser>()).ToList();
            }

            // Default slot: the next half hour.
            var start = prefillStartLocal ?? DateTime.Now.AddMinutes(30 - DateTime.Now.Minute % 30);
            DateBox.SelectedDate = start.Date;
            TimeBox.SelectedTime = start;

            // Attendees are loaded only once the window is shown, and _loaded is set after that
            // load, so the first availability check already sees the preselected rows.
            Loaded += async (_, _) =>
            {
                await LoadAttendeesAsync();
                _loaded = true;
                QueueAvailabilityRefresh();
            };
        }

        /// <summary>One selectable attendee: every user, with the conversation participants (or the members of a
        /// group conversation) and the current user preselected.</summary>
        public sealed class AttendeeRow : System.ComponentModel.INotifyPropertyChanged
        {
            public string UserId { get; init; } = string.Empty;
            public string Name { get; init; } = string.Empty;
            /// <summary>The current user can never be removed.</summary>
            public bool CanToggle { get; init; } = true;

            private bool _isSelected;
            /// <summary>
            /// Raises PropertyChanged so a bound checkbox and any other bound view of the same row
            /// stay in step.
            /// </summary>
            public bool IsSelected
            {
                get => _isSelected;
                set { _isSelected = value; OnChanged(nameof(IsSelected)); }
            }

            private string _chipText = "";
            public string ChipText { get => _chipText; set { _chipText = value; OnChanged(nameof(ChipText)); } }

            private Brush _chipBrush = Brushes.Transparent;
            public Brush ChipBrush { get => _chipBrush; set { _chipBrush = value; OnChanged(nameof(ChipBrush)); } }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            private void OnChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The filtered, sorted view bound to the list; it holds the same row objects as _allRows,
        /// so a selection survives search filtering.
        /// </summary>
        private readonly ObservableCollection<AttendeeRow> _visibleRows = new();
        /// <summary>
        /// Master list of all rows; availability, the attendee ids sent to the service and the
        /// search filter all read from it, not from the visible list.
        /// </summary>
        private readonly List<AttendeeRow> _allRows = new();
        private readonly ObservableCollection<AttachItem> _attachments = new();
        /// <summary>
        /// Holidays per calendar year, filled lazily by HolidayWarningAsync so moving the slot
        /// within one year needs only one request.
        /// </summary>
        private readonly Dictionary<int, List<HolidayDto>> _holidayCache = new();

        /// <summary>A file attached to the meeting invite (displayed in the line list, removable).</summary>
        public sealed class AttachItem
        {
            public string Name { get; init; } = string.Empty;
            public string Path { get; init; } = string.Empty;
        }

        /// <summary>Loads the selectable attendee list: all users except groups, with the conversation
        /// participants (or the members of a group conversation) preselected.</summary>
        private async Task LoadAttendeesAsync()
        {
            var generation = ++_loadGeneration;
            try
            {
                // The current user, and either the target user or every member of a target group,
                // go into this case-insensitive set; rows whose id is in it start selected.
                var memberIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var currentUserId = _userSession.CurrentUserId ?? string.Empty;
                memberIds.Add(currentUserId);
                if (_target != null)
                {
                    if (_target.IsGroup)
                    {
                        foreach (var m in await _chatService.GetGroupMembersAsync(_target.StringId))
                            memberIds.Add(m.StringId);
                    }
                    else
                    {
                        memberIds.Add(_target.StringId);
                    }
                }

                // Group entries are excluded so that only individual people can be attendees; the
                // rows are sorted by display name.
                var users = (await _chatService.GetAllUsersAsync(currentUserId))
                    .Where(u => !u.IsGroup)
                    .OrderBy(u => u.DisplayName)
                    .ToList();

                // A newer load has started since this one began awaiting; it owns the lists.
                if (generation != _loadGeneration) return;
                _allRows.Clear();
                foreach (var u in users)
                {
                    var isMe = string.Equals(u.StringId, currentUserId, StringComparison.OrdinalIgnoreCase);
                    _allRows.Add(new AttendeeRow
                    {
                        UserId = u.StringId,
                        Name = isMe ? u.DisplayName + " (you)" : u.DisplayName,
                        IsSelected = memberIds.Contains(u.StringId),
                        CanToggle = !isMe
                    });
                }
                // Selected rows are listed first, then the rest, each part alphabetically. This is
                // the same order the search box uses.
                foreach (var row in _allRows.OrderByDescending(r => r.IsSelected).ThenBy(r => r.Name))
                    _visibleRows.Add(row);
            }
            catch (Exception ex)
            {
                // A failure is shown in the availability line instead of being thrown, leaving the
                // lists as they were.
                AvailabilityText.Text = "Could not load users: " + ex.Message;
                AvailabilityText.Foreground = Brushes.IndianRed;
            }
        }

        private void AttendeeSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // An empty or whitespace-only filter shows every row. Otherwise a row is kept when its
            // name contains the text, ignoring case.
            var filter = AttendeeSearchBox.Text?.Trim() ?? string.Empty;
            _visibleRows.Clear();
            foreach (var row in _allRows
                         .Where(r => filter.Length == 0 || r.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                         .OrderByDescending(r => r.IsSelected)
                         .ThenBy(r => r.Name))
                _visibleRows.Add(row);
        }

        /// <summary>Organizer picked a conversation: reload the attendee list for it and refresh availability.</summary>
        private void ConversationBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ConversationBox.SelectedItem is not ChatUser chosen) return;
            _target = chosen;
            ReloadForConversationAsync();
        }

        /// <summary>
        /// Both lists are cleared before the new load so rows from the previous conversation never
        /// mix with the new ones. Availability is then rechecked against the new target.
        /// </summary>
        private async Task ReloadForConversationAsync()
        {
            _visibleRows.Clear();
            _allRows.Clear();
            await LoadAttendeesAsync();
            QueueAvailabilityRefresh();
        }

        private void AttendeeRow_Toggled(object sender, RoutedEventArgs e) => QueueAvailabilityRefresh();

        private void Slot_Changed(object sender, RoutedEventArgs e) => QueueAvailabilityRefresh();

        /// <summary>Debounced so the availability endpoint isn't hit on every keystroke of the slot.</summary>
        private void QueueAvailabilityRefresh()
        {
            // Each call restarts the 600 ms countdown, so three changes 200 ms apart produce one
            // refresh about 600 ms after the last change.
            if (!_loaded) return;   // don't fire the endpoint while the controls are still initializing
            _debounce.Stop();
            _debounce.Start();
        }

        /// <summary>
        /// Rows that cannot be toggled, which is the current user's row, are always included even
        /// when not marked selected.
        /// </summary>
        private List<string> SelectedAttendeeIds() =>
            _allRows.Where(r => r.IsSelected || !r.CanToggle).Select(r => r.UserId).ToList();

        /// <summary>Picked slot as UTC start/end. False (with message) when the input is invalid or in the past.</summary>
        private bool TryGetSlot(out DateTime startUtc, out DateTime endUtc, out string? error)
        {
            startUtc = endUtc = default;
            error = null;
            // Either picker being empty is treated as invalid input and stops here.
            if (DateBox.SelectedDate is not { } date || TimeBox.SelectedTime is not { } time)
            {
                error = "Pick a date and a start time.";
                return false;
            }
            // The picked day's date is joined with the picked time of day, so any date part
            // carried by the time picker is ignored.
            var local = date.Date + time.TimeOfDay;
            // Compared in local time, so a slot even a moment before now is rejected.
            if (local <= DateTime.Now)
            {
                error = "The meeting time is in the past.";
                return false;
            }
            // The duration in minutes comes from the Tag string of the selected duration item. For
            // example, a tag of "45" with a 14:00 local start gives an end 45 minutes after the
            // UTC start.
            var duration = int.Parse((string)((ComboBoxItem)DurationBox.SelectedItem).Tag);
            startUtc = local.ToUniversalTime();
            endUtc = startUtc.AddMinutes(duration);
            return true;
        }

        private async Task RefreshAvailabilityAsync()
        {
            // Nothing is checked without a conversation or with an invalid slot. The validation
            // message is dropped here because only the Schedule button shows it.
            if (_target == null || !TryGetSlot(out var startUtc, out var endUtc, out _)) return;
            try
            {
                var result = await _meetings.CheckAvailabilityAsync(new MeetingAvailabilityRequest
                {
                    OrganizerId = _userSession.CurrentUserId ?? string.Empty,
                    TargetId = _target.StringId,
                    IsGroup = _target.IsGroup,
                    StartUtc = startUtc,
                    EndUtc = endUtc,
                    AttendeeIds = SelectedAttendeeIds()
                });
                // Busy flags keyed by user id, ignoring case, so they match the row ids whatever
                // their casing.
                var byUser = result.Members.ToDictionary(m => m.UserId, m => m.IsBusy, StringComparer.OrdinalIgnoreCase);
                foreach (var row in _allRows)
                {
                    // Only selected rows that the service answered for get a Free/Busy chip; every
                    // other row has its chip cleared, which removes stale chips after a row is
                    // deselected.
                    if (row.IsSelected && byUser.TryGetValue(row.UserId, out var busy))
                    {
                        row.ChipText = busy ? "Busy" : "Free";
                        row.ChipBrush = busy ? Brushes.DarkOrange : Brushes.SeaGreen;
                    }
                    else
                    {
                        row.ChipText = "";
                        row.ChipBrush = Brushes.Transparent;
                    }
                }

                // The holiday is looked up for the slot's local date, not its UTC date, since
                // these can differ near midnight.
                var holidayWarning = await HolidayWarningAsync(startUtc.ToLocalTime().Date);
                // A null warning adds nothing to the text, so the line shows only the availability
                // result.
                AvailabilityText.Text = holidayWarning + (result.AllAvailable
                    ? "✔ Everyone is free at this time."
                    : "⚠ Busy: " + string.Join(", ", result.BusyNames));
                // Green only when everyone is free and the day is not a holiday; either a busy
                // attendee or a holiday makes it orange.
                AvailabilityText.Foreground = (result.AllAvailable && holidayWarning is null)
                    ? Brushes.SeaGreen : Brushes.DarkOrange;
            }
            catch
            {
                // Any failure of the check, including the holiday lookup, ends up in this neutral
                // gray message and does not block scheduling.
                AvailabilityText.Text = "Availability check unavailable.";
                AvailabilityText.Foreground = Brushes.Gray;
            }
        }

        /// <summary>"⚠ 01 Jan is New Year's Day. " when the slot's day is a holiday; cached per year.</summary>
        private async Task<string?> HolidayWarningAsync(DateTime localDate)
        {
            try
            {
                if (!_holidayCache.TryGetValue(localDate.Year, out var holidays))
                {
                    holidays = await _meetings.GetHolidaysAsync(_userSession.CurrentUserId ?? string.Empty, localDate.Year);
                    // Stored only after a successful fetch, so a year whose request failed is
                    // requested again on the next refresh.
                    _holidayCache[localDate.Year] = holidays;
                }
                // Holiday dates are reduced to their date part before comparing, so a holiday
                // entry that carries a time of day still matches.
                var hit = holidays.FirstOrDefault(h => h.Date.Date == localDate);
                return hit == null ? null : $"⚠ {localDate:dd MMM} is {hit.Name}. ";
            }
            catch
            {
                return null; // the warning is informational only
            }
        }

        /// <summary>
        /// Checks run in order: a conversation must be chosen, the title must be non-blank, and the
        /// slot must be valid. The first failure is shown in red and nothing is sent.
        /// </summary>
        private async void ScheduleButton_Click(object sender, RoutedEventArgs e)
        {
            if (_target == null)
            {
                AvailabilityText.Text = "Pick a conversation to post the invite in.";
                AvailabilityText.Foreground = Brushes.IndianRed;
                return;
            }
            var title = TitleBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(title))
            {
                AvailabilityText.Text = "Give the meeting a title.";
                AvailabilityText.Foreground = Brushes.IndianRed;
                return;
            }
            if (!TryGetSlot(out var startUtc, out var endUtc, out var error))
            {
                AvailabilityText.Text = error;
                AvailabilityText.Foreground = Brushes.IndianRed;
                return;
            }

            // Split the comma-separated guests box, keep only address-looking entries.
            var guests = (GuestsBox.Text ?? string.Empty)
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(g => g.Contains('@'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Disabled for the whole upload and booking, so a second click cannot book twice. It
            // is re-enabled only on failure.
            ScheduleButton.IsEnabled = false;
            AvailabilityText.Foreground = Brushes.Gray;
            try
            {
                // Upload any attached files first; their links travel with the invite.
                var uploaded = new List<MeetingAttachment>();
                // Files are uploaded one at a time, in list order, with progress shown per file.
                // After a failure the uploads made so far are discarded, and the next click starts
                // again from the first file.
                for (int i = 0; i < _attachments.Count; i++)
                {
                    AvailabilityText.Text = $"Uploading files ({i + 1}/{_attachments.Count})…";
                    var url = await _chatService.UploadAttachmentAsync(_attachments[i].Path);
                    uploaded.Add(new MeetingAttachment { FileName = _attachments[i].Name, Url = url });
                }

                AvailabilityText.Text = "Booking…";
                // Empty guest and attachment lists are sent as null, and a blank agenda becomes a
                // null description.
                var response = await _meetings.CreateMeetingAsync(new CreateMeetingRequest
                {
                    OrganizerId = _userSession.CurrentUserId ?? string.Empty,
                    TargetId = _target.StringId,
                    IsGroup = _target.IsGroup,
                    Title = title,
                    Description = string.IsNullOrWhiteSpace(AgendaBox.Text) ? null : AgendaBox.Text.Trim(),
                    StartUtc = startUtc,
                    EndUtc = endUtc,
                    AttendeeIds = SelectedAttendeeIds(),
                    GuestEmails = guests.Count > 0 ? guests : null,
                    Attachments = uploaded.Count > 0 ? uploaded : null
                });
                BookedMessage = response.Message;

                if (!string.IsNullOrEmpty(response.GuestLink))
                {
                    // Guests were invited: stay open to show the link so it can be copied.
                    ComposerPanel.Visibility = Visibility.Collapsed;
                    BookedPanel.Visibility = Visibility.Visible;
                    GuestLinkBox.Text = response.GuestLink;
                    BookedInfoText.Text = response.GuestEmailsSent
                        ? "Invitation emails were sent to: " + string.Join(", ", guests) + "."
                        : "Email sending is not configured — copy the link below and send it to: " + string.Join(", ", guests) + ".";
                }
                else
                {
                    // Without a guest link there is nothing more to show, so the dialog ends
                    // successfully with BookedMessage set.
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                AvailabilityText.Text = ex.Message;
                AvailabilityText.Foreground = Brushes.IndianRed;
                ScheduleButton.IsEnabled = true;
            }
        }

        /// <summary>Attach one or more files; each shows as a removable line in the Attachments list.</summary>
        private void AttachButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Multiselect = true, Title = "Attach files to the meeting" };
            if (dialog.ShowDialog(this) != true) return;
            foreach (var path in dialog.FileNames)
            {
                // A path already in the list is skipped, ignoring case, so picking the same file
                // twice adds one line.
                if (_attachments.Any(a => a.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) continue;
                _attachments.Add(new AttachItem { Name = System.IO.Path.GetFileName(path), Path = path });
            }
        }

        private void RemoveAttach_Click(object sender, RoutedEventArgs e)
        {
            // The remove button's Tag carries the item its line represents; any other sender is
            // ignored.
            if ((sender as FrameworkElement)?.Tag is AttachItem item) _attachments.Remove(item);
        }

        private void CopyLinkButton_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard errors are swallowed; the link remains visible in the box and can still be
            // copied by hand.
            try { Clipboard.SetText(GuestLinkBox.Text); } catch { }
        }

        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            // The meeting is already booked at this point, so closing through Done also reports
            // success.
            DialogResult = true;
            Close();
        }
    }
}
