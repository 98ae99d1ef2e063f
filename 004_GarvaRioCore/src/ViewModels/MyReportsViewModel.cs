using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Support;

namespace GarvaRio.Core.ViewModels;

/// <summary>
/// "My reports" — every problem report or question this user has sent,
/// newest first, plus the detail of one when it is opened:
/// its status and the conversation so far, with a box to
/// reply back and a button to attach a file.
///
/// No listener of its own — the window re-syncs the list on every open.
///
/// <para>
/// <see cref="NotFoundMessage"/> is shown on every path that cannot show
/// this user a ticket, so a report belonging to someone else and one that
/// does not exist look the same on screen.
/// </para>
/// </summary>
public sealed class MyReportsViewModel : ViewModelBase
{
    /// <summary>Shown when this user has no reports at all.</summary>
    public const string EmptyMessage = "You haven't sent any reports yet.";

    /// <summary>
    /// Shown both when opening a report that belongs to another user and
    /// when the report does not exist — the two are deliberately
    /// indistinguishable on screen.
    /// </summary>
    public const string NotFoundMessage = "This report could not be found.";

    /// <summary>
    /// The longest reply that can be sent — a reply too long keeps the send
    /// button disabled while it is still being typed.
    /// </summary>
    public const int ReplyMax = 5000;

    private readonly SupportClient _client;
    private readonly ISupportAttachmentSource? _attachments;
    private readonly ILoggerService? _logger;
    private bool _isLoading;
    private bool _loaded;
    private SupportTicketDetail? _selected;
    private bool _isBusy;
    private string _errorText = string.Empty;
    private string _detailError = string.Empty;
    private string _notice = string.Empty;
    private string _replyText = string.Empty;

    public MyReportsViewModel(
        SupportClient client,
        ISupportAttachmentSource? attachments = null,
        ILoggerService? logger = null)
    {
        _client = client;
        _attachments = attachments;
        _logger = logger;
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
        OpenCommand = new AsyncRelayCommand<SupportTicketSummary>(
            t => t is null ? Task.CompletedTask : OpenAsync(t.Id));
        // Clearing Selected also empties Events and closes the detail.
        BackCommand = new RelayCommand(() => Selected = null);
        SendReplyCommand = new AsyncRelayCommand(SendReplyAsync, () => CanReply);
        AddFileCommand = new AsyncRelayCommand(AddFileAsync, () => CanAddFile && !IsBusy);
    }

    /// <summary>Newest report first.</summary>
    public ObservableCollection<SupportTicketSummary> Items { get; } = new();

    /// <summary>The currently open report's event trail, oldest first.</summary>
    public ObservableCollection<SupportTicketEvent> Events { get; } = new();

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (Set(ref _isLoading, value))
            {
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    /// <summary>
    /// Deliberately <c>false</c> while <see cref="ErrorText"/> is set, or
    /// before the first load finishes — the window shows the empty-state
    /// message only when there is genuinely nothing to list.
    /// </summary>
    public bool IsEmpty => _loaded && !IsLoading && Items.Count == 0 && ErrorText.Length == 0;

    public string EmptyText => EmptyMessage;

    /// <summary>A friendly line, or empty when the last load was not an error.</summary>
    public string ErrorText
    {
        get => _errorText;
        private set
        {
            if (Set(ref _errorText, value))
            {
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    public bool HasError => ErrorText.Length > 0;

    /// <summary>Reloads the list. Safe to call as often as the window opens.</summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorText = string.Empty;
        try
        {
            SupportResult<SupportTicketList> result = await _client.GetMyTicketsAsync();
            if (!result.IsOk)
            {
                // This returns before Items.Clear, so a failed reload keeps showing the old list
                // under the error line.
                ErrorText = result.Outcome switch
                {
                    SupportOutcome.Offline => "Can't reach the server. Check the connection and try again.",
                    _ => result.Error ?? "Something went wrong on the server. Please try again later."
                };
                return;
            }

            Items.Clear();
            // A null list is treated as no reports. Sorting here gives newest first whatever order
            // the server sends.
            foreach (SupportTicketSummary item in (result.Value?.Items
                         ?? new List<SupportTicketSummary>()).OrderByDescending(i => i.CreatedAt))
            {
                Items.Add(item);
            }
        }
        finally
        {
            // Set in finally, so even a failed first load ends the «not loaded yet» state.
            _loaded = true;
            IsLoading = false;
            // Neither _loaded nor a change to Items raises IsEmpty, and IsLoading raises it only
            // on a change, so it is raised here explicitly.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>
    /// The open report's full detail, or <c>null</c> while none is open.
    /// Opening one that cannot be shown leaves this as it was and puts the
    /// reason in <see cref="DetailError"/>.
    /// </summary>
    public SupportTicketDetail? Selected
    {
        get => _selected;
        private set
        {
            // Assigning a value equal to the current one stops here, so Events is not rebuilt.
            if (!Set(ref _selected, value))
            {
                return;
            }

            // Events is rebuilt from scratch, oldest first whatever order the server sends, and
            // emptied when the detail closes.
            Events.Clear();
            if (value is not null)
            {
                foreach (SupportTicketEvent e in value.Events.OrderBy(e => e.At))
                {
                    Events.Add(e);
                }
            }

            OnPropertyChanged(nameof(IsDetailOpen));
            OnPropertyChanged(nameof(CanAddFile));
            OnPropertyChanged(nameof(DetailStatus));
            RaiseCan();
        }
    }

    public bool IsDetailOpen => Selected is not null;

    /// <summary>The open report's status label, or empty while none is open.</summary>
    public string DetailStatus => Selected?.StatusLabel ?? string.Empty;

    /// <summary>True while a detail request, send or attach is in flight.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
            {
                RaiseCan();
            }
        }
    }

    /// <summary>A friendly line for the last detail request/send/attach, or empty.</summary>
    public string DetailError
    {
        get => _detailError;
        private set
        {
            if (Set(ref _detailError, value))
            {
                OnPropertyChanged(nameof(HasDetailError));
            }
        }
    }

    public bool HasDetailError => DetailError.Length > 0;

    /// <summary>
    /// A short confirmation line for a just-finished action (a reply or a
    /// file), cleared at the start of every action — reopening the same
    /// detail never shows a stale confirmation from a previous action.
    /// </summary>
    public string Notice
    {
        get => _notice;
        private set => Set(ref _notice, value);
    }

    /// <summary>
    /// Loads one report into <see cref="Selected"/>, or reports why it cannot
    /// be shown — a non-owner's ticket and a non-existent one both surface as
    /// the same <see cref="NotFoundMessage"/>.
    /// </summary>
    public async Task OpenAsync(Guid ticketId)
    {
        IsBusy = true;
        DetailError = string.Empty;
        Notice = string.Empty;
        try
        {
            SupportResult<SupportTicketDetail> result = await _client.GetTicketAsync(ticketId);
            // A success with no value is handled as a failure, mapped by its Outcome.
            if (!result.IsOk || result.Value is null)
            {
                DetailError = result.Outcome switch
                {
                    SupportOutcome.Offline => "Can't reach the server. Check the connection and try again.",
                    SupportOutcome.NotAvailable => NotFoundMessage,
                    _ => result.Error ?? "Something went wrong on the server. Please try again later."
                };
                return;
            }

            // This is reached only on success, so a failed open leaves the previous detail in
            // place.
            Selected = result.Value;

            // Opening the detail is how the user sees a new reply, so the
            // list row's "New reply" hint goes.
            SupportTicketSummary? listed = Items.FirstOrDefault(i => i.Id == ticketId);
            if (listed is not null)
            {
                listed.HasNewReply = false;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ------------------------------------------------------------------
    // Reply
    // ------------------------------------------------------------------

    public string ReplyText
    {
        get => _replyText;
        set
        {
            // Null becomes empty, so Trim in CanReply never meets null.
            if (Set(ref _replyText, value ?? string.Empty))
            {
                RaiseCan();
            }
        }
    }

    /// <summary>
    /// Open on every status except closed and won't-do. The server is still
    /// what decides, and its refusal is shown as-is if this ever lets one
    /// through.
    /// </summary>
    public bool IsReplyOpen =>
        Selected is not null
        && Selected.Status is not ("closed" or "wontDo");

    /// <summary>
    /// IsReplyOpen, a non-blank reply within <see cref="ReplyMax"/>, and
    /// nothing already in flight.
    /// </summary>
    public bool CanReply
    {
        get
        {
            // Busy blocks replying, so a second send cannot start while one is in flight.
            if (!IsReplyOpen || IsBusy)
            {
                return false;
            }

            // Only the trimmed length counts: 5003 characters with 3 trailing spaces passes at
            // 5000, and all-blank text is 0 and refused.
            int length = ReplyText.Trim().Length;
            return length > 0 && length <= ReplyMax;
        }
    }

    /// <summary>
    /// Sends the reply. Refuses without sending when there is
    /// nothing selected, nothing to send, or it is already in flight.
    /// </summary>
    public async Task SendReplyAsync()
    {
        // Checked again because the method is public and can be called without going through the
        // command.
        if (!CanReply || Selected is null)
        {
            return;
        }

        // The id is captured before the await, because Back can clear Selected while the request
        // is in flight.
        Guid ticketId = Selected.Id;
        IsBusy = true;
        DetailError = string.Empty;
        Notice = string.Empty;
        try
        {
            SupportResult<bool> result = await _client.ReplyAsync(ticketId, ReplyText.Trim());
            if (!result.IsOk)
            {
                DetailError = result.Outcome switch
                {
                    SupportOutcome.Offline
                        => "Can't reach the server. Your reply was not sent — please try again.",
                    SupportOutcome.NotAvailable => NotFoundMessage,
                    _ => result.Error ?? "Something went wrong on the server. Please try again later."
                };
                return;
            }

            // Cleared only on success, so a reply that failed stays in the box to try again.
            ReplyText = string.Empty;
        }
        finally
        {
            // Released before OpenAsync, which sets and clears IsBusy itself.
            IsBusy = false;
        }

        await OpenAsync(ticketId);
        // Set after OpenAsync because OpenAsync clears Notice at its start. If that reload fails,
        // this still shows next to DetailError.
        Notice = "Reply sent.";
    }

    // ------------------------------------------------------------------
    // Attach (label "file")
    // ------------------------------------------------------------------

    /// <summary>
    /// On needInfo, or on new within one hour of the report being created —
    /// and only when a <see cref="ISupportAttachmentSource"/> was wired up.
    /// </summary>
    public bool CanAddFile
    {
        get
        {
            if (_attachments is null || Selected is null)
            {
                return false;
            }

            // The window is measured in UTC: a report created at 10:00 takes files until just
            // before 11:00. Nothing raises CanAddFile when the hour runs out, so AddFileAsync
            // checks again.
            return Selected.Status == "needInfo"
                || (Selected.Status == "new"
                    && DateTimeOffset.UtcNow - Selected.CreatedAt < TimeSpan.FromHours(1));
        }
    }

    /// <summary>
    /// Picks a file and posts it as an attachment labelled "file".
    /// A failure while picking is caught here as its own friendly
    /// line, never a raw exception.
    /// </summary>
    public async Task AddFileAsync()
    {
        if (!CanAddFile || Selected is null || _attachments is null)
        {
            return;
        }

        Guid ticketId = Selected.Id;
        DetailError = string.Empty;
        Notice = string.Empty;

        SupportFile? file;
        try
        {
            file = await _attachments.PickFileAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning($"[Support] file pick failed ({ex.GetType().Name})");
            DetailError = "The file could not be opened.";
            return;
        }

        // A cancelled pick returns quietly with no message.
        if (file is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            SupportResult<SupportAttachmentInfo> result = await _client.AddAttachmentAsync(
                ticketId,
                "file",
                file.Content,
                file.FileName,
                file.ContentType);

            if (!result.IsOk)
            {
                DetailError = result.Outcome switch
                {
                    SupportOutcome.Offline
                        => "Can't reach the server. The file was not added — please try again.",
                    SupportOutcome.NotAvailable => NotFoundMessage,
                    _ => result.Error ?? "Something went wrong on the server. Please try again later."
                };
                return;
            }
        }
        finally
        {
            IsBusy = false;
        }

        await OpenAsync(ticketId);
        Notice = "File added.";
    }

    // ------------------------------------------------------------------
    // Commands
    // ------------------------------------------------------------------

    public ICommand RefreshCommand { get; }

    public ICommand OpenCommand { get; }

    public ICommand BackCommand { get; }

    public ICommand SendReplyCommand { get; }

    public ICommand AddFileCommand { get; }

    /// <summary>
    /// The commands are exposed as ICommand, so the cast is what reaches NotifyCanExecuteChanged.
    /// </summary>
    private void RaiseCan()
    {
        OnPropertyChanged(nameof(IsReplyOpen));
        OnPropertyChanged(nameof(CanReply));
        OnPropertyChanged(nameof(CanAddFile));
        (SendReplyCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
        (AddFileCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The property name comes from the caller. The return value tells callers whether to raise
    /// dependent properties.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
