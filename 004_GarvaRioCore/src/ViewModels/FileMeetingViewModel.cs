using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Records;
using GarvaRio.Core.Services;

namespace GarvaRio.Core.ViewModels;

/// <summary>
/// Files a recorded meeting (by meeting id) or a chat's time window (by conversation id) into the
/// records vault: the filing location tree from the master data (<see cref="FilingTreeBuilder"/>,
/// filtered as the user types), a recommended location (<see cref="MeetingRecommendation"/>, by the
/// attendees and earlier filings, else by the server's AI when the plan has it), the sensitivity, the
/// existing filings and their live status, and linking the call or chat to an existing record.
/// </summary>
public sealed class FileMeetingViewModel : ViewModelBase
{
    private readonly MeetingFilingClient _filing;
    private readonly PortalApiService _portal;
    private readonly FeatureAccessService _features;
    private readonly IDispatcherService _dispatcher;
    private readonly ILoggerService _logger;
    /// <summary>
    /// Replaced by Stop, so each operation reads the token at its start. Work started before a Stop
    /// keeps its cancelled token.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private Guid? _meetingId;
    private string? _conversationId;
    private MasterDataDto? _data;
    private FilingLocationNode? _root;
    private FilingLocationNode? _selected;

    private string _meetingTitle = string.Empty;
    private string _errorText = string.Empty;
    private string _noStructureText = string.Empty;
    private string _recommendationReason = string.Empty;
    private bool _isAiThinking;
    private string _momCatchUpText = string.Empty;
    private bool _isChatThread;
    /// <summary>
    /// Chat mode default window: the last seven days up to today.
    /// </summary>
    private DateTime _fromDate = DateTime.Today.AddDays(-7);
    private DateTime _toDate = DateTime.Today;
    private RecordSensitivity _selectedSensitivity = RecordSensitivity.Internal;
    private string _locationFilter = string.Empty;
    private string _attachQuery = string.Empty;
    private string _attachedText = string.Empty;
    private bool _isAttaching;
    private bool _isFiling;

    public FileMeetingViewModel(MeetingFilingClient filing, PortalApiService portal, FeatureAccessService features,
        IDispatcherService dispatcher, ILoggerService logger)
    {
        _filing = filing;
        _portal = portal;
        _features = features;
        _dispatcher = dispatcher;
        _logger = logger;
        // Only a location that accepts filings can be the target, and never while a filing is in
        // flight.
        FileCommand = new AsyncRelayCommand(FileAsync, () => !_isFiling && _selected is { IsSelectableTarget: true });
        SelectLocationCommand = new RelayCommand<FilingLocationNode>(SelectLocation);
        SearchRecordsCommand = new AsyncRelayCommand(SearchRecordsAsync, () => CanAttach && !string.IsNullOrWhiteSpace(AttachQuery));
        AttachCommand = new AsyncRelayCommand<RecordSearchHitDto>(AttachAsync, _ => !IsAttaching);
    }

    public IAsyncRelayCommand FileCommand { get; }
    public IRelayCommand<FilingLocationNode> SelectLocationCommand { get; }
    public IAsyncRelayCommand SearchRecordsCommand { get; }
    public IAsyncRelayCommand<RecordSearchHitDto> AttachCommand { get; }

    /// <summary>The visible rows of the location tree: expanded branches, or every match of the filter.</summary>
    public ObservableCollection<FilingLocationNode> Locations { get; } = new();
    public ObservableCollection<MeetingFilingDto> Filings { get; } = new();
    public ObservableCollection<RecordSearchHitDto> AttachResults { get; } = new();
    public IReadOnlyList<RecordSensitivity> Sensitivities { get; } = Enum.GetValues<RecordSensitivity>();

    public string MeetingTitle { get => _meetingTitle; private set => Set(ref _meetingTitle, value); }

    public string ErrorText { get => _errorText; private set => Set(ref _errorText, value, nameof(HasError)); }
    public bool HasError => _errorText.Length > 0;

    public string NoStructureText { get => _noStructureText; private set => Set(ref _noStructureText, value, nameof(HasNoStructure)); }
    public bool HasNoStructure => _noStructureText.Length > 0;

    public string RecommendationReason { get => _recommendationReason; private set => Set(ref _recommendationReason, value, nameof(HasRecommendation)); }
    public bool HasRecommendation => _recommendationReason.Length > 0;

    public bool IsAiThinking { get => _isAiThinking; private set => Set(ref _isAiThinking, value); }

    public string MomCatchUpText { get => _momCatchUpText; private set => Set(ref _momCatchUpText, value, nameof(HasMomCatchUpText)); }
    public bool HasMomCatchUpText => _momCatchUpText.Length > 0;

    /// <summary>Chat mode: the From/To window is filed, not a recording.</summary>
    public bool IsChatThread { get => _isChatThread; private set => Set(ref _isChatThread, value); }

    /// <summary>
    /// Kept as whole dates. FileAsync makes To inclusive by adding a day.
    /// </summary>
    public DateTime FromDate { get => _fromDate; set => Set(ref _fromDate, value.Date); }
    public DateTime ToDate { get => _toDate; set => Set(ref _toDate, value.Date); }

    public RecordSensitivity SelectedSensitivity { get => _selectedSensitivity; set => Set(ref _selectedSensitivity, value); }

    /// <summary>Where the filing will land, or what is still to choose.</summary>
    public string DestinationLabel => _selected is { IsSelectableTarget: true } node
        ? "Files to: " + node.Path
        : "Choose a location to file to.";

    public string LocationFilter
    {
        get => _locationFilter;
        // Every keystroke rebuilds the visible rows.
        set { Set(ref _locationFilter, value ?? string.Empty); RebuildRows(); }
    }

    /// <summary>Linking to an existing record needs the records feature and a portal.</summary>
    public bool CanAttach => _features.CanFileMeetings;

    public string AttachQuery
    {
        get => _attachQuery;
        set { Set(ref _attachQuery, value ?? string.Empty); SearchRecordsCommand.NotifyCanExecuteChanged(); }
    }

    public string AttachedText { get => _attachedText; private set => Set(ref _attachedText, value, nameof(HasAttachedText)); }
    public bool HasAttachedText => _attachedText.Length > 0;

    public bool IsAttaching
    {
        get => _isAttaching;
        private set { Set(ref _isAttaching, value); AttachCommand.NotifyCanExecuteChanged(); }
    }

    /// <summary>Meeting mode: loads the locations, the meeting's filings and a recommendation.</summary>
    public async Task InitializeAsync(Guid meetingId, string meetingTitle)
    {
        _meetingId = meetingId;
        _conversationId = null;
        IsChatThread = false;
        MeetingTitle = meetingTitle;
        // Taken once, so a Stop during any await below ends this run.
        var ct = _cts.Token;
        var context = await LoadLocationsAsync(ct);
        // The filings are refreshed even when the locations failed to load.
        await RefreshStatusAsync();
        if (context is null || ct.IsCancellationRequested) return;

        // Minutes generated after the call was filed are added to the filed record now.
        if (Filings.Any(f => f.IsDone) && await _filing.AttachMomAsync(meetingId, ct) is > 0 and var added)
            MomCatchUpText = $"Added the minutes to the filed record ({added} file{(added == 1 ? "" : "s")}).";

        // Without hints there is no recommendation, and the tree stays without a preselection.
        var hints = await _filing.GetHintsAsync(meetingId, ct);
        if (hints is null || ct.IsCancellationRequested) return;
        var pick = MeetingRecommendation.Recommend(context.MasterData, hints.AttendeeEmails, hints.CallerEmail, context.Memory);
        // The AI is asked only when the attendee and memory rules found nothing and the plan
        // allows it.
        if (pick is null && _features.CanRecommendWithAi)
        {
            IsAiThinking = true;
            try
            {
                pick = MeetingRecommendation.TryParseAi(
                    await _filing.RecommendAiAsync(MeetingRecommendation.BuildAiPrompt(context.MasterData, hints), ct), context.MasterData);
            }
            finally
            {
                // Reset even when the AI call throws, so the indicator never sticks.
                IsAiThinking = false;
            }
        }
        // A Stop during the AI call drops the pick instead of writing to a closed sheet.
        if (pick is not null && !ct.IsCancellationRequested) Recommend(pick);
    }

    /// <summary>Chat mode: loads the locations and the chat's filings; the last week is the default window.</summary>
    public async Task InitializeForChatAsync(string conversationId, string title)
    {
        _conversationId = conversationId;
        _meetingId = null;
        IsChatThread = true;
        MeetingTitle = title;
        await LoadLocationsAsync(_cts.Token);
        await RefreshStatusAsync();
    }

    /// <summary>A filing's status changed on the server: reload the filings.</summary>
    public void OnFilingStatusChanged() => _ = RefreshStatusAsync();

    public async Task RefreshStatusAsync()
    {
        var ct = _cts.Token;
        // With neither id set, the list is cleared to empty.
        List<MeetingFilingDto> rows = _meetingId is { } id ? await _filing.GetStatusAsync(id, ct)
            : _conversationId is { } conversation ? await _filing.GetChatStatusAsync(conversation, ct)
            : new List<MeetingFilingDto>();
        // When cancelled, the list is left as it was.
        if (ct.IsCancellationRequested) return;
        _dispatcher.Invoke(() =>
        {
            Filings.Clear();
            foreach (var row in rows.OrderByDescending(r => r.CreatedUtc)) Filings.Add(row);
            // Runs in the same dispatcher call, so the marks always match the new rows.
            MarkFiled();
        });
    }

    /// <summary>The sheet closed: nothing in flight writes to it any more.</summary>
    public void Stop()
    {
        // Cancel comes before Dispose. The fresh source lets the sheet be opened again.
        _cts.Cancel();
        _cts.Dispose();
        _cts = new CancellationTokenSource();
    }

    private async Task<FilingContextDto?> LoadLocationsAsync(CancellationToken ct)
    {
        // Clears an error left over from an earlier load.
        ErrorText = string.Empty;
        var context = await _filing.GetContextAsync(ct);
        if (ct.IsCancellationRequested) return null;
        if (context is null)
        {
            ErrorText = "Couldn't load the filing locations — check the connection and try again.";
            return null;
        }
        _data = context.MasterData;
        // The tree still loads when there is no workspace to file into. This message explains it
        // using the master data's own word for workspace.
        NoStructureText = _data.Workspaces.Any(w => w.CanFile)
            ? string.Empty
            : $"There is no {_data.WorkspaceWord.ToLowerInvariant()} you can file into yet. Ask your records administrator for access.";
        // The root is a holder at depth 0 with no parent. It is never shown as a row.
        _root = new FilingLocationNode(FilingTreeBuilder.Build(_data, string.Empty, context.RecentLookups), 0, null!);
        // The areas show open, so the first choices are visible without a click.
        foreach (var area in _root.Children) area.IsExpanded = true;
        _root.IsExpanded = true;
        RebuildRows();
        return context;
    }

    private void Recommend(MeetingRecommendation.Result pick)
    {
        // A folder pick takes priority over its workspace.
        var target = pick.FolderId ?? pick.WorkspaceId;
        // A pick that is missing from the tree or does not accept filings is ignored, and no
        // reason is shown.
        var node = _root?.Flatten().FirstOrDefault(n => n.Id == target && n.Kind is "Workspace" or "Folder" && n.CanFile);
        if (node is null) return;
        RecommendationReason = "Suggested: " + pick.Reason;
        Select(node);
        node.ExpandAncestors();
        RebuildRows();
    }

    private void SelectLocation(FilingLocationNode? node)
    {
        if (node is null) return;
        // A branch that is not a target toggles on every click. A target branch toggles only when
        // clicked while already selected, so the first click just selects it.
        if (node.HasChildren && (!node.IsSelectableTarget || node == _selected))
            node.IsExpanded = !node.IsExpanded;
        if (node.IsSelectableTarget) Select(node);
        RebuildRows();
    }

    private void Select(FilingLocationNode node)
    {
        // Only one node carries IsSelected at a time.
        if (_selected is not null) _selected.IsSelected = false;
        _selected = node;
        node.IsSelected = true;
        OnPropertyChanged(nameof(DestinationLabel));
        FileCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Flattens the tree into rows: with a filter every matching location and its ancestors, else the expanded branches.</summary>
    private void RebuildRows()
    {
        if (_root is null) return;
        var filter = _locationFilter.Trim();
        IEnumerable<FilingLocationNode> rows;
        if (filter.Length > 0)
        {
            // The hidden root is never a match, and matching ignores case.
            var matches = _root.Flatten().Where(n => n != _root && n.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
            var keep = new HashSet<FilingLocationNode>(matches);
            // Ancestors are kept so each match shows under its path.
            foreach (var match in matches)
                for (var parent = match.Parent; parent is not null && parent != _root; parent = parent.Parent)
                    keep.Add(parent);
            // Walking the whole tree keeps rows in tree order rather than match order.
            rows = _root.Flatten().Where(keep.Contains);
        }
        else
        {
            // Skips the root itself.
            rows = Visible(_root).Skip(1);
        }
        // Built before the dispatcher call, so the tree is walked here and only once.
        var list = rows.ToList();
        _dispatcher.Invoke(() =>
        {
            Locations.Clear();
            foreach (var row in list) Locations.Add(row);
        });
    }

    private static IEnumerable<FilingLocationNode> Visible(FilingLocationNode node)
    {
        yield return node;
        if (!node.IsExpanded) yield break;
        foreach (var child in node.Children)
            foreach (var row in Visible(child))
                yield return row;
    }

    /// <summary>Marks the locations the call or chat is already filed to (and not failed there).</summary>
    private void MarkFiled()
    {
        if (_root is null) return;
        // Failed filings don't count. A folder filing marks the folder, and a workspace filing
        // marks the workspace.
        var filed = Filings.Where(f => !f.IsFailed).Select(f => f.FolderId ?? f.WorkspaceId).ToHashSet();
        foreach (var node in _root.Flatten())
            node.IsAlreadyFiled = node.Kind is "Workspace" or "Folder" && node.Id is { } id && filed.Contains(id);
        OnPropertyChanged(nameof(DestinationLabel));
        FileCommand.NotifyCanExecuteChanged();
    }

    private async Task FileAsync()
    {
        if (_selected is not { IsSelectableTarget: true, WorkspaceId: { } workspaceId } node) return;
        // A workspace target is filed with no folder.
        Guid? folderId = node.Kind == "Folder" ? node.Id : null;
        // Sensitivity is sent as the enum member's name.
        var sensitivity = SelectedSensitivity.ToString();
        // Equal dates are allowed and mean one whole day.
        if (IsChatThread && ToDate < FromDate)
        {
            ErrorText = "The 'To' date is before the 'From' date.";
            return;
        }

        // Set before the first await, so a second click cannot file twice.
        _isFiling = true;
        FileCommand.NotifyCanExecuteChanged();
        ErrorText = string.Empty;
        try
        {
            var ct = _cts.Token;
            // From 3 May to 5 May sends local midnight of 3 May to local midnight of 6 May, both
            // in UTC, so the To day is included.
            var (filing, error) = _meetingId is { } meetingId
                ? await _filing.FileAsync(meetingId, workspaceId, folderId, null, sensitivity, ct)
                : await _filing.FileChatAsync(_conversationId!, FromDate.ToUniversalTime(), ToDate.AddDays(1).ToUniversalTime(),
                    workspaceId, folderId, null, sensitivity, ct);
            if (filing is null)
            {
                ErrorText = error ?? "Filing failed.";
                _logger.LogWarning("[Filing] refused: " + ErrorText);
                return;
            }
            _dispatcher.Invoke(() =>
            {
                // Newest first, matching the order RefreshStatusAsync sorts by.
                Filings.Insert(0, filing);
                MarkFiled();
            });
        }
        finally
        {
            _isFiling = false;
            FileCommand.NotifyCanExecuteChanged();
        }
    }

    private async Task SearchRecordsAsync()
    {
        var hits = await _portal.SearchRecordsAsync(AttachQuery.Trim(), _cts.Token);
        _dispatcher.Invoke(() =>
        {
            AttachResults.Clear();
            // A failed search (null) also clears the earlier hits.
            foreach (var hit in hits ?? new List<RecordSearchHitDto>()) AttachResults.Add(hit);
        });
        // Null means the search failed, and an empty list means nothing matched.
        AttachedText = hits is null ? "The search did not work — try again." : hits.Count == 0 ? "No records found." : string.Empty;
    }

    private async Task AttachAsync(RecordSearchHitDto? hit)
    {
        if (hit is null) return;
        IsAttaching = true;
        try
        {
            // Exactly one of the meeting and conversation ids is set. The other is sent as null.
            AttachedText = await _portal.LinkRecordAsync(hit.RecordId, _meetingId, _conversationId, _cts.Token)
                ? "Linked to " + hit.Display + "."
                : "Couldn't link to that record — try again.";
        }
        finally
        {
            IsAttaching = false;
        }
    }

    private void Set<T>(ref T field, T value, string? alsoChanged = null, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Equal values raise nothing, neither this property nor alsoChanged.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
        if (alsoChanged is not null) OnPropertyChanged(alsoChanged);
    }
}
