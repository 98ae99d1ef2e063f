/*
 * Drives the in-app support form. Every edit to the title or description re-validates and
 * refreshes command availability. SendAsync then runs a full validation, builds a PendingReport
 * with optional screenshot and log uploads, and hands it to PendingReportQueue, whose outcome
 * decides between Sent, Queued and a return to Editing. A private Set helper raises change
 * notifications only on real changes, and most setters then announce the derived properties they
 * affect. State gates sending, so RaiseCan has to follow any change that alters CanSend. Reset,
 * called by Initialize and NewReportCommand, clears earlier results and errors so the form can be
 * reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using GarvaRio.Core.Diagnostics;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Support;

namespace GarvaRio.Core.ViewModels
{
    /// <summary>
    /// The in-app report form (problem, suggestion or change request) with an
    /// optional screenshot and log bundle.
    ///
    /// State machine:
    ///   editing → sending → sent | queued(retry later) ; a rejected send
    ///   shows a message and the report stays open.
    ///   sent is only shown after an accepted send. A report that was queued
    ///   instead of delivered stays visibly queued.
    /// </summary>
    public sealed class ReportProblemViewModel : ViewModelBase
    {
        /// <summary>
        /// Both limits are checked against trimmed text by IsValid and Validate, while the counters
        /// show the raw length.
        /// </summary>
        public const int TitleMax = 120;
        public const int DescriptionMax = 5000;
        public const string PrivacyNote = "Logs contain app events and error messages, never your passwords, mail or chat contents.";

        private readonly SupportClient _client;
        private readonly PendingReportQueue _queue;
        private readonly SupportDeviceInfo _device;
        private readonly ISupportAttachmentSource? _attachments;
        private readonly IConnectivityService? _connectivity;
        private readonly ILoggerService? _logger;

        /// <summary>
        /// Order matters: Types[0] is the fallback for SelectedType and for the Type setter, so an
        /// unset form is a problem report.
        /// </summary>
        public IReadOnlyList<SupportOption> Types { get; } = new[]
        {
            new SupportOption("problem", "Problem"),
            new SupportOption("suggestion", "Suggestion"),
            new SupportOption("change", "Change request"),
        };

        public IReadOnlyList<SupportOption> Frequencies { get; } = new[]
        {
            new SupportOption(SupportFrequency.Once, "Once"),
            new SupportOption(SupportFrequency.Sometimes, "Sometimes"),
            new SupportOption(SupportFrequency.Always, "Every time"),
        };

        private SupportOption? _selectedType;
        public SupportOption SelectedType
        {
            // Until a type is chosen, the getter reports Types[0] without storing it.
            get => _selectedType ?? Types[0];
            set
            {
                // Null is ignored, and reselecting the option already stored returns before
                // AttachLogs is reset, so a manual log choice survives.
                if (value == null || value == _selectedType) return;
                _selectedType = value;
                // Logs are only pre-ticked for problems.
                AttachLogs = IsProblem;
                // Type, IsProblem, Heading and TitlePlaceholder are all computed from
                // SelectedType, so each needs its own notification.
                OnPropertyChanged(nameof(SelectedType));
                OnPropertyChanged(nameof(Type));
                OnPropertyChanged(nameof(IsProblem));
                OnPropertyChanged(nameof(Heading));
                OnPropertyChanged(nameof(TitlePlaceholder));
            }
        }

        public string Type
        {
            get => SelectedType.Value;
            // An unknown value doesn't throw: Type = "bug" finds no match and selects Types[0],
            // the problem option.
            set => SelectedType = Types.FirstOrDefault(t => t.Value == value) ?? Types[0];
        }

        public bool IsProblem => Type == "problem";

        public string Heading => Type switch
        {
            "suggestion" => "Suggest an idea",
            "change" => "Request a change",
            _ => "Report a problem",
        };

        public string TitlePlaceholder => IsProblem ? "What went wrong? (one line)" : "Your idea in one line";

        private string _title = string.Empty;
        public string Title
        {
            get => _title;
            set
            {
                // Set returns false for unchanged text, so validation runs only on real edits;
                // null becomes empty so Trim never meets null.
                if (Set(ref _title, value ?? string.Empty))
                {
                    // Before the first send attempt only the length limits are checked, so an
                    // empty field isn't flagged while the user is still filling in the form.
                    Validate(onlyLength: !_triedSend);
                    RaiseCan();
                }
            }
        }

        private string _description = string.Empty;
        public string Description
        {
            get => _description;
            set
            {
                if (Set(ref _description, value ?? string.Empty))
                {
                    Validate(onlyLength: !_triedSend);
                    RaiseCan();
                }
            }
        }

        /// <summary>
        /// Counts untrimmed characters: "  hi " shows 5/120 even though validation sees a length of
        /// 2.
        /// </summary>
        public string TitleCounter => $"{Title.Length}/{TitleMax}";
        public string DescriptionCounter => $"{Description.Length}/{DescriptionMax}";

        private SupportOption? _frequency;
        public SupportOption? SelectedFrequency
        {
            get => _frequency;
            set => Set(ref _frequency, value);
        }

        private bool _attachLogs;
        public bool AttachLogs
        {
            get => _attachLogs;
            set => Set(ref _attachLogs, value);
        }

        public string PrivacyText => PrivacyNote;

        /// <summary>True when this platform offers the screenshot button.</summary>
        public bool CanAttachScreenshot => _attachments != null;

        public string ScreenshotLabel => _attachments?.ScreenshotLabel ?? "Attach a screenshot";

        private SupportFile? _screenshot;
        public SupportFile? Screenshot
        {
            get => _screenshot;
            set
            {
                // Assigning the same screenshot returns here and skips the dependent
                // notifications.
                if (!Set(ref _screenshot, value)) return;
                OnPropertyChanged(nameof(HasScreenshot));
                OnPropertyChanged(nameof(ScreenshotText));
            }
        }

        public bool HasScreenshot => Screenshot is not null;

        public string ScreenshotText => Screenshot is not null
            ? "Screenshot attached (" + Screenshot.SizeLabel + ")"
            : string.Empty;

        private async Task AttachScreenshotAsync()
        {
            if (_attachments == null) return;
            // Cleared first so an earlier error doesn't linger after a new pick or a cancelled
            // one.
            ErrorText = string.Empty;
            try
            {
                // No cancellation token is passed, so the pick runs until the platform returns.
                var picked = await _attachments.GetScreenshotAsync(default);
                if (picked == null) return; // the user backed out
                // 5242880 bytes is 5 × 1024 × 1024. A larger image is refused and the previous
                // Screenshot stays in place.
                if (picked.Content.Length > 5242880L)
                {
                    ErrorText = "The image is larger than 5 MB. Please choose a smaller one.";
                    return;
                }
                Screenshot = picked;
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                _logger?.LogWarning("[Support] screenshot failed (" + ex.GetType().Name + ")");
                ErrorText = "The screenshot could not be taken.";
            }
        }

        /// <summary>
        /// Set by the view when it can save the logs to a user-chosen file.
        /// </summary>
        public Func<Task>? SaveLogsToFile { get; set; }
        public bool CanSaveLogsToFile => SaveLogsToFile != null;

        // --- validation ------------------------------------------------

        private string _titleError = string.Empty;
        public string TitleError
        {
            get => _titleError;
            private set => Set(ref _titleError, value);
        }

        private string _descriptionError = string.Empty;
        public string DescriptionError
        {
            get => _descriptionError;
            private set => Set(ref _descriptionError, value);
        }

        /// <summary>
        /// Both trimmed lengths must fall between 1 and their maximum. A title of only spaces or
        /// 121 letters fails, and SendAsync then stops before changing State.
        /// </summary>
        public bool IsValid =>
            Title.Trim().Length is > 0 and <= TitleMax &&
            Description.Trim().Length is > 0 and <= DescriptionMax;

        /// <summary>
        /// Rejects empty and too-long titles and descriptions without sending.
        /// Empty-field messages only appear after an attempt to send.
        /// </summary>
        private void Validate(bool onlyLength)
        {
            // Trimmed, so whitespace-only input counts as empty and is reported as missing once
            // empty checks are on.
            string title = Title.Trim(), description = Description.Trim();
            // The too-long message takes priority over the empty one, and the error becomes empty
            // when neither applies.
            TitleError = title.Length > TitleMax ? $"The title can be at most {TitleMax} characters."
                : !onlyLength && title.Length == 0 ? "Please enter a title."
                : string.Empty;
            DescriptionError = description.Length > DescriptionMax
                ? $"The description can be at most {DescriptionMax} characters."
                : !onlyLength && description.Length == 0 ? "Please describe it in a few words."
                : string.Empty;
            // The counters derive from Title and Description, but Set only announces the edited
            // property itself, so they are raised here.
            OnPropertyChanged(nameof(TitleCounter));
            OnPropertyChanged(nameof(DescriptionCounter));
        }

        // --- state machine ---------------------------------------------

        private bool _triedSend;

        private ReportFormState _state;
        public ReportFormState State
        {
            get => _state;
            private set
            {
                // An unchanged state exits early. Otherwise every derived flag and the command
                // availability are refreshed, since none of them is stored.
                if (!Set(ref _state, value)) return;
                OnPropertyChanged(nameof(IsSending));
                OnPropertyChanged(nameof(IsEditing));
                OnPropertyChanged(nameof(IsDone));
                OnPropertyChanged(nameof(SendButtonText));
                RaiseCan();
            }
        }

        /// <summary>
        /// Sending counts as editing so the form stays visible, while CanSend (Editing only) blocks
        /// a second submit.
        /// </summary>
        public bool IsEditing => State is ReportFormState.Editing or ReportFormState.Sending;
        public bool IsSending => State is ReportFormState.Sending;
        public bool IsDone => State is ReportFormState.Sent or ReportFormState.Queued;
        public bool CanSend => State == ReportFormState.Editing;
        public string SendButtonText => IsSending ? "Sending…" : "Send";

        /// <summary>
        /// True when there is no connection: the view shows a note that the
        /// report will be kept and sent when the network comes back. Sending
        /// works the same either way, so nothing is disabled.
        /// </summary>
        public bool IsOffline => _connectivity != null && !_connectivity.IsOnline;

        public string OfflineText => "Will be sent when you're back online";

        private string _errorText = string.Empty;
        public string ErrorText
        {
            get => _errorText;
            private set
            {
                if (Set(ref _errorText, value)) OnPropertyChanged(nameof(HasError));
            }
        }
        public bool HasError => ErrorText.Length > 0;

        private string _resultText = string.Empty;
        public string ResultText
        {
            get => _resultText;
            private set => Set(ref _resultText, value);
        }

        private string _warningText = string.Empty;
        public string WarningText
        {
            get => _warningText;
            private set
            {
                if (Set(ref _warningText, value)) OnPropertyChanged(nameof(HasWarning));
            }
        }
        public bool HasWarning => WarningText.Length > 0;

        private string? _ticketNumber;
        public string? TicketNumber
        {
            get => _ticketNumber;
            private set => Set(ref _ticketNumber, value);
        }

        public ICommand SendCommand { get; }
        public ICommand AttachScreenshotCommand { get; }
        public ICommand RemoveScreenshotCommand { get; }
        public ICommand SaveLogsCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand NewReportCommand { get; }

        /// <summary>Raised by the "close" commands; the view hides its panel.</summary>
        public event Action? RequestClose;

        public ReportProblemViewModel(SupportClient client, PendingReportQueue queue,
            SupportDeviceInfo device, ISupportAttachmentSource? attachments = null,
            IConnectivityService? connectivity = null, ILoggerService? logger = null)
        {
            _client = client;
            _queue = queue;
            _device = device;
            _attachments = attachments;
            _connectivity = connectivity;
            _logger = logger;
            // The CanExecute delegates read CanSend and IsSending live; the buttons only re-query
            // them when RaiseCan runs.
            SendCommand = new AsyncRelayCommand(SendAsync, () => CanSend);
            AttachScreenshotCommand = new AsyncRelayCommand(AttachScreenshotAsync, () => CanAttachScreenshot && !IsSending);
            RemoveScreenshotCommand = new RelayCommand(() => Screenshot = null);
            // The callback is read at run time, so a view may set SaveLogsToFile after
            // construction; while it is null the command does nothing.
            SaveLogsCommand = new AsyncRelayCommand(async () => { if (SaveLogsToFile != null) await SaveLogsToFile(); });
            CloseCommand = new RelayCommand(() => RequestClose?.Invoke());
            NewReportCommand = new RelayCommand(Reset);
            // Written to the field directly, so no notification fires during construction.
            _attachLogs = true;
        }

        /// <summary>
        /// Opens the form with a fresh state. attachLogs defaults off for a
        /// change request and on for a problem.
        /// </summary>
        public void Initialize(string type, bool? attachLogs = null)
        {
            // Order matters: Reset clears state, setting Type may then reset AttachLogs, and the
            // explicit attachLogs is applied last so it wins. Initialize("change") gives false;
            // Initialize("problem", false) also gives false.
            Reset();
            Type = type;
            AttachLogs = attachLogs ?? IsProblem;
            // Nothing in this class announces IsOffline when connectivity changes, so it is
            // refreshed each time the form opens.
            OnPropertyChanged(nameof(IsOffline));
        }

        private void Reset()
        {
            // Cleared before Title and Description so their setters run only the length check and
            // raise no empty-field error.
            _triedSend = false;
            Title = string.Empty;
            Description = string.Empty;
            SelectedFrequency = null;
            Screenshot = null;
            // Uses the type still selected from the previous report; Initialize overrides it
            // afterwards.
            AttachLogs = IsProblem;
            ErrorText = string.Empty;
            WarningText = string.Empty;
            ResultText = string.Empty;
            TicketNumber = null;
            // Cleared explicitly because the Title and Description setters skip Validate when the
            // fields were already empty.
            TitleError = string.Empty;
            DescriptionError = string.Empty;
            // Going back to Editing re-enables SendCommand through the State setter.
            State = ReportFormState.Editing;
            OnPropertyChanged(nameof(IsOffline));
        }

        /// <summary>
        /// Validates, builds the payload, bundles the logs when asked, and
        /// submits through the queue. Throws nothing: every failure ends back
        /// in Editing with a message, or in Queued.
        /// </summary>
        public async Task SendAsync()
        {
            // Ignores calls while sending or after a result, which also absorbs a double click.
            if (State != ReportFormState.Editing) return;
            // From here on every edit also flags empty fields.
            _triedSend = true;
            Validate(onlyLength: false);
            // An invalid form stays in Editing with its field errors visible; nothing is sent.
            if (!IsValid) return;
            ErrorText = string.Empty;
            WarningText = string.Empty;
            State = ReportFormState.Sending;
            try
            {
                // The log id travels with the report (and, when attached, inside
                // the device info too) so a ticket can be matched to this app's
                // local logs.
                string correlationId = Correlation.Last
                    ?? await Task.Run(() => SupportLogBundle.FindLastCorrelationId(
                        _device.LogFolder, DateTime.UtcNow));

                // The device supplies a pre-filled request, and the form adds only its own fields.
                var request = _device.NewRequest();
                request.Type = Type;
                request.Title = Title.Trim();
                request.Description = Description.Trim();
                // Frequency goes out only for problems. For suggestions and change requests it is
                // null even if one was picked.
                request.Frequency = IsProblem ? SelectedFrequency?.Value : null;
                request.CorrelationId = correlationId;

                var report = new PendingReport { CreatedAt = DateTimeOffset.UtcNow, Request = request };
                SupportFile? shot = Screenshot;
                if (shot is not null)
                {
                    report.Uploads.Add(new PendingUpload
                    {
                        Kind = "screenshot",
                        FileName = shot.FileName,
                        ContentType = shot.ContentType,
                        Content = shot.Content
                    });
                }

                // Stays null unless log bundling fails, and feeds WarningText for both the Sent
                // and the Queued outcome.
                string? logsWarning = null;
                if (AttachLogs)
                {
                    try
                    {
                        // The device info text carries the same correlation id that is set on the
                        // request.
                        string info = _device.ToDeviceInfoText(DateTimeOffset.UtcNow, correlationId);
                        // Built on the thread pool so the UI thread isn't blocked while the bundle
                        // is created.
                        byte[] zip = await Task.Run(() => SupportLogBundle.CreateAsync(_device.LogFolder, info, DateTime.UtcNow, 3, 10485760L));
                        // Even if this attempt is not delivered now, the bundle
                        // is kept with the report so a later retry has it too.
                        report.Uploads.Add(new PendingUpload
                        {
                            Kind = "logs",
                            FileName = "logs.zip",
                            ContentType = "application/zip",
                            Content = zip
                        });
                    }
                    catch (Exception ex)
                    {
                        // Without the logs the report still goes out.
                        _logger?.LogWarning("[Support] log bundle failed (" + ex.GetType().Name + ")");
                        logsWarning = "The app logs could not be collected, so the report was sent without them.";
                    }
                }

                // The queue decides the outcome; this method only maps it onto UI state.
                ReportSendResult result = await _queue.SubmitAsync(_client, report);
                switch (result.Outcome)
                {
                    case ReportSendOutcome.Sent:
                        TicketNumber = result.Number;
                        // Without a number, a plain thank-you is shown with no reference to
                        // follow.
                        ResultText = string.IsNullOrEmpty(result.Number)
                            ? "Thank you. Your report was sent."
                            : "Thank you. Your report is " + result.Number + ". "
                              + "You can follow it in Help & feedback → My reports.";
                        // A server warning takes priority over the local log-bundle warning, and
                        // only one of them is shown.
                        WarningText = result.Warning ?? logsWarning ?? string.Empty;
                        State = ReportFormState.Sent;
                        break;
                    case ReportSendOutcome.Queued:
                        // Whatever number the queue returned is kept, which may be null.
                        TicketNumber = result.Number;
                        ResultText = "Saved on this device. "
                                     + "Will be sent when you're back online.";
                        WarningText = logsWarning ?? string.Empty;
                        State = ReportFormState.Queued;
                        break;
                    // Any outcome other than Sent or Queued lands here. The inputs are left intact
                    // so the user can edit and resend.
                    default: // rejected
                        ErrorText = result.Error ?? "Something went wrong on the server. Please try again later.";
                        State = ReportFormState.Editing;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the queue, ends back in Editing, so the form
                // is never left stuck in Sending.
                _logger?.LogWarning("[Support] report failed (" + ex.GetType().Name + ")");
                ErrorText = "Something went wrong on the server. Please try again later.";
                State = ReportFormState.Editing;
            }
        }

        /// <summary>
        /// Only the two async commands are re-queried; the other commands have no CanExecute
        /// condition.
        /// </summary>
        private void RaiseCan()
        {
            OnPropertyChanged(nameof(CanSend));
            (SendCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
            (AttachScreenshotCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Compares with T's default equality and reports whether the field changed.
        /// CallerMemberName makes the notification carry the calling property's name.
        /// </summary>
        private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }
}
