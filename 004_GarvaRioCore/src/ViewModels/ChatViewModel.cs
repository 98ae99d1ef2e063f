using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarvaRio.Core.Interfaces;
using Serilog;
using Telnotor.Common.Helpers;
using Telnotor.Common.Models;
using Telnotor.Common.enums;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using GarvaRio.Core.Services;
using System.IO;
using System.Text.RegularExpressions;

namespace GarvaRio.Core.ViewModels;

public partial class ChatViewModel : ViewModelBase
{
    /// <summary>
    /// Recording, playback and the new-message sound; its four progress events are subscribed in
    /// the constructor and feed RecordingDuration and the bubble of the message being played.
    /// </summary>
    private readonly IAudioService _audioService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Hub-backed chat service: the source of every push handled here and the target of every send,
    /// edit, pin, mute, schedule and history call.
    /// </summary>
    private readonly IChatService _chatService;
    private readonly ICallService _callService;
    /// <summary>
    /// Hub events, timers and async continuations reach the bound collections and properties
    /// through this dispatcher's Invoke, so the view only ever sees changes made on its own thread.
    /// </summary>
    private readonly IDispatcherService _dispatcher;
    private readonly IFileService _fileService;
    private readonly IUserSession _userSession;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Local cache of messages, users, presence and group members. Sends write here before asking
    /// the server, so a message survives a crash, and chat loads read here first, so a chat opens
    /// without waiting for the network.
    /// </summary>
    private readonly ILocalDatabaseService _localDb;
    private readonly IConnectivityService _connectivity;
    /// <summary>
    /// Used only by LogoutAsync, to ask the identity server to revoke the refresh token.
    /// </summary>
    private readonly Telnotor.Identity.Client.TelnotorAuthClient _authClient;
    private readonly IAppLifecycleService _appLifecycle;
    private readonly PhotoCacheService _photoCache;
    /// <summary>
    /// Durable queue of sends not yet acknowledged; an entry leaves it only after the hub call
    /// returns or the server refuses the message permanently.
    /// </summary>
    private readonly IOutboxStore _outbox;

    /// <summary>
    /// Built once per sign-in by the container, after the session holds the user: every
    /// parameter is registered by both apps. Wires the commands and the service events, then
    /// starts the hub connection and the first load.
    /// </summary>
    public ChatViewModel(
        IAudioService audioService,
        INotificationService notificationService,
        IChatService chatService,
        ICallService callService,
        IDispatcherService dispatcher,
        IFileService fileService,
        IUserSession userSession,
        IDialogService dialogService,
        ILocalDatabaseService localDb,
        IConnectivityService connectivity,
        Telnotor.Identity.Client.TelnotorAuthClient authClient,
        IAppLifecycleService appLifecycle,
        PhotoCacheService photoCache,
        IOutboxStore outbox,
        FeatureAccessService features,
        ILocalDataEraser localDataEraser,
        GarvaRio.Core.Updates.UpdateBannerViewModel updateBar)
    {
        // Every field is assigned before any event handler is attached further down, so no handler
        // can run against a field that is still null.
        _audioService = audioService;
        _notificationService = notificationService;
        _chatService = chatService;
        _callService = callService;
        _dispatcher = dispatcher;
        _fileService = fileService;
        _userSession = userSession;
        _dialogService = dialogService;
        _localDb = localDb;
        _connectivity = connectivity;
        _authClient = authClient;
        _appLifecycle = appLifecycle;
        _photoCache = photoCache;
        _outbox = outbox;
        _features = features;
        _localDataEraser = localDataEraser;
        UpdateBar = updateBar;
        // Neither app registers these two; each wraps this chat service for this view model.
        _pollEvents = new PollEventService(chatService, userSession, dispatcher);
        _muteService = new ConversationMuteService(chatService);

        // The first collection is hooked here; the CurrentMessages setter swaps the hook later.
        _currentMessages.CollectionChanged += OnCurrentMessagesCollectionChanged;

        // Composer. The CanExecute of these follows the session rights; OnAccessChanged re-queries them.
        SendMessageCommand = new AsyncRelayCommand<object?>(SendMessageAsync, CanSendMessage);
        ShowEmojiPickerCommand = new RelayCommand<object?>(ShowEmojiPicker);
        // AttachFileFromCommand ignores the parameter and starts the fire-and-forget picker flow;
        // CanAttachFile follows the session's upload right.
        AttachFileCommand = new RelayCommand<object?>(AttachFileFromCommand, CanAttachFile);
        RemoveAttachmentCommand = new RelayCommand<object?>(RemoveAttachment);
        CancelActionCommand = new RelayCommand<object?>(CancelAction);

        // Chat list and groups.
        CreateGroupCommand = new RelayCommand<object?>(CreateGroup, CanCreateGroup);
        // Removes the row from the in-memory lists only; no server or local database call is made
        // for it.
        DeleteChatCommand = new RelayCommand<ChatUser?>(DeleteChat);
        ClearChatCommand = new AsyncRelayCommand<ChatUser?>(ClearChatAsync);
        // A null parameter counts as "All". Any string SetFilterType does not know also ends with
        // no filters at all, because it resets every filter before its switch, and the switch has
        // no default.
        ApplyFilterCommand = new RelayCommand<string?>(filter => SetFilterType(filter ?? "All"));
        ToggleInfoCommand = new RelayCommand<object?>(ToggleInfo);
        AddMemberCommand = new RelayCommand<object?>(AddMember, CanAddMember);
        RemoveMemberCommand = new RelayCommand<ChatUser?>(RemoveMember, CanRemoveMember);
        FileChatCommand = new RelayCommand<ChatUser?>(FileChat);

        // Mutes. A null parameter means the open chat.
        MuteFor1HourCommand = new AsyncRelayCommand<ChatUser?>(MuteFor1HourAsync);
        MuteFor8HoursCommand = new AsyncRelayCommand<ChatUser?>(MuteFor8HoursAsync);
        MuteFor1WeekCommand = new AsyncRelayCommand<ChatUser?>(MuteFor1WeekAsync);
        // A null duration means the mute has no end time and lasts until the user unmutes.
        MuteUntilUnmutedCommand = new AsyncRelayCommand<ChatUser?>(MuteUntilUnmutedAsync);
        UnmuteCommand = new AsyncRelayCommand<ChatUser?>(UnmuteChatAsync);

        // Poll and event cards.
        VotePollCommand = new AsyncRelayCommand<PollOptionView?>(VotePollAsync, CanVotePoll);
        ClosePollCommand = new AsyncRelayCommand<ChatMessage?>(ClosePollAsync);
        // The three event responses differ only in the EventResponseKind they pass to
        // RespondEventAsync.
        EventGoingCommand = new AsyncRelayCommand<ChatMessage?>(RespondGoingAsync);
        EventMaybeCommand = new AsyncRelayCommand<ChatMessage?>(RespondMaybeAsync);
        EventNotGoingCommand = new AsyncRelayCommand<ChatMessage?>(RespondNotGoingAsync);
        CancelEventCommand = new AsyncRelayCommand<ChatMessage?>(CancelEventAsync);

        // Message actions.
        ToggleFullMessageCommand = new RelayCommand<ChatMessage?>(ToggleFullMessage);
        ReplyCommand = new RelayCommand<ChatMessage?>(Reply);
        ShowMessageInfoCommand = new RelayCommand<ChatMessage?>(ShowMessageInfo);
        EditCommand = new RelayCommand<ChatMessage?>(Edit);
        // In a read-only session delete is disabled together with sending, because
        // CanDeleteMessage reads CanSendMessages.
        DeleteMessageCommand = new AsyncRelayCommand<ChatMessage?>(DeleteMessageAsync, CanDeleteMessage);
        // ReactCommand takes the message and emoji from the picker; ReactToChipCommand takes an
        // existing reaction chip and toggles that same emoji on its message.
        ReactCommand = new AsyncRelayCommand<ReactionCommandArgs?>(ReactAsync, CanReact);
        ReactToChipCommand = new AsyncRelayCommand<ReactionGroup?>(ReactToChipAsync, CanReactToChip);
        // Has no CanExecute; ForwardAsync checks CanForward itself and returns quietly for
        // messages that cannot be forwarded.
        ForwardCommand = new AsyncRelayCommand<ChatMessage?>(ForwardAsync);
        GoToMessageCommand = new RelayCommand<ChatMessage?>(GoToMessage);

        // Voice notes and files.
        StartRecordingCommand = new RelayCommand(StartRecording);
        // Stopping a recording sends it at once, through the normal SendMessageAsync path with the
        // WAV file attached.
        StopRecordingCommand = new AsyncRelayCommand(StopAndSendRecordingAsync);
        CancelRecordingCommand = new AsyncRelayCommand(CancelRecordingAsync);
        PlayAudioCommand = new AsyncRelayCommand<ChatMessage?>(PlayAudioAsync);
        OpenFileCommand = new AsyncRelayCommand<ChatMessage?>(OpenFileAsync);

        // Pins.
        TogglePinCommand = new AsyncRelayCommand<ChatMessage?>(TogglePinAsync);
        // Cycles the pinned strip; the index wraps so the strip never runs off the end.
        NextPinCommand = new RelayCommand(NextPin);
        OpenPinCommand = new RelayCommand(OpenCurrentPin);
        UnpinCurrentCommand = new AsyncRelayCommand(UnpinCurrentAsync);

        // Profile and status.
        ChangeProfilePictureCommand = new RelayCommand<object?>(ChangeProfilePicture);
        // The parameter is a UserStatus value bound from AvailableStatuses.
        ChangeStatusCommand = new AsyncRelayCommand<UserStatus>(ChangeStatusAsync);
        SetStatusMessageCommand = new AsyncRelayCommand(SetStatusMessageAsync);
        ClearStatusMessageCommand = new AsyncRelayCommand(ClearStatusMessageAsync);
        // Logging out ends in a process restart, not in navigation back to a login page.
        LogoutCommand = new AsyncRelayCommand(LogoutAsync);

        // Hub pushes. Every handler marshals to the dispatcher itself.
        _chatService.MessageReceived += OnMessageReceived;
        _chatService.GroupMessageReceived += OnGroupMessageReceived;
        _chatService.UserStatusChanged += OnUserStatusChanged;
        _chatService.StatusMessageChanged += OnStatusMessageChanged;
        _chatService.GroupCreated += OnGroupCreated;
        _chatService.MemberAdded += OnMemberAdded;
        _chatService.MemberRemoved += OnMemberRemoved;
        _chatService.MessageDeleted += OnMessageDeleted;
        _chatService.MessageEdited += OnMessageEdited;
        _chatService.MessageReactionsChanged += OnMessageReactionsChanged;
        _chatService.ConversationRead += OnConversationRead;
        _chatService.PinsChanged += OnPinsChanged;
        _chatService.ProfilePictureUpdated += OnProfilePictureUpdated;
        // One of two handlers on Reconnected; InitScheduledAndSaved adds a second that refreshes
        // the scheduled strip, saved messages and retention.
        _chatService.Reconnected += OnChatReconnected;

        // Connectivity changes only flip IsOnline for the banner; they do not reconnect the hub
        // themselves.
        _connectivity.ConnectivityChanged += OnConnectivityChanged;
        // The mute service raises Changed after it loads or changes; ApplyMutes then stamps mute
        // state on the rows.
        _muteService.Changed += OnMutesChanged;
        _features.FeaturesChanged += OnFeaturesChanged;
        // Session rights can change while the app runs, for example when the subscription lapses;
        // OnAccessChanged re-queries the gated commands.
        _userSession.AccessChanged += OnAccessChanged;

        // Audio events arrive from the audio service's threads; each handler marshals its UI
        // change to the dispatcher.
        _audioService.RecordingProgressChanged += OnRecordingTimeChanged;
        _audioService.PlaybackProgressChanged += OnPlaybackPositionChanged;
        _audioService.PlaybackDurationAvailable += OnPlaybackDurationChanged;
        _audioService.PlaybackStopped += OnPlaybackEnded;

        // Scheduled and saved messages, then the connection and the first load: cached contacts
        // first, then the hub.
        InitScheduledAndSaved();
        // Fire-and-forget; the method catches and logs its own exceptions, so nothing unobserved
        // escapes the constructor.
        _ = InitializeConnectionAndUsersAsync();
    }

    /// <summary>
    /// The voice message whose bubble receives playback progress; PlayAudioAsync sets it, and it is
    /// cleared when playback ends or fails.
    /// </summary>
    private ChatMessage? _currentlyPlayingMessage;
    /// <summary>
    /// Incremented by each LoadConversationAsync. A load whose captured number no longer matches
    /// stops applying results. Example: open chat A (version 1), then chat B (version 2) before A's
    /// history returns; A's continuation sees 2 ≠ 1 and drops its messages.
    /// </summary>
    private int _conversationLoadVersion;
    /// <summary>
    /// Info panel state; GoToMessage closes it, and so does being removed from the open group.
    /// </summary>
    private bool _isInfoOpen;
    public bool IsInfoOpen
    {
        get => _isInfoOpen;
        set { _isInfoOpen = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Set by the window. While false, messages for the open chat count as unread and raise
    /// notifications instead of being appended.
    /// </summary>
    public bool IsWindowVisible { get; set; } = true;
    /// <summary>
    /// Starts true; set false when the hub connect fails, and then follows connectivity reports.
    /// </summary>
    private bool _isOnline = true;
    public bool IsOnline
    {
        get => _isOnline;
        private set
        {
            // Repeated reports of the same state raise no property changes for IsOnline or
            // IsOffline.
            if (_isOnline == value) return;
            _isOnline = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsOffline));
        }
    }
    public bool IsOffline => !IsOnline;

    /// <summary>
    /// Every chat the user has (contacts, groups, channels) in display order; ApplyFilter rebuilds
    /// FilteredChats from it whenever the search box is empty.
    /// </summary>
    private List<ChatUser> _allChats = new();
    /// <summary>
    /// Every known user except the signed-in one, filled from GetAllUsersAsync. While search text
    /// is present ApplyFilter searches this list instead of _allChats, so people without an
    /// existing chat can be found.
    /// </summary>
    private List<ChatUser> _allUsersForSearch = new();
    public ObservableCollection<ChatUser> FilteredChats { get; set; } = new();
    /// <summary>
    /// Members shown in the info panel; ApplyMembers always puts a synthetic "You" row first.
    /// </summary>
    public ObservableCollection<ChatUser> GroupMembers { get; set; } = new();
    public ObservableCollection<ChatMessage> SharedFiles { get; set; } = new();
    /// <summary>
    /// Links found in the loaded messages of the open chat, without duplicates when case is
    /// ignored; see ApplySharedMedia.
    /// </summary>
    public ObservableCollection<string> SharedLinks { get; set; } = new();

    /// <summary>
    /// Carries the id of the message to bring into view; the window does the scrolling.
    /// </summary>
    public event EventHandler<Guid>? ScrollToMessageRequested;

    private string? _searchText = "";
    public string? SearchText
    {
        get => _searchText;
        set
        {
            _searchText = value;
            OnPropertyChanged();
            // Each change of the text, each keystroke included, rebuilds FilteredChats.
            ApplyFilter();
        }
    }
    /// <summary>
    /// SetFilterType sets these three together, and at most one of them is active at a time.
    /// </summary>
    private UserStatus? _statusFilter = null;
    private bool _showUnreadOnly = false;
    private bool _showGroupsOnly = false;

    private ObservableCollection<ChatMessage> _currentMessages = new();
    public ObservableCollection<ChatMessage> CurrentMessages
    {
        get => _currentMessages;
        set
        {
            // The old collection is unhooked first, so a replaced collection no longer stamps
            // headers or recomputes collapse.
            _currentMessages.CollectionChanged -= OnCurrentMessagesCollectionChanged;
            // A null assignment becomes an empty collection, so the getter never returns null.
            _currentMessages = value ?? new ObservableCollection<ChatMessage>();
            _currentMessages.CollectionChanged += OnCurrentMessagesCollectionChanged;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Runs for every add, insert, replace and remove. On Clear, NewItems is null, so only the
    /// collapse update runs.
    /// </summary>
    private void OnCurrentMessagesCollectionChanged(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Each added message gets its date header from the message just before it at the moment it
        // arrives.
        if (e.NewItems != null)
            foreach (ChatMessage added in e.NewItems)
                AssignDateHeaderIfNeeded(added);

        // Poll and event messages get their live card views attached as they enter the list.
        if (e.NewItems != null)
            _pollEvents?.Attach(e.NewItems.OfType<ChatMessage>());

        // Collapse state is recomputed over the whole list after every change, because a long
        // message's collapse can depend on its neighbours.
        GarvaRio.Core.Formatting.LongMessage.UpdateCollapse(_currentMessages);
    }

    /// <summary>
    /// A message shows a date header when it is first in the list, or when its local calendar day
    /// differs from the previous message's. Example: previous at 23:50 local on one day, this one
    /// at 00:05 the next day gives a header; two messages on the same day give null.
    /// </summary>
    private void AssignDateHeaderIfNeeded(ChatMessage message)
    {
        int index = _currentMessages.IndexOf(message);
        // A message that is no longer in the list when the event is handled is skipped.
        if (index < 0) return;
        // The timestamp is treated as UTC whatever Kind it carries, then turned into a local date,
        // so two bubbles compare on the same day the user sees.
        DateTime day = DateTime.SpecifyKind(message.Timestamp, DateTimeKind.Utc).ToLocalTime().Date;
        DateTime? earlier = index > 0
            ? DateTime.SpecifyKind(_currentMessages[index - 1].Timestamp, DateTimeKind.Utc).ToLocalTime().Date
            : null;
        message.DateHeaderText = earlier != day ? ChatDateHeaderFormatter.Format(message.Timestamp) : null;
    }
    private ChatUser? _selectedChatUser;
    /// <summary>
    /// Setting this opens a chat. It resets the read watermark and pending mentions, clears the
    /// unread badge and mention flag, makes sure the chat is in the list, clears the search, then
    /// starts the history load and the details refresh. Setting null clears only the state above
    /// it.
    /// </summary>
    public ChatUser? SelectedChatUser
    {
        get => _selectedChatUser;
        set
        {
            _selectedChatUser = value;
            // A new conversation has no watermark yet; stale state must not
            // grey out its first messages.
            _othersReadWatermarkUtc = DateTime.MinValue;
            OnPropertyChanged();
            // Posting rights belong to the open chat, so the composer's enabled state changes with
            // the selection.
            OnPropertyChanged(nameof(CanPostHere));
            OnPropertyChanged(nameof(CannotPostHere));
            // Type "@name" for one chat, then switch away and send — the mention
            // must never leak into the other chat.
            _pendingMentions.Clear();
            if (_selectedChatUser != null)
            {
                // Opening a chat counts as reading it locally; the server is told separately
                // through MarkCurrentConversationReadAsync.
                _selectedChatUser.UnreadCount = 0;
                _selectedChatUser.HasUnreadMention = false;
                // A chat opened from search results may not be in _allChats yet. It is put at the
                // top so later lookups by id, for unread counts, photos and mutes, find it.
                if (!_allChats.Any(c => c.StringId == _selectedChatUser.StringId))
                {
                    _allChats.Insert(0, _selectedChatUser);
                }
                // The field is cleared without going through the SearchText setter, so ApplyFilter
                // is called here to bring the normal list back.
                if (!string.IsNullOrEmpty(_searchText))
                {
                    _searchText = string.Empty;
                    OnPropertyChanged(nameof(SearchText));
                    ApplyFilter();
                }
                // Not awaited: the load runs in the background, and its version check drops
                // results once another chat is opened.
                LoadConversationAsync(_selectedChatUser.StringId, _selectedChatUser.IsGroup);
                // Async void; its ReferenceEquals checks drop member and media results that arrive
                // after the user has moved to another chat.
                RefreshGroupDetails();
            }
        }
    }
    private string? _messageText;
    public string? MessageText
    {
        get => _messageText;
        set
        {
            // Null is stored as an empty string, so the send path's whitespace checks see text,
            // not null.
            _messageText = value ?? string.Empty;
            OnPropertyChanged();
        }
    }
    private string? _attachedFilePath;
    public string? AttachedFilePath
    {
        get => _attachedFilePath;
        set
        {
            _attachedFilePath = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsFileAttached));
            OnPropertyChanged(nameof(AttachedFileName));
        }
    }

    /// <summary>
    /// For example a path ending in a folder and "report.pdf" gives "report.pdf"; with nothing
    /// attached it gives an empty string.
    /// </summary>
    public string AttachedFileName => !string.IsNullOrEmpty(AttachedFilePath) ? System.IO.Path.GetFileName(AttachedFilePath) : string.Empty;
    public bool IsFileAttached => !string.IsNullOrEmpty(AttachedFilePath);
    private ChatMessage? _messageToReplyTo;
    public ChatMessage? MessageToReplyTo 
    { 
        get => _messageToReplyTo; 
        set 
        { 
            _messageToReplyTo = value; 
            OnPropertyChanged(); 
            OnPropertyChanged(nameof(IsReplying)); 
        }
    }
    public bool IsReplying => MessageToReplyTo != null;
    
    /// <summary>
    /// While this is set, SendMessageAsync edits this message instead of sending a new one.
    /// </summary>
    private ChatMessage? _messageToEdit;
    public ChatMessage? MessageToEdit 
    { 
        get => _messageToEdit; 
        set 
        { 
            _messageToEdit = value; 
            OnPropertyChanged(); 
            OnPropertyChanged(nameof(IsEditing)); 
        }
    }
    public bool IsEditing => MessageToEdit != null;
    
    /// <summary>
    /// Path of the WAV file being recorded; it is cleared after the recording is sent or cancelled.
    /// </summary>
    private string? _currentAudioFilePath;
    private bool _isRecording = false;
    public bool IsRecording
    {
        get => _isRecording;
        set { _isRecording = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Shown as minutes and seconds, "mm:ss"; a null assignment falls back to "00:00".
    /// </summary>
    private string? _recordingDuration = "00:00";
    public string? RecordingDuration
    {
        get => _recordingDuration;
        set { _recordingDuration = value ?? "00:00"; OnPropertyChanged(); }
    }

    /// <summary>
    /// True while the subscription has expired: history stays readable, but new
    /// messages, calls, uploads and AI are refused at the service
    /// (<see cref="Services.ReadOnlyModeException"/>); this only drives the banner.
    /// </summary>
    public bool ShowReadOnlyBanner => _userSession.IsReadOnly;

    public GarvaRio.Core.Updates.UpdateBannerViewModel UpdateBar { get; }

    /// <summary>
    /// Empty when the session can still write. Otherwise it is the expiry sentence, plus the local
    /// read-only end date (day, short month, year) when the session has one.
    /// </summary>
    public string ReadOnlyBannerText
    {
        get
        {
            if (!_userSession.IsReadOnly) return string.Empty;

            string expiry = _userSession.ReadOnlyUntil is DateTimeOffset until
                ? $" History stays readable until {until.ToLocalTime():d MMM yyyy}."
                : string.Empty;

            return "Subscription expired — read-only mode." + expiry +
                   " Sending, calls, uploads and AI features are disabled.";
        }
    }

    /// <summary>
    /// These mirror the session. OnAccessChanged raises their change notifications when the
    /// session's rights move.
    /// </summary>
    public bool CanSendMessages => _userSession.CanSendMessages;
    public bool CanStartCalls => _userSession.CanStartCalls;
    public bool CanUploadFiles => _userSession.CanUploadFiles;

    /// <summary>
    /// Raises every right-dependent property and re-queries every command whose CanExecute reads
    /// the session. A new command gated on session rights has to be added to this list, or its
    /// enabled state stays as it was when first bound.
    /// </summary>
    private void OnAccessChanged()
    {
        _dispatcher.Invoke(() =>
        {
            OnPropertyChanged(nameof(ShowReadOnlyBanner));
            OnPropertyChanged(nameof(ReadOnlyBannerText));
            OnPropertyChanged(nameof(CanSendMessages));
            OnPropertyChanged(nameof(CanStartCalls));
            OnPropertyChanged(nameof(CanUploadFiles));
            SendMessageCommand.NotifyCanExecuteChanged();
            AttachFileCommand.NotifyCanExecuteChanged();
            CreateGroupCommand.NotifyCanExecuteChanged();
            AddMemberCommand.NotifyCanExecuteChanged();
            RemoveMemberCommand.NotifyCanExecuteChanged();
            DeleteMessageCommand.NotifyCanExecuteChanged();
            ReactCommand.NotifyCanExecuteChanged();
            ReactToChipCommand.NotifyCanExecuteChanged();
        });
    }

    public IRelayCommand SendMessageCommand { get; }
    public IRelayCommand ShowEmojiPickerCommand { get; }
    public IRelayCommand AttachFileCommand { get; }
    public IRelayCommand RemoveAttachmentCommand { get; }
    public IRelayCommand CreateGroupCommand { get; }
    public IRelayCommand DeleteChatCommand { get; }
    public IRelayCommand ClearChatCommand { get; }
    public IRelayCommand ToggleFullMessageCommand { get; }
    public IRelayCommand VotePollCommand { get; }
    public IRelayCommand ClosePollCommand { get; }
    public IRelayCommand EventGoingCommand { get; }
    public IRelayCommand EventMaybeCommand { get; }
    public IRelayCommand EventNotGoingCommand { get; }
    public IRelayCommand CancelEventCommand { get; }
    public IRelayCommand MuteFor1HourCommand { get; }
    public IRelayCommand MuteFor8HoursCommand { get; }
    public IRelayCommand MuteFor1WeekCommand { get; }
    public IRelayCommand MuteUntilUnmutedCommand { get; }
    public IRelayCommand UnmuteCommand { get; }
    public IRelayCommand FileChatCommand { get; }

    /// <summary>Open the Records document desk for this chat.</summary>
    public event Action<string, string>? RequestFileChat;

    /// <summary>
    /// Assigned in the constructor together with the other services; CanFileChat reads its Records
    /// mode.
    /// </summary>
    private readonly FeatureAccessService _features;

    /// <summary>
    /// True only when the Records feature is Enabled; OnFeaturesChanged raises it again when
    /// features change.
    /// </summary>
    public bool CanFileChat => _features?.Records == FeatureMode.Enabled;
    public IRelayCommand ApplyFilterCommand { get; }
    public IRelayCommand ToggleInfoCommand { get; }
    public IRelayCommand AddMemberCommand { get; }
    public IRelayCommand RemoveMemberCommand { get; }
    public IRelayCommand ReplyCommand { get; }
    /// <summary>
    /// Raised by ShowMessageInfo, and only for the user's own messages that are not deleted.
    /// </summary>
    public event Action<ChatMessage>? MessageInfoRequested;
    public IRelayCommand ShowMessageInfoCommand { get; }
    public IRelayCommand EditCommand { get; }
    public IRelayCommand DeleteMessageCommand { get; }
    public IRelayCommand CancelActionCommand { get; }
    public IRelayCommand ReactCommand { get; }
    public IRelayCommand ReactToChipCommand { get; }
    public IRelayCommand StartRecordingCommand { get; }
    public IRelayCommand StopRecordingCommand { get; }
    public IRelayCommand CancelRecordingCommand { get; }
    public IRelayCommand PlayAudioCommand { get; }
    public IRelayCommand OpenFileCommand { get; }
    public IRelayCommand GoToMessageCommand { get; }
    /// <summary>
    /// Typed as the async interface so callers can await the forward or check whether it is still
    /// running.
    /// </summary>
    public IAsyncRelayCommand<ChatMessage?> ForwardCommand { get; }
    public IAsyncRelayCommand<ChatMessage?> TogglePinCommand { get; }
    public IRelayCommand NextPinCommand { get; }
    public IRelayCommand OpenPinCommand { get; }
    public IAsyncRelayCommand UnpinCurrentCommand { get; }

    // Profile
    public IRelayCommand ChangeProfilePictureCommand { get; }
    private string? _currentUserProfilePicture;
    public string? CurrentUserProfilePicture
    {
        get => _currentUserProfilePicture;
        set { _currentUserProfilePicture = value; OnPropertyChanged(); }
    }
    
    /// <summary>
    /// Holds the path the photo cache returns for the signed-in user's picture; ApplyMembers copies
    /// it into the "You" row.
    /// </summary>
    private string? _currentUserFullProfilePictureUrl;
    public string? CurrentUserFullProfilePictureUrl
    {
        get => _currentUserFullProfilePictureUrl;
        set { _currentUserFullProfilePictureUrl = value; OnPropertyChanged(); }
    }

    private string? _currentUserDisplayName;
    /// <summary>
    /// Fallback order: a name set on this view model, then the session's display name, then the
    /// session's user id. Setting null stores an empty string, which falls back again.
    /// </summary>
    public string CurrentUserDisplayName
    {
        get
        {
            if (!string.IsNullOrEmpty(_currentUserDisplayName)) return _currentUserDisplayName!;
            return string.IsNullOrEmpty(_userSession.CurrentUserDisplayName)
                ? _userSession.CurrentUserId
                : _userSession.CurrentUserDisplayName!;
        }
        set { _currentUserDisplayName = value ?? string.Empty; OnPropertyChanged(); }
    }

    private UserStatus _currentUserStatus;
    public UserStatus CurrentUserStatus
    {
        get => _currentUserStatus;
        set 
        { 
            _currentUserStatus = value; 
            OnPropertyChanged(); 
            OnPropertyChanged(nameof(CurrentUserStatusText));
        }
    }

    /// <summary>
    /// Any status not listed reads as "Available".
    /// </summary>
    public string CurrentUserStatusText => CurrentUserStatus switch
    {
        UserStatus.Online => "Available",
        UserStatus.Busy => "Busy",
        UserStatus.DoNotDisturb => "Do Not Disturb",
        UserStatus.BeRightBack => "Be Right Back",
        UserStatus.Away => "Away",
        UserStatus.AppearOffline => "Appear Offline",
        UserStatus.Offline => "Offline",
        _ => "Available"
    };

    /// <summary>
    /// Offline is not offered; a user who wants to look offline picks AppearOffline.
    /// </summary>
    public List<UserStatus> AvailableStatuses { get; } = new()
    {
        UserStatus.Online,
        UserStatus.Busy,
        UserStatus.DoNotDisturb,
        UserStatus.BeRightBack,
        UserStatus.Away,
        UserStatus.AppearOffline
    };

    public IRelayCommand ChangeStatusCommand { get; }
    public IRelayCommand SetStatusMessageCommand { get; }
    public IRelayCommand ClearStatusMessageCommand { get; }
    public IAsyncRelayCommand LogoutCommand { get; }

    private string? _currentUserStatusMessage;
    public string? CurrentUserStatusMessage
    {
        get => _currentUserStatusMessage;
        set { _currentUserStatusMessage = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasStatusMessage)); }
    }
    public bool HasStatusMessage => !string.IsNullOrEmpty(CurrentUserStatusMessage);

    /// <summary>
    /// Stored in UTC; ScheduleStatusMessageExpiry compares it with DateTime.UtcNow.
    /// </summary>
    private DateTime? _currentUserStatusMessageExpiry;
    public DateTime? CurrentUserStatusMessageExpiry
    {
        get => _currentUserStatusMessageExpiry;
        set { _currentUserStatusMessageExpiry = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusMessageExpiryText)); }
    }

    /// <summary>
    /// The date uses a 12-hour clock, for example "Until Mar 05, 2025 09:30 PM" in the local zone.
    /// </summary>
    public string? StatusMessageExpiryText => CurrentUserStatusMessageExpiry.HasValue
        ? $"Until {CurrentUserStatusMessageExpiry.Value.ToLocalTime():MMM dd, yyyy hh:mm tt}"  // Keep 12-hour format in UI
        : null;

    /// <summary>
    /// A message for the open, visible group is inserted in time order. Any other group message
    /// raises the group's unread count and preview. The hub's echo of the user's own message is
    /// skipped in both branches, because the send path has already shown it.
    /// </summary>
    private void OnGroupMessageReceived(string groupId, ChatMessage msg)
    {
        _dispatcher.Invoke(() =>
        {
            if (IsWindowVisible && SelectedChatUser != null && SelectedChatUser.IsGroup && SelectedChatUser.StringId == groupId)
            {
                if (msg.SenderId.ToString() != _userSession.CurrentUserId)
                {
                    msg.IsMe = false;
                    ResolveSenderDisplayName(msg);
                    InsertCurrentMessageSorted(msg);
                }
            }
            else
            {
                if (msg.SenderId.ToString() != _userSession.CurrentUserId)
                {
                    // A group not in the list gets no row, badge or notification.
                    var group = _allChats.FirstOrDefault(c => c.StringId == groupId);
                    if (group != null)
                    {
                        group.UnreadCount++;
                        var plainPreview = PreviewText(msg);
                        // The row reads as the sender's display name, a colon, then at most 60
                        // characters of the preview; an unknown sender shows as "Someone".
                        group.SubTitle = (msg.SenderDisplayName ?? "Someone") + ": " + TruncatePreview(plainPreview, 60);
                        // Raise the badge colour even over a mute: the mute mutes
                        // the noise, not the awareness — WhatsApp's rule.
                        var mentioned = Guid.TryParse(_userSession.CurrentUserId, out var me) && msg.Mentions(me);
                        if (mentioned) group.HasUnreadMention = true;
                        // Sound and notification play when the group is not muted, or when the
                        // user is mentioned even though it is muted.
                        if (!group.IsMuteActive || mentioned)
                        {
                            _audioService.PlayMessageNotification();
                            _notificationService.ShowMessageNotification(group.DisplayName, (msg.SenderDisplayName ?? "Someone") + ": " + plainPreview);
                        }
                    }
                }
            }
        });
    }

    private void OnUserStatusChanged(string userId, string status)
    {
        _dispatcher.Invoke(() =>
        {
            // A status string that does not parse, case ignored, counts as Offline.
            var parsed = Enum.TryParse<UserStatus>(status, true, out var s) ? s : UserStatus.Offline;
            // The user's own presence, set from another device or by the server, updates the
            // status picker too.
            if (userId == _userSession.CurrentUserId) CurrentUserStatus = parsed;
            var user = _allChats.FirstOrDefault(u => u.StringId == userId);
            if (user != null) user.Status = parsed;
        });
        // Remember last-known presence for the offline-startup cache.
        _ = _localDb.SaveUserPresenceAsync(userId, status);
    }

    /// <summary>
    /// The local status changes before the server call. If the call throws, the new status stays on
    /// screen and the exception goes to the command.
    /// </summary>
    private async Task ChangeStatusAsync(UserStatus newStatus)
    {
        CurrentUserStatus = newStatus;
        await _chatService.ChangeStatusAsync(_userSession.CurrentUserId, newStatus.ToString());
    }

    private readonly ILocalDataEraser _localDataEraser;

    /// <summary>
    /// Order: confirm, revoke on the server, clear the session ids, erase local data, restart. Each
    /// failing step after the confirmation is swallowed, so the restart always happens.
    /// </summary>
    private async Task LogoutAsync()
    {
        if (!await _dialogService.AskQuestionAsync("Sign Out", "Sign out and return to the login screen?"))
            return;

        // Ask the server to revoke the refresh token so the local session can't be reused.
        try { await _authClient.LogoutAsync(); } catch { /* best effort */ }

        // The session ids are cleared before the erase, so nothing running during the erase acts
        // as the old user.
        _userSession.CurrentUserId = string.Empty;
        _userSession.CurrentUserDisplayName = null;

        // Remove every cached message and preference so no conversation survives
        // for the next person to open.
        if (_localDataEraser is not null)
        {
            try { await _localDataEraser.EraseAsync(); } catch { /* best effort: the restart below still happens. */ }
        }

        // Restart instead of navigating back to login: settings and sessions are
        // read into static/singleton state at startup, so a fresh process starts
        // the boot flow cleanly with the just-cleared saved credentials.
        _appLifecycle.Restart();
    }

    /// <summary>
    /// A null from the input dialog means cancelled and changes nothing. Blank text clears the
    /// message. Otherwise the user picks an expiry that defaults to this time tomorrow; a null
    /// expiry means the message never expires.
    /// </summary>
    private async Task SetStatusMessageAsync()
    {
        string? message = await _dialogService.GetInputAsync("Set Status Message", "What's your status? (e.g., On leave until Monday)", CurrentUserStatusMessage ?? "");
        if (message == null) return;
        
        if (string.IsNullOrWhiteSpace(message))
        {
            await ClearStatusMessageAsync();
            return;
        }

        var expiry = await _dialogService.PickDateTimeAsync("Clear status message after", DateTime.Now.AddDays(1));
        
        CurrentUserStatusMessage = message;
        // The picked local time becomes UTC, the form the timer and the server both use.
        CurrentUserStatusMessageExpiry = expiry?.ToUniversalTime();
        // The local clear is scheduled before the server call, so the message disappears on time
        // even if the call fails.
        ScheduleStatusMessageExpiry();
        
        await _chatService.ChangeStatusMessageAsync(_userSession.CurrentUserId, message, CurrentUserStatusMessageExpiry);
    }

    /// <summary>
    /// The timer is disposed first, so it cannot fire after the message is cleared.
    /// </summary>
    private async Task ClearStatusMessageAsync()
    {
        _statusMessageExpiryTimer?.Dispose();
        _statusMessageExpiryTimer = null;
        CurrentUserStatusMessage = null;
        CurrentUserStatusMessageExpiry = null;
        await _chatService.ChangeStatusMessageAsync(_userSession.CurrentUserId, string.Empty, null);
    }

    private System.Threading.Timer? _statusMessageExpiryTimer;

    /// <summary>
    /// Sets a one-shot timer for the time left. An expiry already in the past clears at once.
    /// Example: expiry 10:30 UTC and now 10:00 UTC give a 30-minute timer that fires once.
    /// </summary>
    private void ScheduleStatusMessageExpiry()
    {
        _statusMessageExpiryTimer?.Dispose();
        _statusMessageExpiryTimer = null;
        if (!CurrentUserStatusMessageExpiry.HasValue || string.IsNullOrEmpty(CurrentUserStatusMessage))
            return;

        // Both values are UTC, so the difference is the real time left.
        var delay = CurrentUserStatusMessageExpiry.Value - DateTime.UtcNow;
        if (delay <= TimeSpan.Zero)
        {
            _ = ClearStatusMessageAsync();
            return;
        }

        // Timer callbacks run on a pool thread, so the clear is marshalled to the dispatcher. The
        // period is InfiniteTimeSpan, so it fires only once.
        _statusMessageExpiryTimer = new System.Threading.Timer(async _ =>
        {
            _dispatcher.Invoke(async () => await ClearStatusMessageAsync());
        }, null, delay, System.Threading.Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Normalises a pushed status message. Blank text becomes null, an expiry that does not parse
    /// becomes no expiry, and an expiry already past wipes both. The result then goes to the user's
    /// own state, with its timer, and to the matching chat row.
    /// </summary>
    private void OnStatusMessageChanged(string userId, string? message, string? expiryUtc)
    {
        _dispatcher.Invoke(() =>
        {
            var text = string.IsNullOrWhiteSpace(message) ? null : message;
            // RoundtripKind keeps the zone the string carries, so a trailing "Z" parses as UTC and
            // compares correctly with UtcNow.
            DateTime? expiry = !string.IsNullOrEmpty(expiryUtc) &&
                               DateTime.TryParse(expiryUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed
                : null;
            if (expiry.HasValue && expiry.Value <= DateTime.UtcNow)
            {
                text = null;
                expiry = null;
            }

            if (userId == _userSession.CurrentUserId)
            {
                CurrentUserStatusMessage = text;
                CurrentUserStatusMessageExpiry = expiry;
                ScheduleStatusMessageExpiry();
            }

            var user = _allChats.FirstOrDefault(u => u.StringId == userId);
            if (user != null)
            {
                user.StatusMessage = text;
                user.StatusMessageExpiry = expiry;
            }
        });
    }

    /// <summary>
    /// The group is added only when no row has its id, but the join runs in both cases, so this
    /// connection always receives the group's pushes.
    /// </summary>
    private void OnGroupCreated(ChatUser group)
    {
        _dispatcher.Invoke(async () =>
        {
            if (!_allChats.Any(c => c.Id == group.Id))
            {
                // Groups carry Online status, so they read as available in the list and pass an
                // Online status filter.
                group.Status = UserStatus.Online;
                _allChats.Insert(0, group);
                ApplyFilter();
            }
            await _chatService.JoinGroupAsync(group.StringId);
        });
    }

    /// <summary>
    /// Changes only the open chat's member list, and skips a member whose id is already there.
    /// AddMember also calls it directly after each successful add.
    /// </summary>
    private void OnMemberAdded(string groupId, ChatUser user)
    {
        _dispatcher.Invoke(() =>
        {
            if (SelectedChatUser != null && SelectedChatUser.StringId == groupId)
            {
                if (!GroupMembers.Any(m => m.Id == user.Id))
                {
                    GroupMembers.Add(user);
                }
            }
        });
    }

    /// <summary>
    /// When the removed user is the signed-in user, the group is closed if open and dropped from
    /// the list. Otherwise only the member's row in the open group's panel goes.
    /// </summary>
    private void OnMemberRemoved(string groupId, string userId)
    {
        _dispatcher.Invoke(() =>
        {
            if (userId == _userSession.CurrentUserId)
            {
                if (SelectedChatUser != null && SelectedChatUser.StringId == groupId)
                {
                    // The panel and lists are cleared before the selection is nulled, so nothing
                    // shows the group once it is gone.
                    IsInfoOpen = false;
                    CurrentMessages.Clear();
                    GroupMembers.Clear();
                    SelectedChatUser = null;
                }
                var group = _allChats.FirstOrDefault(c => c.StringId == groupId);
                if (group != null)
                {
                    _allChats.Remove(group);
                    ApplyFilter();
                }
            }
            else
            {
                if (SelectedChatUser != null && SelectedChatUser.StringId == groupId)
                {
                    var member = GroupMembers.FirstOrDefault(m => m.StringId == userId);
                    if (member != null)
                    {
                        GroupMembers.Remove(member);
                    }
                }
            }
        });
    }

    /// <summary>
    /// The source is _allChats with no search text, otherwise the searchable users minus self. The
    /// name, status, unread and group filters then all apply together. Example: search "an" with
    /// the Unread filter keeps users whose name contains "an", case ignored, and whose UnreadCount
    /// is above 0.
    /// </summary>
    private void ApplyFilter()
    {
        IEnumerable<ChatUser> filtered = string.IsNullOrEmpty(SearchText) ? _allChats : _allUsersForSearch.Where(u => u.StringId != _userSession.CurrentUserId);

        if (!string.IsNullOrEmpty(SearchText))
        {
            filtered = filtered.Where(u => u.DisplayName != null && u.DisplayName.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }

        if (_statusFilter.HasValue)
        {
            filtered = filtered.Where(u => u.Status == _statusFilter.Value);
        }

        if (_showUnreadOnly)
        {
            filtered = filtered.Where(u => u.UnreadCount > 0);
        }

        if (_showGroupsOnly)
        {
            filtered = filtered.Where(u => u.IsGroup);
        }

        // Clearing and refilling keeps the same collection instance the view is bound to.
        FilteredChats.Clear();
        foreach (var item in filtered)
        {
            FilteredChats.Add(item);
        }
    }

    private void SetFilterType(string filterType)
    {
        _statusFilter = null;
        _showUnreadOnly = false;
        _showGroupsOnly = false;

        // The strings come from the view's filter buttons; "All" and unknown values leave every
        // filter off.
        switch (filterType)
        {
            case "Online": _statusFilter = UserStatus.Online; break;
            case "Away": _statusFilter = UserStatus.Away; break;
            case "Offline": _statusFilter = UserStatus.Offline; break;
            case "Busy": _statusFilter = UserStatus.Busy; break;
            case "DoNotDisturb": _statusFilter = UserStatus.DoNotDisturb; break;
            case "BeRightBack": _statusFilter = UserStatus.BeRightBack; break;
            case "Unread": _showUnreadOnly = true; break;
            case "Groups": _showGroupsOnly = true; break;
            case "All": break;
        }

        ApplyFilter();
    }

    /// <summary>
    /// Async void. The flow is: name, pick members from direct contacts, create, join, then open
    /// the group. Only the create and join are inside the try; the creator counts in the subtitle,
    /// so picking 3 people shows "4 members".
    /// </summary>
    private async void CreateGroup(object? param)
    {
        var groupName = await _dialogService.GetInputAsync("Create Group", "Enter group name:", "New Group");
        if (string.IsNullOrWhiteSpace(groupName)) return;

        var remoteUsers = _allChats.Where(u => !u.IsGroup).ToList();
        var (selectedUsers, _) = await _dialogService.SelectUsersAsync("Select Members", remoteUsers, false);
        if (selectedUsers == null || selectedUsers.Count == 0) return;

        try
        {
            var memberIds = selectedUsers.Select(u => u.StringId).ToList();
            var newGroup = await _chatService.CreateGroupAsync(groupName, _userSession.CurrentUserId, memberIds);
            await _chatService.JoinGroupAsync(newGroup.StringId);

            _dispatcher.Invoke(() =>
            {
                // The hub's GroupCreated push may already have added this group; reusing that row
                // keeps the list free of a duplicate.
                var existing = _allChats.FirstOrDefault(c => c.Id == newGroup.Id);
                var target = existing ?? newGroup;
                target.SubTitle = $"{selectedUsers.Count + 1} members";
                target.Status = UserStatus.Online;
                if (existing == null) _allChats.Insert(0, target);
                ApplyFilter();
                // Opening the new group starts its load and details refresh through the
                // SelectedChatUser setter.
                SelectedChatUser = target;
            });
        }
        catch (Exception ex)
        {
            _dialogService.ShowError("Error", "Failed to create group: " + ex.Message);
        }
    }

    private void DeleteChat(ChatUser? chat)
    {
        if (chat != null)
        {
            _allChats.Remove(chat);
            if (FilteredChats.Contains(chat)) FilteredChats.Remove(chat);
        }
    }

    /// <summary>
    /// Created in the constructor around the same chat service and session; it owns the card views
    /// and the poll and event calls.
    /// </summary>
    private readonly PollEventService _pollEvents;

    /// <summary>One explanation whatever failed — the cause stays in the log.</summary>
    private async Task RunCardActionAsync(Func<Task> action, string fallback)
    {
        // Exceptions are logged and shown with FriendlyError's text and are never rethrown, so
        // card commands always complete normally.
        try { await action(); }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Polls/Events] action failed");
            _dialogService.ShowError("GarvaRio",
                GarvaRio.Core.Services.PollEventService.FriendlyError(ex, fallback));
        }
    }

    /// <summary>
    /// Does nothing unless the card's poll view allows closing; the user confirms before the call.
    /// </summary>
    private async Task ClosePollAsync(ChatMessage? message)
    {
        var poll = message?.PollView;
        if (poll == null || !poll.CanClose) return;
        if (!await _dialogService.AskQuestionAsync("Close poll",
                "Close this poll? Nobody will be able to vote any more; the results stay.")) return;

        await RunCardActionAsync(() => _pollEvents.ClosePollAsync(message!),
            "The poll could not be closed.");
    }

    /// <summary>
    /// A silent no-op when the message has no event view or its view does not accept responses.
    /// </summary>
    private Task RespondEventAsync(ChatMessage? message, EventResponseKind response)
    {
        var eventView = message?.EventView;
        return eventView == null || !eventView.CanRespond
            ? Task.CompletedTask
            : RunCardActionAsync(() => _pollEvents.RespondAsync(message!, response),
                "Your response could not be saved.");
    }

    /// <summary>
    /// Only managers of the event may cancel it; the confirmation names the event title.
    /// </summary>
    private async Task CancelEventAsync(ChatMessage? message)
    {
        var eventView = message?.EventView;
        if (eventView == null || !eventView.CanManage) return;
        if (!await _dialogService.AskQuestionAsync("Cancel event",
                $"Cancel '{eventView.Title}'? People going will be told, and it leaves their calendars.")) return;

        await RunCardActionAsync(() => _pollEvents.CancelEventAsync(message!),
            "The event could not be cancelled.");
    }

    /// <summary>Create a poll in the open chat. Exposed for the window.</summary>
    public async Task<bool> CreatePollAsync(string question, List<string> options, bool allowMultiple)
    {
        // Returns false with no open chat, and also after showing the error when creation fails.
        // On success the returned card is inserted as the user's own message.
        if (SelectedChatUser is not { } open) return false;
        try
        {
            AddOwnCardMessage(await _pollEvents.CreatePollAsync(
                open.StringId, open.IsGroup, question, options, allowMultiple));
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Polls] create failed");
            _dialogService.ShowError("Create poll",
                GarvaRio.Core.Services.PollEventService.FriendlyError(ex,
                    "The poll could not be created. Check your connection and try again."));
            return false;
        }
    }

    /// <summary>Create an event in the open chat. Times are UTC.</summary>
    public async Task<bool> CreateEventAsync(string title, string description, DateTime startUtc,
        DateTime endUtc, string location, bool withCall)
    {
        // Same flow as CreatePollAsync; the start and end times are passed on as UTC.
        if (SelectedChatUser is not { } open) return false;
        try
        {
            AddOwnCardMessage(await _pollEvents.CreateEventAsync(
                open.StringId, open.IsGroup, title, description, startUtc, endUtc, location, withCall));
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Events] create failed");
            _dialogService.ShowError("Create event",
                GarvaRio.Core.Services.PollEventService.FriendlyError(ex,
                    "The event could not be created. Check your connection and try again."));
            return false;
        }
    }

    /// <summary>Edit an event's details. The call stays as it is.</summary>
    public async Task<bool> EditEventAsync(ChatMessage message, string title, string description,
        DateTime startUtc, DateTime endUtc, string location)
    {
        // CurrentMessages is not touched here; the card's new details reach it through
        // PollEventService.
        try
        {
            await _pollEvents.EditEventAsync(message, title, description, startUtc, endUtc, location);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Events] edit failed");
            _dialogService.ShowError("Edit event",
                GarvaRio.Core.Services.PollEventService.FriendlyError(ex,
                    "The event could not be changed."));
            return false;
        }
    }

    /// <summary>
    /// The card may already be on screen, because the hub's own-message echo can arrive first, so
    /// it is deduplicated by id. It is saved locally whether or not it was shown.
    /// </summary>
    private void AddOwnCardMessage(ChatMessage message)
    {
        message.IsMe = true;
        _dispatcher.Invoke(() =>
        {
            if (CurrentMessages.Any(m => m.Id == message.Id)) return;
            ResolveSenderDisplayName(message);
            InsertCurrentMessageSorted(message);
        });
        _ = _localDb.SaveMessageAsync(message);
    }

    /// <summary>
    /// Whether the server supports mutes, as reported by the mute service; ApplyMutes raises it
    /// again after every load.
    /// </summary>
    public bool MuteSupported => _muteService.Supported;
    private readonly ConversationMuteService _muteService;
    private System.Threading.Timer? _muteExpiryTimer;

    /// <summary>
    /// Called after the server chat list arrives; the results come back through Changed and
    /// ApplyMutes.
    /// </summary>
    private Task LoadMutesAsync() => _muteService.LoadAsync();

    private void OnMutesChanged() => _dispatcher.Invoke(ApplyMutes);

    /// <summary>Stamp mute state onto every loaded chat — from the server's list,
    /// active mutes included.</summary>
    private void ApplyMutes()
    {
        // The open chat is included in case it is not in _allChats; OfType drops the null when no
        // chat is open, and Distinct stops a chat being stamped twice.
        foreach (var chat in _allChats.Append(SelectedChatUser).OfType<ChatUser>().Distinct())
        {
            // until is null for a mute without an end.
            var muted = _muteService.IsMuted(chat.StringId, out var until);
            chat.MutedUntilUtc = until;
            chat.IsMuted = muted;
        }
        OnPropertyChanged(nameof(MuteSupported));

        // Expiry happens on the client's clock and raises no event, so
        // re-apply once a minute while any mute is timed.
        if (_muteService.AnyTimed && _muteExpiryTimer == null)
        {
            // Checks once a minute. The timer is started only when timed mutes exist and none is
            // running, and it is stopped once no timed mute remains.
            _muteExpiryTimer = new System.Threading.Timer(_ => _dispatcher.Invoke(ApplyMutes),
                null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }
        else if (!_muteService.AnyTimed && _muteExpiryTimer != null)
        {
            _muteExpiryTimer.Dispose();
            _muteExpiryTimer = null;
        }
    }

    /// <summary>
    /// A null chat means the open chat; a null duration mutes until unmuted. On failure the message
    /// depends on the connection: connected points to an older server, disconnected to being
    /// offline.
    /// </summary>
    private async Task MuteChatAsync(ChatUser? chat, TimeSpan? duration)
    {
        chat ??= SelectedChatUser;
        if (chat == null) return;
        try { await _muteService.MuteAsync(chat.StringId, chat.IsGroup, duration); }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Mute] mute failed for {Chat}", chat.StringId);
            _dialogService.ShowError("Mute", _chatService.IsConnected
                ? "Muting isn't available yet — the server needs an update. Please try again later."
                : "You're offline. Connect to the internet to mute this chat.");
        }
    }

    private async Task UnmuteChatAsync(ChatUser? chat)
    {
        chat ??= SelectedChatUser;
        if (chat == null) return;
        try { await _muteService.UnmuteAsync(chat.StringId, chat.IsGroup); }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Mute] unmute failed for {Chat}", chat.StringId);
            _dialogService.ShowError("Unmute", "Couldn't unmute this chat. Check your connection and try again.");
        }
    }

    /// <summary>
    /// Empty when no mute is active. A mute ending today shows only the local time, a later one the
    /// weekday and time, and one without an end shows "Muted". Example: a mute ending at 18:00
    /// today reads "Muted until 18:00".
    /// </summary>
    public static string MuteLabel(ChatUser chat) =>
        !chat.IsMuteActive ? string.Empty
        : chat.MutedUntilUtc is { } until
            ? (until.ToLocalTime().Date == DateTime.Now.Date
                ? $"Muted until {until.ToLocalTime():HH:mm}"
                : $"Muted until {until.ToLocalTime():ddd HH:mm}")
        : "Muted";

    /// <summary>
    /// The server clear comes first; the local wipe and the on-screen clear happen only after it
    /// succeeds, and a failed local wipe is only logged.
    /// </summary>
    private async Task ClearChatAsync(ChatUser? chat)
    {
        chat ??= SelectedChatUser;
        if (chat == null) return;
        if (!await _dialogService.AskQuestionAsync("Clear chat", $"Clear all messages in '{chat.DisplayName}' for you? Others keep their copy. This cannot be undone."))
            return;

        // Groups use their own id. A direct chat joins both user ids with an underscore, the
        // smaller by string.Compare first, so both sides build the same id: for ids "a1" and "b2"
        // either user gets "a1_b2".
        var conversationId = chat.IsGroup
            ? chat.StringId
            : string.Compare(_userSession.CurrentUserId, chat.StringId) < 0
                ? $"{_userSession.CurrentUserId}_{chat.StringId}"
                : $"{chat.StringId}_{_userSession.CurrentUserId}";

        try
        {
            await _chatService.ClearConversationAsync(chat.StringId, chat.IsGroup);
        }
        catch (Exception ex)
        {
            // The hub reports an unknown method with these texts; they are read as a server too
            // old for clearing.
            _dialogService.ShowError(
                "Clear chat",
                ex.Message.Contains("Method does not exist", StringComparison.OrdinalIgnoreCase)
                || ex.Message.Contains("Failed to invoke", StringComparison.OrdinalIgnoreCase)
                    ? "Clear chat needs a newer Telnotor server. Nothing was changed."
                    : "Couldn't clear this chat: " + ex.Message);
            return;
        }

        try { await _localDb.DeleteMessagesForConversationAsync(conversationId); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "[ClearChat] local wipe failed for {Conversation}", conversationId); }

        // The screen is cleared only if the cleared chat is still open; the unread badge is
        // cleared either way.
        _dispatcher.Invoke(() =>
        {
            if (SelectedChatUser != null && SelectedChatUser.StringId == chat.StringId)
                CurrentMessages.Clear();
            chat.UnreadCount = 0;
        });
    }

    /// <summary>
    /// Async void, started by AttachFileCommand. A cancelled picker returns null or empty and
    /// leaves the composer as it was.
    /// </summary>
    private async void AttachFile()
    {
        var path = await _fileService.PickFileAsync();
        if (string.IsNullOrEmpty(path)) return;

        // Check the size BEFORE the file is uploaded or encrypted. A 10 GB file
        // otherwise takes minutes to fail, and the user gets a bare HTTP 400.
        var size = GarvaRio.Core.Services.AttachmentLimits.SizeOf(path);
        // A null size, meaning the size could not be read, lets the file through here;
        // SendMessageAsync checks it again before uploading.
        if (size is { } bytes && GarvaRio.Core.Services.AttachmentLimits.IsTooLarge(bytes))
        {
            _dialogService.ShowError(
                "File too large",
                GarvaRio.Core.Services.AttachmentLimits.TooLargeMessage(bytes));
            return;
        }

        AttachedFilePath = path;
    }

    /// <summary>
    /// Async void. It captures the open chat, and the local functions drop their results once
    /// another chat is selected. Groups show cached members first, then server members replace and
    /// recache them; direct chats list the user and the other person. Shared media and links
    /// follow.
    /// </summary>
    private async void RefreshGroupDetails()
    {
        if (SelectedChatUser == null) return;
        var selected = SelectedChatUser;
        var conversationId = selected.IsGroup
            ? selected.StringId
            : string.Compare(_userSession.CurrentUserId, selected.StringId) < 0
                ? $"{_userSession.CurrentUserId}_{selected.StringId}"
                : $"{selected.StringId}_{_userSession.CurrentUserId}";

        // Get participants
        var usersForGroup = new List<ChatUser>();
        if (selected.IsGroup)
        {
            try
            {
                // Cache-first members, then refresh online.
                usersForGroup = await _localDb.GetGroupMembersAsync(selected.StringId);
                // ApplyMembers reads usersForGroup when it runs, so each Invoke shows the list as
                // it is at that moment: cached first, server later.
                _dispatcher.Invoke(ApplyMembers);
            }
            catch (Exception ex) { Log.Warning(ex, "Failed to load cached group members — continuing without cache"); }

            try
            {
                // An empty or null server list keeps the cached members on screen.
                var apiMembers = await _chatService.GetGroupMembersAsync(selected.StringId);
                if (apiMembers != null && apiMembers.Any())
                {
                    usersForGroup = apiMembers;
                    await _localDb.SaveGroupMembersAsync(selected.StringId, apiMembers);
                    _dispatcher.Invoke(ApplyMembers);
                }
            }
            catch { /* keep cached group members if refresh fails */ }
        }
        else
        {
            _dispatcher.Invoke(ApplyMembers);
        }

        // Media from the server.
        var allMedia = await _chatService.GetSharedMediaAsync(conversationId);

        _dispatcher.Invoke(ApplySharedMedia);

        void ApplyMembers()
        {
            // The reference check drops results for a chat the user has already left.
            if (!ReferenceEquals(SelectedChatUser, selected))
                return;

            GroupMembers.Clear();
            // The current user always heads the list as "You".
            GroupMembers.Add(new ChatUser { Email = _userSession.CurrentUserId + "@local", DisplayName = "You", Status = UserStatus.Online, FullProfilePictureUrl = CurrentUserFullProfilePictureUrl });

            // Groups list the server's members minus the current user; a DM lists
            // the other participant.
            if (selected.IsGroup)
            {
                // The server's member list may include the user, who is already shown as "You", so
                // that entry is skipped.
                foreach (var u in usersForGroup.Where(u => u.StringId != _userSession.CurrentUserId))
                    GroupMembers.Add(u);
                RefreshPhotosFor(usersForGroup.Where(u => u.StringId != _userSession.CurrentUserId));
            }
            else
            {
                GroupMembers.Add(selected);
                RefreshPhotosFor(new[] { selected });
            }
        }

        void ApplySharedMedia()
        {
            if (!ReferenceEquals(SelectedChatUser, selected))
                return;

            SharedFiles.Clear();
            if (allMedia != null)
                foreach (var m in allMedia)
                    SharedFiles.Add(m);

            // Links come from the messages loaded in CurrentMessages, not from the server media
            // list, so only loaded history contributes.
            SharedLinks.Clear();
            var linkSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var msg in CurrentMessages)
                ExtractLinks(msg.Content, linkSeen);
        }
    }

    private static readonly Regex LinkParser = new(@"\b(?:https?://|www\.)\S+\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// A link already in seen, case ignored, is not added again.
    /// </summary>
    private void ExtractLinks(string content, HashSet<string> seen)
    {
        if (string.IsNullOrEmpty(content)) return;
        foreach (Match m in LinkParser.Matches(content))
            if (seen.Add(m.Value))
                SharedLinks.Add(m.Value);
    }

    /// <summary>
    /// Candidates are direct contacts not yet in the panel. The history choice from the dialog
    /// applies to everyone picked. Members are added one at a time, and the first failure stops the
    /// loop while earlier adds stay.
    /// </summary>
    private async void AddMember(object? param)
    {
        if (SelectedChatUser == null || !SelectedChatUser.IsGroup) return;
        var currentMemberIds = new HashSet<string>(GroupMembers.Select(m => m.StringId));
        var availableUsers = _allChats.Where(u => !u.IsGroup && !currentMemberIds.Contains(u.StringId)).ToList();
        if (availableUsers.Count == 0) { _dialogService.ShowMessage("Add Member", "No more users available to add."); return; }

        var (selectedUsers, canSeeHistory) = await _dialogService.SelectUsersAsync("Add Members", availableUsers, true);
        if (selectedUsers == null || selectedUsers.Count == 0) return;

        try
        {
            foreach (var user in selectedUsers)
            {
                await _chatService.AddMemberToGroupAsync(SelectedChatUser.StringId, user.StringId, canSeeHistory);
                // The panel updates without waiting for the hub push; OnMemberAdded's id check
                // keeps the later push from adding the member twice.
                OnMemberAdded(SelectedChatUser.StringId, user);
            }
        }
        catch (Exception ex)
        {
            _dialogService.ShowError("Error", "Failed to add member: " + ex.Message);
        }
    }

    private async void RemoveMember(ChatUser? member)
    {
        if (member == null || SelectedChatUser == null || !SelectedChatUser.IsGroup) return;
        // The synthetic "You" row is recognised by its display name.
        if (member.DisplayName == "You") return; // Cannot remove self

        if (!await _dialogService.AskQuestionAsync("Remove Member", "Remove " + member.DisplayName + " from the group?")) return;
        try
        {
            await _chatService.RemoveMemberFromGroupAsync(SelectedChatUser.StringId, member.StringId);
            _dispatcher.Invoke(() => { if (GroupMembers.Contains(member)) GroupMembers.Remove(member); });
        }
        catch (Exception ex)
        {
            _dialogService.ShowError("Error", "Failed to remove member: " + ex.Message);
        }
    }

    /// <summary>
    /// Async void. The message is saved before any UI work, so it is kept even when not shown. It
    /// is appended only when the window is visible and the open chat is with its sender; otherwise
    /// the sender's row gets the badge, preview and, unless muted, a sound and notification.
    /// </summary>
    private async void OnMessageReceived(ChatMessage msg)
    {
        if (msg == null) return;
        await _localDb.SaveMessageAsync(msg);
        _dispatcher.Invoke(() =>
        {
            if (IsWindowVisible && SelectedChatUser != null && msg.SenderId == SelectedChatUser.Id)
            {
                msg.IsMe = false;
                ResolveSenderDisplayName(msg);
                InsertCurrentMessageSorted(msg);
            }
            else
            {
                // A sender with no row in the list gets no badge or notification, though the
                // message is already saved.
                var sender = _allChats.FirstOrDefault(u => u.Id == msg.SenderId);
                if (sender != null)
                {
                    sender.UnreadCount++;
                    var plainPreview = PreviewText(msg);
                    sender.SubTitle = TruncatePreview(plainPreview, 60);
                    if (!sender.IsMuteActive)
                    {
                        _audioService.PlayMessageNotification();
                        _notificationService.ShowMessageNotification(sender.DisplayName, plainPreview);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Text up to max characters is kept whole; longer text is cut to max characters and "…" is
    /// added, so 70 characters with max 60 give 61.
    /// </summary>
    private static string TruncatePreview(string text, int max = 60)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return text.Length <= max ? text : text.Substring(0, max) + "…";
    }

    // RTF/base64 belongs in the bubble only; list panes read it as noise.
    private static string ExtractPlainText(string content)
    {
        return GarvaRio.Core.Services.RtfPlainText.ToPlainText(content);
    }

    /// <summary>
    /// Web defaults: camel-case property names matched case-insensitively, as the card JSON bodies
    /// use.
    /// </summary>
    private static readonly JsonSerializerOptions CardJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A message's preview line: a meeting invite's title, a poll's question and an event's title
    /// (the cards' JSON bodies), else its plain text.
    /// </summary>
    private static string PreviewText(ChatMessage message)
    {
        // Meeting invites show their title instead of their content.
        if (message.IsMeetingInvite) return message.MeetingTitle;
        // Card content that is not valid JSON falls through to the plain-text preview.
        try
        {
            if (message.IsPoll) return JsonSerializer.Deserialize<PollDto>(message.Content, CardJson)?.Question ?? string.Empty;
            if (message.IsEvent) return JsonSerializer.Deserialize<ChatEventDto>(message.Content, CardJson)?.Title ?? string.Empty;
        }
        catch (JsonException) { }
        return ExtractPlainText(message.Content ?? string.Empty);
    }

    /// <summary>
    /// Order: guards, long text turned into a file, the edit path, the upload, building the
    /// message, a local save, the list preview, the outbox entry, the optimistic display, clearing
    /// the composer, the hub send and the acknowledgement. StopAndSendRecordingAsync also calls it
    /// with a recording attached.
    /// </summary>
    private async Task SendMessageAsync(object? parameter)
    {
        // Nothing happens without text or an attachment, so an empty composer cannot send a blank
        // bubble.
        if (string.IsNullOrWhiteSpace(MessageText) && !IsFileAttached) return;
        if (SelectedChatUser == null) return;

        // Long text is a file: over the cap it cannot be a message, so offer the
        // other path instead of silently failing. Editing cannot become a file,
        // since the original message would stay behind — that one must be shortened.
        if (!string.IsNullOrWhiteSpace(MessageText) && GarvaRio.Core.Formatting.LongMessage.ExceedsSendLimit(MessageText, out var messageLines))
        {
            // Editing cannot fall back to a file, so an over-long edit is refused and the composer
            // keeps its text.
            if (IsEditing)
            {
                _dialogService.ShowError("Message too long",
                    $"This message is too long ({messageLines} lines; the limit is 100). Please shorten it.");
                return;
            }

            if (!await _dialogService.AskQuestionAsync("Message too long",
                    $"This message is too long to send as text ({messageLines} lines; the limit is 100).\n\nSend it as a file instead?"))
                return;

            // There is one attachment slot, so a long text cannot become a file while another file
            // is attached.
            if (IsFileAttached)
            {
                _dialogService.ShowError("Message too long", "Remove the attached file first, then send the long text as a file.");
                return;
            }

            // Written to a fixed folder under the system temp path, which is created if it does
            // not exist.
            var temporaryFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "telnotor-send");
            System.IO.Directory.CreateDirectory(temporaryFolder);
            var path = System.IO.Path.Combine(temporaryFolder, GarvaRio.Core.Formatting.LongMessage.FileNameFor(MessageText));
            await System.IO.File.WriteAllTextAsync(path, GarvaRio.Core.Formatting.LongMessage.PlainText(MessageText));

            // With the text emptied and the file attached, the rest of this method sends a file
            // message whose text is "Sent a file".
            MessageText = string.Empty;
            AttachedFilePath = path;
        }
        
        // Handle Edit mode
        if (IsEditing && MessageToEdit != null)
        {
            // The edit path sends only the new text; reply and mention state are not applied to an
            // edit.
            var conversationId = SelectedChatUser.IsGroup
                ? SelectedChatUser.StringId
                : string.Compare(_userSession.CurrentUserId, SelectedChatUser.StringId) < 0
                    ? $"{_userSession.CurrentUserId}_{SelectedChatUser.Id}"
                    : $"{SelectedChatUser.Id}_{_userSession.CurrentUserId}";

            // Use MessageText as the content directly, do not prepend [ReplyTo]
            await _chatService.EditMessageAsync(MessageToEdit.Id, MessageText, conversationId);
            
            // The local copy changes only after the server call returns; a throwing call leaves
            // the bubble with its old text.
            MessageToEdit.Content = MessageText;
            MessageToEdit.IsEdited = true;
            
            // Refresh locally
            int index = CurrentMessages.IndexOf(MessageToEdit);
            if (index >= 0)
            {
                // Removing and reinserting at the same index raises change events, so the bubble
                // redraws with the edited text.
                CurrentMessages.RemoveAt(index);
                CurrentMessages.Insert(index, MessageToEdit);
            }
            
            // CancelAction clears the edit, reply and composer text together.
            CancelActionCommand.Execute(null);
            return;
        }

        // A .wav, .m4a or .mp3 attachment counts as a voice note, whatever its name.
        bool isAudioAttached = IsFileAttached && !string.IsNullOrEmpty(AttachedFilePath) && 
                               (AttachedFilePath.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || 
                                AttachedFilePath.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) || 
                                AttachedFilePath.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase));
        // Typed text always wins. An attachment without text sends "Voice Note" for audio and
        // "Sent a file" for anything else.
        string textToSend = IsFileAttached && string.IsNullOrWhiteSpace(MessageText) ? (isAudioAttached ? "Voice Note" : "Sent a file") : MessageText!;
        string? serverUrl = null;

        if (IsFileAttached && !string.IsNullOrEmpty(AttachedFilePath))
        {
            // Without a connection there is nothing to upload to.
            if (!_connectivity.IsOnline)
            {
                // Attachments need a live upload, so offline they are refused instead of being
                // queued in the outbox.
                _dialogService.ShowError(
                    "Offline",
                    "You're offline — file attachments require an internet connection.");
                return;
            }

            // Checked again here, not just at the picker: a voice recording or a
            // long text sent as a file never passes through the picker.
            var outgoingSize = GarvaRio.Core.Services.AttachmentLimits.SizeOf(AttachedFilePath);
            // Recordings and long text turned into files never pass the picker, so the size limit
            // is checked again here.
            if (outgoingSize is { } checkedBytes &&
                GarvaRio.Core.Services.AttachmentLimits.IsTooLarge(checkedBytes))
            {
                _dialogService.ShowError(
                    "File too large",
                    GarvaRio.Core.Services.AttachmentLimits.TooLargeMessage(checkedBytes));
                return;
            }

            try
            {
                serverUrl = await _chatService.UploadAttachmentAsync(AttachedFilePath);
                // An empty URL counts as a failed upload; the composer keeps the attachment so the
                // user can try again.
                if (string.IsNullOrEmpty(serverUrl))
                {
                    _dialogService.ShowError("File not sent", AttachmentLimits.ConnectionMessage);
                    return;
                }
            }
            catch (AttachmentUploadException uploadRefused)
            {
                // The server refused this file — its own reason is already actionable.
                _dialogService.ShowError("File not sent", uploadRefused.Message);
                return;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Upload] attachment upload failed");
                _dialogService.ShowError("File not sent", AttachmentLimits.ConnectionMessage);
                return;
            }
        }

        // The same ordering rule as everywhere else: the group id, or both user ids smaller-first
        // joined by an underscore.
        var outgoingConversationId = SelectedChatUser.IsGroup
            ? SelectedChatUser.StringId
            : string.Compare(_userSession.CurrentUserId, SelectedChatUser.StringId) < 0
                ? (_userSession.CurrentUserId + "_" + SelectedChatUser.StringId)
                : (SelectedChatUser.StringId + "_" + _userSession.CurrentUserId);

        // If replying, store the reply context as structured fields — never embed
        // it in the message body. The bubble renders this header instead.
        var replyToMessageId = MessageToReplyTo?.Id;
        // The preview is the replied-to message's full content, not cut to 60 characters.
        var replyToContentPreview = MessageToReplyTo?.Content;

        // Only the @names still in the text travel — deleting one takes them
        // off, matching what the bubble renders.
        var mentions = SelectedChatUser.IsGroup && _pendingMentions.Count > 0
            ? MentionsStillInText(ExtractPlainText(textToSend), _pendingMentions)
            : new List<Guid>();
        // Pending mentions are cleared whether or not any survive, so they never carry over to the
        // next message.
        _pendingMentions.Clear();
        // Ids are joined with commas, for example two mentions give "id1,id2"; none gives null,
        // and ProcessOfflineQueueCoreAsync splits the same form.
        var mentionCsv = mentions.Count > 0 ? string.Join(",", mentions) : null;

        // The id is made here and passed to the hub, so the server copy and its echoes carry the
        // same id as the optimistic bubble. IsSyncPending stays true until the send is
        // acknowledged.
        var newMessage = new ChatMessage
        {
            Id = Guid.NewGuid(),
            ConversationId = outgoingConversationId,
            SenderId = Guid.TryParse(_userSession.CurrentUserId, out var currentUserGuid) ? currentUserGuid : Guid.Empty,
            SenderDisplayName = "Me",
            Content = textToSend,
            Timestamp = DateTime.UtcNow,
            IsMe = true,
            Type = IsFileAttached ? MessageType.File : MessageType.Text,
            AttachmentFileName = AttachedFileName,
            AttachmentUrl = serverUrl,
            ReplyToMessageId = replyToMessageId,
            ReplyToContentPreview = replyToContentPreview,
            MentionedUserIds = mentionCsv,
            IsSyncPending = true
        };

        // Local DB first — the persistence guarantee — then a durable outbox
        // entry so an app kill before the SignalR ack can't lose the message.
        await _localDb.SaveMessageAsync(newMessage);

        // The list preview uses the plain text cut to 60 characters, or the file name for a file
        // sent without text.
        var preview = TruncatePreview(ExtractPlainText(textToSend), 60);
        if (string.IsNullOrWhiteSpace(preview) && IsFileAttached) preview = AttachedFileName ?? "Attachment";
        if (!string.IsNullOrWhiteSpace(preview))
            SelectedChatUser.SubTitle = SelectedChatUser.IsGroup ? "You: " + preview : preview;

        // Enqueued before the hub send, so a crash between the two leaves the message for the next
        // drain.
        await _outbox.EnqueueAsync(new GarvaRio.Core.Data.OutboxMessage
        {
            MessageId = newMessage.Id,
            ConversationId = outgoingConversationId,
            RecipientId = SelectedChatUser.IsGroup ? null : SelectedChatUser.StringId,
            IsGroup = SelectedChatUser.IsGroup,
            SenderId = _userSession.CurrentUserId,
            Content = textToSend,
            Type = newMessage.Type,
            AttachmentFileName = newMessage.AttachmentFileName,
            AttachmentUrl = newMessage.AttachmentUrl,
            ReplyToMessageId = replyToMessageId,
            MentionedUserIds = mentionCsv,
            QueuedAtUtc = newMessage.Timestamp
        });

        // Display optimistically
        CurrentMessages.Add(newMessage);
        // The composer clears only after the message is saved and queued, so a failure before this
        // leaves the text for another try.
        MessageText = string.Empty;
        AttachedFilePath = null;

        // Clear Reply/Edit state
        CancelActionCommand.Execute(null);

        // Send in background, then remove from the outbox on ack. On success the
        // server broadcasts the message to other participants.
        try
        {
            // Groups go through the mentions variant, direct chats through the direct send; both
            // take the client-made message id.
            if (SelectedChatUser.IsGroup)
            {
                await _chatService.SendGroupMessageWithMentionsAsync(
                    _userSession.CurrentUserId, SelectedChatUser.StringId, textToSend, newMessage.Type,
                    newMessage.AttachmentFileName, newMessage.AttachmentUrl, replyToMessageId, newMessage.Id, mentions);
            }
            else
            {
                await _chatService.SendDirectMessageAsync(
                    _userSession.CurrentUserId, SelectedChatUser.StringId, textToSend, newMessage.Type,
                    newMessage.AttachmentFileName, newMessage.AttachmentUrl, replyToMessageId, newMessage.Id);
            }
            // Only an acknowledged send leaves the outbox and has its pending flag cleared,
            // locally and in storage.
            await _outbox.RemoveAsync(newMessage.Id);
            newMessage.IsSyncPending = false;
            await _localDb.SaveMessageAsync(newMessage);
        }
        catch (Exception)
        {
            // Left in the outbox — the connection/reconnect path drains it.
        }
    }

    /// <summary>
    /// Echo a finished voice call into the chat as a call card, and persist it so
    /// the history survives a restart. The server has already stored the same
    /// message for the other participants; this is the caller's own copy,
    /// arriving over the open call connection instead of the chat hub.
    /// </summary>
    public async Task AppendMeetingMessageAsync(ChatMessage message)
    {
        // A null message is ignored. The card is saved locally first and then shown only if it
        // belongs to the open chat and is not already on screen.
        if (message == null) return;
        message.IsMe = true;
        await _localDb.SaveMessageAsync(message);

        _dispatcher.Invoke(() =>
        {
            // Matches a group by id, or a direct conversation whose id contains the open chat
            // user's id.
            // The card may already be shown: the hub's OwnMessageSent brings the same message.
            if (SelectedChatUser != null && message.ConversationId != null &&
                (message.ConversationId == SelectedChatUser.StringId ||
                 message.ConversationId.Contains(SelectedChatUser.StringId))
                && !CurrentMessages.Any(m => m.Id == message.Id))
            {
                // Appended at the end, not sorted in, because a finished call's card is the newest
                // message.
                CurrentMessages.Add(message);
            }
        });
    }

    /// <summary>
    /// Own messages default to "Me". Others use SenderDisplayName, then SenderName, then the
    /// contact's list name, and finally the sender id as text.
    /// </summary>
    private void ResolveSenderDisplayName(ChatMessage msg)
    {
        if (msg.IsMe)
        {
            if (string.IsNullOrEmpty(msg.SenderDisplayName)) msg.SenderDisplayName = "Me";
            return;
        }

        if (string.IsNullOrEmpty(msg.SenderDisplayName))
        {
            if (!string.IsNullOrEmpty(msg.SenderName))
            {
                msg.SenderDisplayName = msg.SenderName;
            }
            else
            {
                var user = _allChats.FirstOrDefault(u => u.Id == msg.SenderId);
                msg.SenderDisplayName = user?.DisplayName ?? msg.SenderId.ToString();
            }
        }
    }

    /// <summary>
    /// Used while loading history. Deleted messages are removed, reply previews are filled both
    /// ways, and a message matching one on screen, by id or by IsSameMessage, replaces it in place;
    /// anything new is inserted in time order.
    /// </summary>
    private void AddOrUpdateCurrentMessage(ChatMessage msg)
    {
        if (msg == null) return;

        // Deleted messages must not linger in CurrentMessages for the rest of
        // the session.
        if (msg.IsDeleted)
        {
            RemoveCurrentMessage(msg.Id);
            _ = _localDb.DeleteMessageAsync(msg.Id);
            return;
        }

        // A reply's quoted text is taken from the loaded message it points at, when that message
        // is on screen.
        if (msg.ReplyToMessageId.HasValue && string.IsNullOrEmpty(msg.ReplyToContentPreview))
        {
            var replyTo = msg.ReplyToMessageId.Value;
            msg.ReplyToContentPreview = CurrentMessages.FirstOrDefault(m => m.Id == replyTo)?.Content;
        }

        // Resolve the preview of anything already on screen that points at this
        // message.
        foreach (var reply in CurrentMessages
                     .Where(m => m.ReplyToMessageId == msg.Id && string.IsNullOrEmpty(m.ReplyToContentPreview))
                     .ToList())
        {
            reply.ReplyToContentPreview = msg.Content;
            var at = CurrentMessages.IndexOf(reply);
            // Assigning the item back to its own index raises a Replace, so the bubble redraws
            // with its new preview.
            if (at >= 0) CurrentMessages[at] = reply;
        }

        // Maintain list ordering by message timestamp so the newly received or echoed
        // message is inserted in chronological order rather than being forced to the bottom.
        var existing = CurrentMessages.FirstOrDefault(m => m.Id == msg.Id)
            ?? CurrentMessages.FirstOrDefault(m => IsSameMessage(m, msg));
        if (existing == null)
        {
            InsertCurrentMessageSorted(msg);
            return;
        }

        int index = CurrentMessages.IndexOf(existing);
        if (index < 0) return;

        // A match by content, not id, means the on-screen item is the pending copy; its local row
        // is deleted so only the server's copy stays stored.
        if (existing.Id != msg.Id)
        {
            _ = _localDb.DeleteMessageAsync(existing.Id);
        }

        CurrentMessages[index] = msg;
    }

    /// <summary>
    /// Walks back from the end past every message newer than the new one. Equal timestamps keep
    /// arrival order. Example: times 1, 3, 5 with a new 4 give index 2, between 3 and 5.
    /// </summary>
    private void InsertCurrentMessageSorted(ChatMessage msg)
    {
        int insertIdx = CurrentMessages.Count;
        while (insertIdx > 0 && CurrentMessages[insertIdx - 1].Timestamp > msg.Timestamp)
        {
            insertIdx--;
        }

        if (insertIdx == CurrentMessages.Count)
        {
            CurrentMessages.Add(msg);
        }
        else
        {
            CurrentMessages.Insert(insertIdx, msg);
        }
    }

    /// <summary>
    /// An id not on screen is ignored.
    /// </summary>
    private void RemoveCurrentMessage(Guid messageId)
    {
        var existing = CurrentMessages.FirstOrDefault(m => m.Id == messageId);
        if (existing != null) CurrentMessages.Remove(existing);
    }

    /// <summary>
    /// Two messages count as the same when their ids match. Otherwise conversation, sender and type
    /// must match, exactly one of the two must still wait for its send, plus one of: the same
    /// attachment URL; the same file name within 120 s; or the same text, no attachments and within
    /// 120 s. Example: a pending "ok" at 10:00:05 and a sent "ok" at 10:00:07 match; two sent "ok"s,
    /// or "ok" three minutes later, do not.
    /// </summary>
    private static bool IsSameMessage(ChatMessage? existing, ChatMessage? incoming)
    {
        // Beyond an id match, the summary's rules apply only inside one conversation, for one
        // sender and one message type.
        if (existing == null || incoming == null) return false;
        if (existing.Id == incoming.Id) return true;
        if (existing.ConversationId != incoming.ConversationId) return false;
        if (existing.SenderId != incoming.SenderId) return false;
        if (existing.Type != incoming.Type) return false;
        // Only a copy still waiting for its send can stand for the stored copy of the same message;
        // two sent (or two waiting) messages with their own ids are two messages, whatever they say.
        if (existing.IsSyncPending == incoming.IsSyncPending) return false;

        if (!string.IsNullOrEmpty(existing.AttachmentUrl) &&
            existing.AttachmentUrl == incoming.AttachmentUrl)
        {
            return true;
        }

        if (!string.IsNullOrEmpty(existing.AttachmentFileName) &&
            existing.AttachmentFileName == incoming.AttachmentFileName &&
            Math.Abs((existing.Timestamp - incoming.Timestamp).TotalSeconds) <= 120)
        {
            return true;
        }

        return existing.Content == incoming.Content &&
               string.IsNullOrEmpty(existing.AttachmentUrl) &&
               string.IsNullOrEmpty(incoming.AttachmentUrl) &&
               Math.Abs((existing.Timestamp - incoming.Timestamp).TotalSeconds) <= 120;
    }

    /// <summary>
    /// Clears the screen, drops other chats' pins, starts the pin and schedule refreshes, then
    /// shows local history and merges server history. The version is checked after every await and
    /// again on the dispatcher, so only the newest load writes to the screen.
    /// </summary>
    private async Task LoadConversationAsync(string targetId, bool isGroup)
    {
        var loadVersion = Interlocked.Increment(ref _conversationLoadVersion);
        // Cleared at once so the previous chat's messages never show under the new chat's header.
        _dispatcher.Invoke(() => CurrentMessages.Clear());

        // The pinned strip belongs to exactly one conversation; never let the
        // previous chat's pins show through while this one's arrive.
        var opening = OpenConversationId;
        // Passing an empty list for the opening id clears a strip still holding another
        // conversation's pins.
        if (opening != null && PinnedMessages.Count > 0
            && !PinnedMessages.All(p => string.Equals(p.ConversationId, opening, StringComparison.OrdinalIgnoreCase)))
            OnPinsChanged(opening, new List<PinnedMessage>());

        var conversationId = isGroup
            ? targetId
            : string.Compare(_userSession.CurrentUserId, targetId) < 0
                ? _userSession.CurrentUserId + "_" + targetId
                : targetId + "_" + _userSession.CurrentUserId;

        // Pins and scheduled messages come from the server.
        _ = RefreshPinsAsync(conversationId);
        // Both refreshes run unawaited; each checks the open conversation again before applying
        // its results.
        _ = RefreshScheduledAsync(conversationId);

        var localHistory = await _localDb.GetMessagesAsync(conversationId);
        // Another chat was opened while the local read ran; its own load owns the screen now.
        if (loadVersion != _conversationLoadVersion) return;

        _dispatcher.Invoke(() =>
        {
            // Checked again on the dispatcher, because a newer load may have started between
            // posting and running.
            if (loadVersion != _conversationLoadVersion) return;
            CurrentMessages.Clear();
            if (localHistory != null)
            {
                foreach (var msg in localHistory)
                {
                    // IsMe is recomputed from the sender id, so cached rows show on the correct
                    // side.
                    msg.IsMe = msg.SenderId.ToString() == _userSession.CurrentUserId;
                    ResolveSenderDisplayName(msg);
                    AddOrUpdateCurrentMessage(msg);
                }
            }
        });

        // The server history is asked for by target id and group flag; the conversation id is
        // built only for local storage.
        var apiHistory = await _chatService.GetConversationHistoryAsync(_userSession.CurrentUserId, targetId, isGroup);
        if (loadVersion != _conversationLoadVersion) return;

        if (apiHistory != null && apiHistory.Any())
        {
            // The server copy is saved before it is shown, so the next open finds it in the local
            // cache.
            await _localDb.SaveMessagesAsync(apiHistory);
            if (loadVersion != _conversationLoadVersion) return;
            _dispatcher.Invoke(() =>
            {
                if (loadVersion != _conversationLoadVersion) return;
                // Ids already on screen; new server messages go through AddOrUpdateCurrentMessage,
                // which can also merge a pending copy.
                var seenIds = new HashSet<Guid>(CurrentMessages.Select(m => m.Id));
                foreach (var msg in apiHistory)
                {
                    if (!seenIds.Contains(msg.Id))
                    {
                        msg.IsMe = msg.SenderId.ToString() == _userSession.CurrentUserId;
                        ResolveSenderDisplayName(msg);
                        AddOrUpdateCurrentMessage(msg);
                        seenIds.Add(msg.Id);
                    }
                    else
                    {
                        // For a message already on screen, only a missing sender name and the
                        // own-message read tick are taken from the server.
                        var existing = CurrentMessages.FirstOrDefault(m => m.Id == msg.Id);
                        if (existing != null && string.IsNullOrEmpty(existing.SenderDisplayName) && !string.IsNullOrEmpty(msg.SenderDisplayName))
                        {
                            existing.SenderDisplayName = msg.SenderDisplayName;
                        }

                        // Own-message ticks must also survive a reload.
                        if (existing != null && existing.IsMe && msg.IsRead && !existing.IsRead)
                            existing.IsRead = true;
                    }
                }
            });
        }
    }

    /// <summary>
    /// Steps: show cached contacts with cached presence, connect the chat hub (giving up offline if
    /// it fails), connect the call hub, correct the user id, drain the outbox, then replace the
    /// list with the server's, join groups and load mutes. Any exception is logged and leaves
    /// whatever list is already showing.
    /// </summary>
    private async Task InitializeConnectionAndUsersAsync()
    {
        try
        {
            // 1. Load Users from local DB sync/cache (show list immediately for zero-latency startup)
            var localUsers = await _localDb.GetUsersAsync();
            // Cached presence is seeded onto the cached users before they are shown, so the first
            // paint already has statuses.
            if (localUsers != null && localUsers.Any())
            {
                // Seed cached presence so offline startup shows last-known
                // Online/Busy/Away instead of every contact reading Offline.
                try
                {
                    // Any failure here, a duplicate user id in the presence rows included, loses
                    // only the presence seed.
                    var cached = (await _localDb.GetAllUserPresenceAsync())
                        .ToDictionary(p => p.UserId, p => p.Status);
                    foreach (var cu in localUsers)
                    {
                        if (cu != null && cached.TryGetValue(cu.StringId, out var s)
                            && Enum.TryParse<UserStatus>(s, true, out var parsed))
                        {
                            cu.Status = parsed;
                        }
                    }
                }
                catch (Exception ex) { Log.Warning(ex, "Failed to seed cached presence — continuing without it"); }

                _dispatcher.Invoke(() =>
                {
                    // Rebuilt in full, and the signed-in user's own row is left out.
                    _allChats.Clear();
                    FilteredChats.Clear();
                    foreach (var user in localUsers)
                    {
                        // Check user is not null and not the current logged in user
                        if (user != null && user.StringId != _userSession.CurrentUserId)
                        {
                            _allChats.Add(user);
                            FilteredChats.Add(user);
                        }
                    }

                    if (FilteredChats.Count > 0)
                    {
                        // The first chat opens on its own when the cache has any.
                        SelectedChatUser = FilteredChats[0];
                    }
                });

                RefreshPhotosFor(_allChats);
            }

            // 2. Connect to ChatHub on the server, pulling latest contacts and updated presence.
            // ConnectAsync returns the server-computed user id, which lets us
            // correct a self-id mismatch instead of silently opening an empty
            // conversation against a different user row.
            var resolvedUserId = await _chatService.ConnectAsync(_userSession.CurrentUserId);

            // Fail-fast: if the hub never connected there is nothing worth
            // proceeding with.
            if (resolvedUserId == null)
            {
                // A failed connect stops startup here: the offline banner shows over the cached
                // list, and the server list, group joins and outbox drain are skipped.
                _dispatcher.Invoke(() => { IsOnline = false; });
                Log.Warning("ChatHub connect failed — showing offline banner instead of an empty-looking chat list");
                return;
            }

            // Connect to CallHub to allow receiving incoming calls from contacts
            await _callService.ConnectAsync(resolvedUserId ?? _userSession.CurrentUserId);

            if (resolvedUserId != null && resolvedUserId != _userSession.CurrentUserId)
            {
                // The server's id replaces the session's, so every later conversation id is built
                // from the corrected value.
                _userSession.CurrentUserId = resolvedUserId;
                _dispatcher.Invoke(() => OnPropertyChanged(nameof(CurrentUserDisplayName)));
                // Refresh the open chat's details against the corrected id.
                if (SelectedChatUser != null) _dispatcher.Invoke(RefreshGroupDetails);
            }

            // Drain queued messages
            _ = ProcessOfflineQueueAsync();

            // The all-users call starts here and is awaited only at the end, so it runs while
            // groups are joined and the list is rebuilt.
            var apiUsers = await _chatService.GetChatUsersAsync(_userSession.CurrentUserId);
            var allUsersTask = _chatService.GetAllUsersAsync(_userSession.CurrentUserId);
            if (apiUsers != null && apiUsers.Any())
            {
                // The server list can include the user's own row; its name becomes the header name
                // before the row is filtered out below.
                var currentUser = apiUsers.FirstOrDefault(u => u != null && u.StringId == _userSession.CurrentUserId);
                if (currentUser != null)
                {
                    _dispatcher.Invoke(() => CurrentUserDisplayName = currentUser.DisplayName ?? _userSession.CurrentUserId);
                    RefreshUserPhoto(_userSession.CurrentUserId);
                }

                // Joined one after another before the list is shown, so group pushes start
                // arriving for every listed group.
                foreach (var group in apiUsers.Where(u => u != null && u.IsGroup))
                {
                    await _chatService.JoinGroupAsync(group.StringId);
                }
                await _localDb.SaveUsersAsync(apiUsers);
                
                _dispatcher.Invoke(() =>
                {
                    // The list is replaced in full but the selection is kept; only a chat-less
                    // window gets the first chat opened.
                    _allChats.Clear();
                    FilteredChats.Clear();
                    foreach (var u in apiUsers)
                    {
                        if (u != null && u.StringId != _userSession.CurrentUserId)
                        {
                            _allChats.Add(u);
                            FilteredChats.Add(u);
                        }
                    }

                    if (SelectedChatUser == null && FilteredChats.Count > 0)
                    {
                        SelectedChatUser = FilteredChats[0];
                    }
                });

                RefreshPhotosFor(_allChats);

                _ = LoadMutesAsync();
            }

            var allUsers = await allUsersTask;
            if (allUsers != null)
            {
                // Without a server answer the search list keeps its previous contents, empty at
                // first start.
                _allUsersForSearch = allUsers.Where(u => u != null && u.StringId != _userSession.CurrentUserId).ToList();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InitializeConnectionAndUsersAsync failed — chat list will be empty");
        }
    }

    /// <summary>Download the selected file attachment to a path the user picks.</summary>
    [RelayCommand]
    private async Task DownloadFileAsync(ChatMessage? clickedMessage)
    {
        // The RelayCommand attribute generates DownloadFileCommand for this method. Only file
        // messages with a server URL can be downloaded.
        if (clickedMessage == null || clickedMessage.Type != MessageType.File || string.IsNullOrEmpty(clickedMessage.AttachmentUrl))
            return;

        if (!_connectivity.IsOnline)
        {
            _dialogService.ShowError("Offline", "You're offline — downloading files requires an internet connection.");
            return;
        }

        // "downloaded_file" is suggested when the message carries no file name.
        string fileName = clickedMessage.AttachmentFileName ?? "downloaded_file";
        string? savePath = _fileService.GetSaveFilePath(fileName);

        // A cancelled save dialog returns null or empty and nothing is downloaded.
        if (string.IsNullOrEmpty(savePath)) return;

        try
        {
            byte[] fileBytes = await _chatService.DownloadAttachmentAsync(clickedMessage.AttachmentUrl);
            await File.WriteAllBytesAsync(savePath, fileBytes);
            _dialogService.ShowMessage("Download Complete", "File downloaded successfully to:\n" + savePath);
        }
        catch (Exception ex)
        {
            _dialogService.ShowError("Download Error", "Error downloading file: " + ex.Message);
        }
    }

    /// <summary>
    /// Logs the request and shows any exception from the core; a message or chat that is missing is
    /// only logged.
    /// </summary>
    private async Task DeleteMessageAsync(ChatMessage? msg)
    {
        if (msg == null || SelectedChatUser == null)
        {
            Log.Warning("[Delete] ignored: message={HasMsg} chat={HasChat}", msg != null, SelectedChatUser != null);
            return;
        }
        Log.Information("[Delete] asked for message {Id}", msg.Id);
        try
        {
            await DeleteMessageCoreAsync(msg);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Delete] failed for message {Id}", msg.Id);
            _dialogService.ShowError("Delete Message", "The message could not be deleted: " + ex.Message);
        }
    }

    /// <summary>
    /// Confirms, removes the bubble, fixes the list preview, deletes locally, then tells the
    /// server. A server failure throws after the local removal, and the caller shows the error.
    /// </summary>
    private async Task DeleteMessageCoreAsync(ChatMessage msg)
    {
        if (SelectedChatUser == null) return;

        var confirmed = await _dialogService.AskQuestionAsync("Delete Message", "Are you sure you want to delete this message?");
        Log.Information("[Delete] confirmed={Confirmed} for message {Id}", confirmed, msg.Id);
        if (!confirmed) return;

        // Check whether this was the last visible message before removing it.
        var wasLastVisible = CurrentMessages.LastOrDefault(m => !m.IsDeleted) == msg;
        // Marked deleted before removal, so any other reference to this object reads as deleted
        // too.
        msg.IsDeleted = true;
        RemoveCurrentMessage(msg.Id);

        // The row preview changes only when the deleted message was the newest visible one; it
        // becomes the next newest, or empty.
        if (wasLastVisible)
        {
            SelectedChatUser.SubTitle = ListPreviewLine(SelectedChatUser, CurrentMessages.LastOrDefault(m => !m.IsDeleted));
        }

        await _localDb.DeleteMessageAsync(msg.Id);
        
        var conversationId = SelectedChatUser.IsGroup 
            ? SelectedChatUser.StringId 
            : (string.Compare(_userSession.CurrentUserId, SelectedChatUser.StringId) < 0 
                ? _userSession.CurrentUserId + "_" + SelectedChatUser.StringId 
                : SelectedChatUser.StringId + "_" + _userSession.CurrentUserId);

        await _chatService.DeleteMessageAsync(msg.Id, conversationId);
    }

    /// <summary>
    /// The open group's id is used when the open chat is a group; otherwise the id is built from
    /// the user and the message's sender, with the same smaller-first order as elsewhere.
    /// </summary>
    private string ResolveConversationId(ChatMessage msg)
    {
        if (SelectedChatUser != null && SelectedChatUser.IsGroup) return SelectedChatUser.StringId;
        return string.Compare(_userSession.CurrentUserId, msg.SenderId.ToString()) >= 0
            ? $"{msg.SenderId}_{_userSession.CurrentUserId}"
            : $"{_userSession.CurrentUserId}_{msg.SenderId}";
    }

    /// <summary>
    /// The server toggles the emoji, adding or removing it; the new list comes back through
    /// MessageReactionsChanged.
    /// </summary>
    private async Task ReactAsync(ChatMessage? message, string emoji)
    {
        if (message == null || string.IsNullOrWhiteSpace(emoji)) return;
        await _chatService.ToggleReactionAsync(message.Id, ResolveConversationId(message), emoji);
    }

    private Task ReactAsync(ReactionCommandArgs? args)
        => args == null ? Task.CompletedTask : ReactAsync(args.Message, args.Emoji);

    /// <summary>
    /// The chip carries only a message id, so the message is found among those loaded; if it is not
    /// on screen ReactAsync receives null and does nothing.
    /// </summary>
    private Task ReactToChipAsync(ReactionGroup? group)
    {
        if (group == null) return Task.CompletedTask;
        var message = CurrentMessages.FirstOrDefault(m => m.Id == group.MessageId);
        return ReactAsync(message, group.Emoji);
    }

    /// <summary>
    /// Replaces the reactions of a loaded message, redraws it and stores it; reactions for a
    /// message not on screen are ignored.
    /// </summary>
    private void OnMessageReactionsChanged(Guid messageId, List<MessageReaction> reactions)
    {
        _dispatcher.Invoke(() =>
        {
            var message = CurrentMessages.FirstOrDefault(m => m.Id == messageId);
            if (message == null) return;

            message.Reactions = reactions ?? new List<MessageReaction>();
            // The message is stamped with the signed-in user's id, or null when that id is not a
            // Guid.
            message.CurrentUserId = Guid.TryParse(_userSession.CurrentUserId, out var me) ? me : null;

            // Remove and reinsert at the same index raise the change events that make the bubble
            // redraw.
            var index = CurrentMessages.IndexOf(message);
            if (index >= 0)
            {
                CurrentMessages.RemoveAt(index);
                CurrentMessages.Insert(index, message);
            }

            _ = _localDb.SaveMessageAsync(message);
        });
    }

    /// <summary>
    /// Null with no open chat, or when either id is empty. Unlike the other builders this compares
    /// ordinally, so case decides the order.
    /// </summary>
    private string? CurrentConversationId()
    {
        if (SelectedChatUser == null) return null;
        if (SelectedChatUser.IsGroup) return SelectedChatUser.StringId;

        var me = _userSession.CurrentUserId;
        var other = SelectedChatUser.StringId;
        if (string.IsNullOrEmpty(me) || string.IsNullOrEmpty(other)) return null;

        // Example: user "b" with contact "a" gives "a_b".
        return string.Compare(me, other, StringComparison.Ordinal) >= 0
            ? other + "_" + me
            : me + "_" + other;
    }

    /// <summary>Reconnect the chat and call hubs after the connection was lost.</summary>
    public async Task ReconnectAsync()
    {
        // Tear the dead connection down first: WithAutomaticReconnect on a
        // fresh HubConnection never fires after a DNS/network failure, and a
        // half-open hub would collect duplicate handlers on the next connect.
        try { await _chatService.DisconnectAsync(); } catch { }

        // A null result means the hub did not connect: the banner goes offline and calls and
        // groups stay disconnected.
        var resolved = await _chatService.ConnectAsync(_userSession.CurrentUserId);
        if (resolved == null)
        {
            _dispatcher.Invoke(() => { IsOnline = false; });
            Log.Warning("ReconnectAsync: hub connect failed after resume");
            return;
        }

        // The id is corrected as at startup, so later conversation ids use the server's value.
        if (resolved != _userSession.CurrentUserId)
        {
            _userSession.CurrentUserId = resolved;
            _dispatcher.Invoke(() => OnPropertyChanged(nameof(CurrentUserDisplayName)));
        }

        // The call hub is connected with the id the chat hub resolved, and groups are rejoined
        // after it.
        await _callService.ConnectAsync(resolved);
        await RejoinGroupsAsync();
    }

    /// <summary>The hub loses its group memberships with the connection, so
    /// every reconnect must put the user back into their groups.</summary>
    private async Task RejoinGroupsAsync()
    {
        // A snapshot list, so changes to _allChats during the awaits cannot break the loop.
        foreach (var group in _allChats.Where(u => u != null && u.IsGroup).ToList())
        {
            // One group failing to join does not stop the rest.
            try { await _chatService.JoinGroupAsync(group.StringId); }
            catch { }
        }
    }

    /// <summary>
    /// Reloads the open chat through the same versioned path as opening it.
    /// </summary>
    public async Task RefreshCurrentConversationAsync()
    {
        var selected = SelectedChatUser;
        if (selected == null) return;
        await LoadConversationAsync(selected.StringId, selected.IsGroup);
    }

    public async Task MarkCurrentConversationReadAsync()
    {
        var conversationId = CurrentConversationId();
        if (string.IsNullOrEmpty(conversationId)) return;

        // Acknowledge through the newest incoming message actually held, not
        // "now": that would also cover messages not yet loaded.
        var newest = CurrentMessages.LastOrDefault(m => !m.IsMe);
        // With no incoming message loaded there is nothing to acknowledge, and no call is made.
        if (newest == null || newest.Id == Guid.Empty) return;
        await _chatService.MarkConversationReadAsync(conversationId, newest.Id);
    }
    /// <summary>
    /// The newest read time reported by another participant in the open chat; reset to its minimum
    /// whenever the selection changes.
    /// </summary>
    private DateTime _othersReadWatermarkUtc;

    /// <summary>
    /// Marks the user's own messages as read up to another participant's reported time. Reports for
    /// other chats, the user's own reads and reports older than the watermark are dropped.
    /// </summary>
    private void OnConversationRead(string conversationId, string userId, string userName, DateTime readAtUtc)
    {
        _dispatcher.Invoke(() =>
        {
            if (!string.Equals(conversationId, CurrentConversationId(), StringComparison.OrdinalIgnoreCase)) return;
            if (string.Equals(userId, _userSession.CurrentUserId, StringComparison.OrdinalIgnoreCase)) return;
            // Ticks are cumulative: one report of an older point must not
            // un-read messages a newer report already marked.
            if (readAtUtc <= _othersReadWatermarkUtc) return;
            // The watermark moves forward even for groups, so an older report arriving later is
            // still ignored.
            _othersReadWatermarkUtc = readAtUtc;

            // Group chats can't enumerate "who has read", so no tick.
            if (SelectedChatUser?.IsGroup ?? false) return;

            // Walks the whole list; messages already read or not the user's own are skipped.
            for (int i = 0; i < CurrentMessages.Count; i++)
            {
                var m = CurrentMessages[i];
                if (!m.IsMe || m.IsRead) continue;
                // The watermark is UTC; compare the message timestamp as UTC too.
                if (DateTime.SpecifyKind(m.Timestamp, DateTimeKind.Utc) > readAtUtc) continue;
                // Example: a read report at 10:05 UTC ticks the user's messages up to 10:05 and
                // leaves a 10:06 message unticked.
                m.IsRead = true;

                // Raising IsRead alone repaints nothing, so re-insert the item.
                CurrentMessages.RemoveAt(i);
                CurrentMessages.Insert(i, m);
            }
        });
    }

    /// <summary>
    /// A pushed delete removes the bubble and fixes the row preview when it was the newest; the
    /// local row is deleted even when the message is not on screen.
    /// </summary>
    private void OnMessageDeleted(Guid messageId)
    {
        _dispatcher.Invoke(() =>
        {
            var existing = CurrentMessages.FirstOrDefault(m => m.Id == messageId);
            if (existing != null)
            {
                var wasLastVisible = CurrentMessages.LastOrDefault(m => !m.IsDeleted) == existing;
                RemoveCurrentMessage(messageId);
                if (wasLastVisible)
                {
                    var selected = SelectedChatUser;
                    if (selected != null)
                        selected.SubTitle = ListPreviewLine(selected, CurrentMessages.LastOrDefault(m => !m.IsDeleted));
                }
            }
            _ = _localDb.DeleteMessageAsync(messageId);
        });
    }

    /// <summary>What a chat-list row shows for its latest message.</summary>
    internal string ListPreviewLine(ChatUser chat, ChatMessage? last)
    {
        // A chat with no visible message left shows an empty preview.
        if (last == null) return string.Empty;

        // Cut to 60 characters; a file sent without text shows its file name instead.
        var text = TruncatePreview(PreviewText(last), 60);
        if (string.IsNullOrWhiteSpace(text) && !string.IsNullOrEmpty(last.AttachmentFileName))
            text = last.AttachmentFileName!;

        var mine = last.SenderId.ToString() == _userSession.CurrentUserId;
        // Direct chats show the text alone; groups prefix it with the sender.
        if (!chat.IsGroup) return text;
        var who = !string.IsNullOrWhiteSpace(last.SenderDisplayName) ? last.SenderDisplayName!
                : !string.IsNullOrWhiteSpace(last.SenderName) ? last.SenderName!
                : "Someone";
        // Groups show "You: text" for the user's own message, otherwise the sender's name,
        // SenderName, or "Someone" before a colon.
        return mine ? "You: " + text : who + ": " + text;
    }

    /// <summary>
    /// Only loaded messages change; an edit to a message not on screen is not applied to the local
    /// cache.
    /// </summary>
    private void OnMessageEdited(Guid messageId, string newContent)
    {
        _dispatcher.Invoke(() =>
        {
            var existing = CurrentMessages.FirstOrDefault(m => m.Id == messageId);
            if (existing != null)
            {
                existing.Content = newContent;
                existing.IsEdited = true;
                
                int idx = CurrentMessages.IndexOf(existing);
                if (idx >= 0)
                {
                    CurrentMessages.RemoveAt(idx);
                    CurrentMessages.Insert(idx, existing);
                    // Stored after the redraw, so the cache holds the edited text too.
                    _ = _localDb.SaveMessageAsync(existing);
                }
            }
        });
    }

    // One drain at a time: a reconnect racing startup would otherwise send the
    // same queued message twice.
    private readonly System.Threading.SemaphoreSlim _offlineQueueGate = new(1, 1);

    /// <summary>
    /// WaitAsync(0) returns false at once when a drain is under way, so a second caller skips
    /// instead of waiting and queueing a duplicate send.
    /// </summary>
    private async Task ProcessOfflineQueueAsync()
    {
        if (!await _offlineQueueGate.WaitAsync(0)) return;
        try { await ProcessOfflineQueueCoreAsync(); }
        finally { _offlineQueueGate.Release(); }
    }

    /// <summary>
    /// Sends queued messages in the order GetPendingAsync gives them. Success removes the entry and
    /// clears the stored pending flag. A permanent refusal does the same and also marks the bubble
    /// failed and tells the user. Any other failure ends the drain, leaving this entry and the rest
    /// for the next drain.
    /// </summary>
    private async Task ProcessOfflineQueueCoreAsync()
    {
        // Durable outbox: unacked messages survive a SignalR drop and an
        // app kill. Attempts are counted on the row.
        var pending = await _outbox.GetPendingAsync();
        // An empty outbox ends the drain without touching the hub.
        if (pending.Count == 0) return;

        foreach (var msg in pending)
        {
            try
            {
                // The attempt is counted before the send, so an entry that crashes the app
                // mid-send still has the try recorded.
                await _outbox.RecordAttemptAsync(msg.MessageId);
                if (msg.IsGroup)
                {
                    // Mentions travel as a comma-separated list of ids.
                    var groupMentions = (msg.MentionedUserIds ?? "")
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => Guid.TryParse(s, out var g) ? g : (Guid?)null)
                        .Where(g => g.HasValue).Select(g => g!.Value).ToList();
                    // Mention ids are parsed back from the comma form; a piece that is not a Guid
                    // is dropped.
                    await _chatService.SendGroupMessageWithMentionsAsync(msg.SenderId, msg.ConversationId, msg.Content, msg.Type, msg.AttachmentFileName, msg.AttachmentUrl,
                        msg.ReplyToMessageId, msg.MessageId, groupMentions);
                }
                else
                {
                    // RecipientId is used when the entry has one, and the conversation id
                    // otherwise.
                    await _chatService.SendDirectMessageAsync(msg.SenderId, msg.RecipientId ?? msg.ConversationId, msg.Content, msg.Type, msg.AttachmentFileName, msg.AttachmentUrl,
                        msg.ReplyToMessageId, msg.MessageId);
                }

                await _outbox.RemoveAsync(msg.MessageId);
                // The stored copy is found by loading its conversation and matching the id; a
                // missing copy is skipped.
                var queued = (await _localDb.GetMessagesAsync(msg.ConversationId))?.FirstOrDefault(m => m.Id == msg.MessageId);
                if (queued != null)
                {
                    queued.IsSyncPending = false;
                    await _localDb.SaveMessageAsync(queued);
                }
            }
            catch (Exception ex) when (OutboxFailure.IsPermanent(ex))
            {
                // The server refused THIS message for good (a file above the upload
                // limit, a type the chat does not accept). Stop retrying and say
                // what happened, once.
                await _outbox.RemoveAsync(msg.MessageId);

                var stranded = (await _localDb.GetMessagesAsync(msg.ConversationId))
                    ?.FirstOrDefault(m => m.Id == msg.MessageId);
                if (stranded != null)
                {
                    stranded.IsSyncPending = false;
                    await _localDb.SaveMessageAsync(stranded);
                }

                // The reason text comes from the exception and is shown to the user together with
                // a preview of the lost message.
                var reason = OutboxFailure.Reason(ex);
                _dispatcher.Invoke(() =>
                {
                    var shown = CurrentMessages.FirstOrDefault(m => m.Id == msg.MessageId);
                    if (shown != null) shown.IsFailed = true;

                    // The preview is plain text cut to 60 characters plus "…", so RTF content
                    // reads cleanly in the dialog.
                    var text = ExtractPlainText(msg.Content);
                    var preview = text.Length > 60 ? text.Substring(0, 60) + "…" : text;
                    _dialogService.ShowError(
                        "Message not sent",
                        $"A message you wrote while offline could not be sent:\n\n\"{preview}\"\n\n{reason}");
                });
            }
            catch
            {
                // Transient (offline again, server blip) — leave it queued for
                // the next reconnect rather than burning its attempts.
                return;
            }
        }
    }

    #region Voice & Files

    /// <summary>
    /// Records to a new WAV file under the local application data folder, named with a fresh Guid
    /// so recordings never overwrite each other; the folder is created on first use.
    /// </summary>
    private void StartRecording()
    {
        IsRecording = true;
        RecordingDuration = "00:00";
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var tempDir = System.IO.Path.Combine(localAppData, "Telnotor", "Temp");
        if (!System.IO.Directory.Exists(tempDir))
        {
            System.IO.Directory.CreateDirectory(tempDir);
        }
        _currentAudioFilePath = System.IO.Path.Combine(tempDir, $"voice_note_{Guid.NewGuid()}.wav");
        _audioService.StartRecording(_currentAudioFilePath);
    }

    /// <summary>
    /// Ignored unless a recording is under way. After stopping, a short pause lets the file be
    /// finished before it is checked and sent.
    /// </summary>
    private async Task StopAndSendRecordingAsync()
    {
        if (!IsRecording || string.IsNullOrEmpty(_currentAudioFilePath)) return;
        IsRecording = false;
        await _audioService.StopRecordingAsync();

        // Give Windows a brief moment to flush/close the WAV write handle before upload.
        await Task.Delay(100);

        var info = new System.IO.FileInfo(_currentAudioFilePath);
        // 44 bytes is the size of a standard WAV header, so a file of this size or smaller holds
        // no audio samples.
        if (!info.Exists || info.Length <= 44)
        {
            _currentAudioFilePath = null;
            _dialogService.ShowError("Recording Error", "No audio was recorded. Please check microphone permission/input and try again.");
            return;
        }

        // The recording is attached and sent through the normal send path, with its size check and
        // upload.
        AttachedFilePath = _currentAudioFilePath;
        await SendMessageAsync(null);
        // Cleared after the send attempt, whatever its result.
        _currentAudioFilePath = null;
    }

    /// <summary>
    /// Stops the recorder and deletes the unsent file; a delete that fails is ignored.
    /// </summary>
    private async Task CancelRecordingAsync()
    {
        if (!IsRecording) return;
        IsRecording = false;
        await _audioService.StopRecordingAsync();
        if (!string.IsNullOrEmpty(_currentAudioFilePath) && System.IO.File.Exists(_currentAudioFilePath))
        {
            try { System.IO.File.Delete(_currentAudioFilePath); } catch { }
        }
        _currentAudioFilePath = null;
    }

    /// <summary>
    /// Shown as minutes and seconds; an hour or more wraps, because "mm" holds only the minutes
    /// part.
    /// </summary>
    private void OnRecordingTimeChanged(object? sender, TimeSpan time)
    {
        _dispatcher.Invoke(() => { RecordingDuration = time.ToString(@"mm\:ss"); });
    }

    /// <summary>
    /// Progress is sent only to the bubble that started playback; reports with nothing playing are
    /// ignored.
    /// </summary>
    private void OnPlaybackPositionChanged(object? sender, double seconds)
    {
        if (_currentlyPlayingMessage != null)
            _dispatcher.Invoke(() => { _currentlyPlayingMessage.AudioProgress = seconds; });
    }

    private void OnPlaybackDurationChanged(object? sender, double duration)
    {
        if (_currentlyPlayingMessage != null)
            _dispatcher.Invoke(() => { _currentlyPlayingMessage.AudioMaximum = duration; });
    }

    /// <summary>
    /// Resets the bubble's play state and progress, then forgets it, so the next position report
    /// goes nowhere.
    /// </summary>
    private void OnPlaybackEnded(object? sender, EventArgs e)
    {
        if (_currentlyPlayingMessage != null)
        {
            _dispatcher.Invoke(() =>
            {
                _currentlyPlayingMessage.IsPlaying = false;
                _currentlyPlayingMessage.AudioProgress = 0;
                _currentlyPlayingMessage = null;
            });
        }
    }

    /// <summary>
    /// A message without a URL shows an error. Starting a new clip resets the previous bubble. The
    /// clip is downloaded once to a temp file named after the message id, marked as from the
    /// internet, then played.
    /// </summary>
    private async Task PlayAudioAsync(ChatMessage? message)
    {
        if (message == null || string.IsNullOrEmpty(message.AttachmentUrl))
        {
            _dialogService.ShowError("Playback Error", "This audio clip has no download URL and cannot be played.");
            return;
        }

        if (_currentlyPlayingMessage != null && _currentlyPlayingMessage != message)
        {
            _currentlyPlayingMessage.IsPlaying = false;
            _currentlyPlayingMessage.AudioProgress = 0;
        }

        _currentlyPlayingMessage = message;

        try
        {
            string ext = GarvaRio.Core.Security.SafeAttachment.AudioExtension(message.AttachmentFileName);
            // Named by message id, so playing the same clip again reuses the download.
            var tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"rnchat_audio_{message.Id}{ext}");

            if (System.IO.File.Exists(tempFile))
            {
                var info = new System.IO.FileInfo(tempFile);
                // An empty file left by an earlier failed write is deleted, so it is downloaded
                // again.
                if (info.Length == 0)
                {
                    System.IO.File.Delete(tempFile);
                }
            }

            if (!System.IO.File.Exists(tempFile))
            {
                var bytes = await _chatService.DownloadAttachmentAsync(message.AttachmentUrl);
                
                // An empty download throws into the catch below, which resets the bubble and shows
                // the message.
                if (bytes == null || bytes.Length == 0)
                {
                    throw new Exception("Downloaded file is empty. The audio may not have been uploaded correctly.");
                }

                await System.IO.File.WriteAllBytesAsync(tempFile, bytes);
                GarvaRio.Core.Security.SafeAttachment.MarkFromInternet(tempFile);
            }

            message.IsPlaying = true;
            _audioService.PlayAudio(tempFile);
        }
        catch (Exception ex)
        {
            message.IsPlaying = false;
            _currentlyPlayingMessage = null;
            _dialogService.ShowError("Playback Error", "Could not play audio: " + ex.Message);
        }
    }

    /// <summary>
    /// Runnable files are refused. Others are downloaded once to a temp path, marked as from the
    /// internet, and opened with the system's default program.
    /// </summary>
    private async Task OpenFileAsync(ChatMessage? msg)
    {
        if (msg == null || string.IsNullOrEmpty(msg.AttachmentUrl)) return;

        // Programs and scripts are never opened straight from a chat.
        if (GarvaRio.Core.Security.SafeAttachment.IsRunnable(msg.AttachmentFileName))
        {
            _dialogService.ShowMessage(
                "Saved files only",
                "For your safety, programs and scripts can't be opened straight from a chat. Use Save to keep the file, and only run it if you trust where it came from.");
            return;
        }

        try
        {
            var src = msg.AttachmentUrl;
            var tempFile = GarvaRio.Core.Security.SafeAttachment.TempPathFor(
                msg.Id.ToString("N"), msg.AttachmentFileName);
            // An earlier download at the same temp path is reused without fetching again.
            if (!System.IO.File.Exists(tempFile))
            {
                var bytes = await _chatService.DownloadAttachmentAsync(src);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(tempFile)!);
                await System.IO.File.WriteAllBytesAsync(tempFile, bytes);
                GarvaRio.Core.Security.SafeAttachment.MarkFromInternet(tempFile);
            }
            // UseShellExecute hands the file to the shell, which opens it with the program
            // registered for its type.
            new System.Diagnostics.Process { StartInfo = new System.Diagnostics.ProcessStartInfo(tempFile) { UseShellExecute = true } }.Start();
        }
        catch (Exception ex)
        {
            _dialogService.ShowError("Error", "Could not open file: " + ex.Message);
        }
    }

    /// <summary>
    /// The info panel is closed so the scroll shows in the message list at once.
    /// </summary>
    private void GoToMessage(ChatMessage? msg)
    {
        if (msg == null) return;
        // Close the Info panel so that the user sees the scroll happening instantly in the chat window
        IsInfoOpen = false;
        ScrollToMessageRequested?.Invoke(this, msg.Id);
    }

    #endregion

    #region Pinned Messages

    /// <summary>Pinned messages of the open conversation, in the order the
    /// strip, counter and cycling assume.</summary>
    public ObservableCollection<PinnedMessage> PinnedMessages { get; } = new();

    /// <summary>
    /// Raised by OnPinsChanged whenever the list is replaced.
    /// </summary>
    public bool HasPins => PinnedMessages.Count > 0;

    /// <summary>
    /// May run past the end after a replacement; CurrentPin and PinCounterText clamp it to the last
    /// pin.
    /// </summary>
    private int _pinIndex;
    public int PinIndex
    {
        get => _pinIndex;
        set
        {
            _pinIndex = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CurrentPin));
            OnPropertyChanged(nameof(PinCounterText));
        }
    }

    /// <summary>The pin the strip currently shows. The index wraps in
    /// <see cref="NextPinCommand"/>; the bound value always points at a real
    /// entry of the list.</summary>
    public PinnedMessage? CurrentPin =>
        PinnedMessages.Count == 0 ? null : PinnedMessages[Math.Min(_pinIndex, PinnedMessages.Count - 1)];

    /// <summary>The counter is shown only when there is more than one pin.</summary>
    public string PinCounterText =>
        PinnedMessages.Count > 1
            ? $"Pinned {Math.Min(_pinIndex, PinnedMessages.Count - 1) + 1} of {PinnedMessages.Count}"
            : "Pinned";

    /// <summary>
    /// Decides between pin and unpin for TogglePinAsync.
    /// </summary>
    public bool IsPinned(Guid messageId) => PinnedMessages.Any(p => p.MessageId == messageId);

    /// <summary>
    /// Same ordering rule as the other conversation-id builders: the group id, or both user ids
    /// smaller-first joined by an underscore.
    /// </summary>
    private string? OpenConversationId
    {
        get
        {
            var chat = SelectedChatUser;
            if (chat == null) return null;
            return chat.IsGroup
                ? chat.StringId
                : string.Compare(_userSession.CurrentUserId, chat.StringId) < 0
                    ? _userSession.CurrentUserId + "_" + chat.StringId
                    : chat.StringId + "_" + _userSession.CurrentUserId;
        }
    }

    /// <summary>
    /// Errors are logged at debug level only; the strip keeps what it showed.
    /// </summary>
    private async Task RefreshPinsAsync(string conversationId)
    {
        try
        {
            var pins = await _chatService.GetPinnedMessagesAsync(conversationId);
            if (pins != null) OnPinsChanged(conversationId, pins);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[Chat] pins not loaded");
        }
    }

    /// <summary>
    /// Pins for any conversation but the open one are ignored. The list is replaced in full and the
    /// index goes back to the first pin.
    /// </summary>
    private void OnPinsChanged(string conversationId, List<PinnedMessage> pins)
    {
        if (!string.Equals(conversationId, OpenConversationId, StringComparison.OrdinalIgnoreCase))
            return;

        _dispatcher.Invoke(() =>
        {
            PinnedMessages.Clear();
            foreach (var pin in pins)
                PinnedMessages.Add(pin);
            _pinIndex = 0;
            OnPropertyChanged(nameof(HasPins));
            OnPropertyChanged(nameof(PinIndex));
            OnPropertyChanged(nameof(CurrentPin));
            OnPropertyChanged(nameof(PinCounterText));
        });
    }

    private Task TogglePinAsync(ChatMessage? msg) =>
        msg == null ? Task.CompletedTask : SetPinnedAsync(msg.Id, !IsPinned(msg.Id));

    /// <summary>
    /// A null result means the server lacks the command; a result that is not Ok carries the
    /// server's reason. A success reloads the pins, so this window shows its own change without
    /// waiting for the hub.
    /// </summary>
    private async Task SetPinnedAsync(Guid messageId, bool pin)
    {
        try
        {
            var result = pin
                ? await _chatService.PinMessageAsync(messageId)
                : await _chatService.UnpinMessageAsync(messageId);

            if (result == null)
            {
                // Null is how this API reports "the server predates the command",
                // and must not read as success — the pin simply didn't happen.
                _dialogService.ShowMessage("Pin", "Pinning isn't available yet on your company's server.");
                return;
            }

            if (!result.Ok)
            {
                _dialogService.ShowMessage("Pin", result.Error ?? "That message can't be pinned.");
                return;
            }

            // Refresh regardless of the hub echo: the window doing the acting
            // must see its own change.
            var conversationId = OpenConversationId;
            if (conversationId != null) await RefreshPinsAsync(conversationId);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Chat] pin change failed");
            _dialogService.ShowError("Pin", "The pin could not be changed. Check the connection and try again.");
        }
    }

    /// <summary>
    /// Wraps around: with 3 pins, index 2 goes to 0.
    /// </summary>
    private void NextPin()
    {
        if (PinnedMessages.Count > 0)
            PinIndex = (PinIndex + 1) % PinnedMessages.Count;
    }

    /// <summary>
    /// Only a pinned message loaded in the list can be scrolled to; an older one gets an
    /// explanation instead.
    /// </summary>
    private void OpenCurrentPin()
    {
        var pin = CurrentPin;
        if (pin == null) return;

        var loaded = CurrentMessages.FirstOrDefault(m => m.Id == pin.MessageId);
        if (loaded != null)
            GoToMessage(loaded);
        else
            _dialogService.ShowMessage("Pinned message",
                "That message is older than what is loaded in this chat.");
    }

    private Task UnpinCurrentAsync()
    {
        var pin = CurrentPin;
        return pin == null ? Task.CompletedTask : SetPinnedAsync(pin.MessageId, pin: false);
    }

    #endregion

    #region Mentions

    /// <summary>
    /// Members picked from the mention picker for the message being written; cleared on send and
    /// when another chat opens.
    /// </summary>
    private readonly List<ChatUser> _pendingMentions = new();

    /// <summary>The synthetic entry that mentions everyone in the group.</summary>
    public static readonly ChatUser MentionEveryone = new() { Id = Guid.Empty, DisplayName = "all" };

    /// <summary>Who can be mentioned in the open group: the loaded members,
    /// minus the current user and anyone without a name, after the
    /// all-mention.</summary>
    public IReadOnlyList<ChatUser> GetMentionCandidates()
    {
        // Direct chats have nobody to mention, so the list is empty.
        if (SelectedChatUser?.IsGroup != true) return Array.Empty<ChatUser>();

        // Guid.Empty rows and the "You" row are synthetic and left out. Members are deduplicated
        // by id and sorted by name, case ignored.
        var people = GroupMembers
            .Where(m => m.Id != Guid.Empty
                        && !string.Equals(m.StringId, _userSession.CurrentUserId, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(m.DisplayName)
                        && m.DisplayName != "You")
            .GroupBy(m => m.Id)
            .Select(g => g.First())
            .OrderBy(m => m.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The everyone entry always comes first.
        return new List<ChatUser> { MentionEveryone }.Concat(people).ToList();
    }

    /// <summary>Remember a mention chosen from the picker. Safe to call more
    /// than once for the same member.</summary>
    public void AddMention(ChatUser member)
    {
        // Null and a member already picked are ignored.
        if (member == null || _pendingMentions.Any(m => m.Id == member.Id)) return;
        _pendingMentions.Add(member);
    }

    /// <summary>Which picked members are still named in the text — deleting a
    /// name in the composer takes the mention back off.</summary>
    public static List<Guid> MentionsStillInText(string? plainText, IEnumerable<ChatUser> picked)
    {
        // The match is a case-insensitive "@" plus the display name anywhere in the text. Example:
        // for a picked member named "Ops", "hi @ops" keeps the mention, while deleting "@ops"
        // drops it.
        var text = plainText ?? string.Empty;
        return picked
            .Where(m => text.Contains("@" + m.DisplayName, StringComparison.CurrentCultureIgnoreCase))
            .Select(m => m.Id)
            .Distinct()
            .ToList();
    }

    #endregion

    #region Forward

    /// <summary>Only ordinary messages can be forwarded; cards (poll,
    /// event, auto-reply) belong to one conversation, and a message that has
    /// not been sent yet has nothing to forward.</summary>
    public static bool CanForward(ChatMessage? msg) =>
        msg != null && !msg.IsDeleted && !msg.IsCard && !msg.IsSyncPending
        && msg.Type >= MessageType.Text && msg.Type <= MessageType.File;

    /// <summary>
    /// Targets are every chat except the user's own. More than 20 picked is refused. The server
    /// forward is tried first, and copies are sent one by one when the server lacks it.
    /// </summary>
    private async Task ForwardAsync(ChatMessage? msg)
    {
        if (!CanForward(msg)) return;

        // Every chat in the list, except the user's own entry.
        var targets = _allChats
            .Where(c => !string.Equals(c.StringId, _userSession.CurrentUserId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var (selected, _) = await _dialogService.SelectUsersAsync("Forward to", targets, false);
        if (selected == null || selected.Count == 0) return;
        if (selected.Count > 20) { _dialogService.ShowMessage("Forward", "Choose at most 20 chats at a time."); return; }

        // Groups are sent as "group:" plus the id and direct chats as the bare id; the results'
        // Target uses the same form.
        var keys = selected.Select(c => c.IsGroup ? "group:" + c.StringId : c.StringId).ToList();
        try
        {
            var results = await _chatService.ForwardMessageAsync(msg!.Id, keys);
            // A null result means no server forward. The fallback resends content, type and
            // attachment as new messages, without reply or mentions, and shows nothing locally.
            if (results == null)
            {
                // No server support: fall back to sending a copy.
                foreach (var chat in selected)
                {
                    if (chat.IsGroup)
                        await _chatService.SendGroupMessageAsync(_userSession.CurrentUserId, chat.StringId, msg.Content, msg.Type, msg.AttachmentFileName, msg.AttachmentUrl);
                    else
                        await _chatService.SendDirectMessageAsync(_userSession.CurrentUserId, chat.StringId, msg.Content, msg.Type, msg.AttachmentFileName, msg.AttachmentUrl);
                }
                _dialogService.ShowMessage("Forwarded", selected.Count == 1
                    ? $"Sent to {selected[0].DisplayName}."
                    : $"Sent to {selected.Count} chats.");
                return;
            }

            // Persist+show each accepted copy that lands in the open chat.
            foreach (var result in results.Where(r => r.Ok && r.Message != null))
            {
                var copy = result.Message!;
                copy.CurrentUserId = Guid.TryParse(_userSession.CurrentUserId, out var me) ? me : null;
                copy.IsMe = true;
                copy.SenderDisplayName = "Me";
                await _localDb.SaveMessageAsync(copy);

                // Removes the six-character "group:" prefix to compare with the open chat's id.
                var target = result.Target.StartsWith("group:", StringComparison.OrdinalIgnoreCase)
                    ? result.Target.Substring(6) : result.Target;
                if (SelectedChatUser != null && string.Equals(SelectedChatUser.StringId, target, StringComparison.OrdinalIgnoreCase))
                    _dispatcher.Invoke(() => InsertCurrentMessageSorted(copy));
            }

            // The summary counts from the server results; when any failed, the first failure's
            // reason is shown.
            var failed = results.Where(r => !r.Ok).ToList();
            var okCount = results.Count - failed.Count;
            if (failed.Count == 0)
                _dialogService.ShowMessage("Forwarded", okCount == 1 ? "Forwarded to 1 chat." : $"Forwarded to {okCount} chats.");
            else
                _dialogService.ShowMessage("Forward", $"Forwarded to {okCount} of {results.Count} chats. {failed[0].Error ?? "Some chats could not be reached."}");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Chat] forward failed");
            _dialogService.ShowError("Forward", "The message could not be forwarded. Check the connection and try again.");
        }
    }

    #endregion

    #region Search result navigation

    /// <summary>Open the conversation a search hit belongs to and scroll to the
    /// hit. A hit that is not loaded in time still opens its chat.</summary>
    public async Task OpenSearchResultAsync(MessageSearchHit hit)
    {
        // Opens the hit's chat, then polls for the message to appear before scrolling.
        if (hit == null) return;

        var chat = _allChats.FirstOrDefault(c => string.Equals(c.StringId, hit.TargetId, StringComparison.OrdinalIgnoreCase));
        if (chat == null)
        {
            // Unknown chat (should not happen) — nothing to navigate to.
            _dialogService.ShowMessage("Search", "That chat is no longer in your list.");
            return;
        }

        // Reselecting the chat already open would reload it, so the selection changes only when
        // needed.
        if (!ReferenceEquals(SelectedChatUser, chat))
            SelectedChatUser = chat;

        // Wait for the conversation to load before scrolling — switching chats
        // clears the message list first. Bounded, so a missing hit degrades to
        // opening the chat rather than hanging.
        for (int i = 0; i < 40; i++)
        {
            // Up to 40 checks 200 ms apart, about eight seconds, before the message is reported as
            // gone.
            var loaded = CurrentMessages.FirstOrDefault(m => m.Id == hit.MessageId);
            if (loaded != null)
            {
                GoToMessage(loaded);
                return;
            }
            await Task.Delay(200);
        }

        _dialogService.ShowMessage("Search", "The message is no longer in this chat — it may have been deleted or cleared.");
    }

    #endregion

    #region Profile — pick, compress, upload, propagate

    /// <summary>
    /// Photo ids refreshed in this session, case ignored; RefreshUserPhoto adds to it under the
    /// lock so each photo is fetched once.
    /// </summary>
    private readonly HashSet<string> _photoRefreshedThisSession = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _photoRefreshLock = new();
    /// <summary>
    /// Static, so the limit of four concurrent photo refreshes is shared by every instance of this
    /// view model.
    /// </summary>
    private static readonly SemaphoreSlim PhotoRefreshGate = new(4, 4);

    /// <summary>
    /// Async void. The picked image is prepared, uploaded through the photo cache, shown from the
    /// cache, and other clients are told. A failure to notify is only logged, because the photo is
    /// already uploaded.
    /// </summary>
    private async void ChangeProfilePicture(object? param)
    {
        var pickedPath = await _fileService.PickImageFileAsync();
        if (string.IsNullOrEmpty(pickedPath)) return;

        try
        {
            // Prepare the picked image for upload.
            var bytes = await _fileService.PrepareProfilePhotoAsync(pickedPath);

            // The picker wrote a downscaled temp copy for us — don't leak it.
            if (Path.GetFileName(pickedPath).StartsWith(GarvaRio.Core.Profile.CameraCapturePage.TempFilePrefix, StringComparison.Ordinal))
            {
                // A temp copy from the camera page is deleted, and a failure to delete is ignored.
                try { File.Delete(pickedPath); } catch { }
            }

            if (bytes == null)
            {
                _dialogService.ShowError("Error", "Could not read that image.");
                return;
            }

            // Without a Guid session id there is no photo key, so nothing is uploaded.
            if (!Guid.TryParse(_userSession.CurrentUserId, out var selfId)) return;

            if (!await _photoCache.UploadSelfAsync(selfId, bytes))
            {
                _dialogService.ShowError("Error", "Failed to upload profile picture.");
                return;
            }

            // Show the freshly cached copy.
            CurrentUserFullProfilePictureUrl = _photoCache.GetCachedPath(selfId);

            try
            {
                await _chatService.UpdateProfilePictureAsync(_userSession.CurrentUserId);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Profile picture uploaded but notifying other clients failed");
            }
        }
        catch (Exception ex)
        {
            _dialogService.ShowError("Error", "Failed to update profile picture: " + ex.Message);
        }
    }

    /// <summary>Photos are keyed by the global auth id. Some contacts arrive
    /// without one; their chat id then serves as the photo id.</summary>
    private static string PhotoIdOf(ChatUser user) =>
        Guid.TryParse(user.ExternalProviderId, out _) ? user.ExternalProviderId! : user.StringId;

    /// <summary>Whether an entry's photo id is the given one.</summary>
    private static bool HasPhotoId(ChatUser user, string photoId) =>
        string.Equals(PhotoIdOf(user), photoId, StringComparison.OrdinalIgnoreCase);

    private async void RefreshUserPhoto(string photoId)
    {
        if (!Guid.TryParse(photoId, out var idGuid)) return;

        // Runs at most once per user per session.
        lock (_photoRefreshLock)
        {
            // A photo already refreshed this session is skipped; Add returning false means it was
            // already in the set.
            if (!_photoRefreshedThisSession.Add(photoId)) return;
        }

        var isSelf = string.Equals(photoId, _userSession.CurrentUserId, StringComparison.OrdinalIgnoreCase);

        string? path;
        try
        {
            // A burst of refreshes must not flood the photo service; four at
            // once is enough to keep the sidebar covered.
            await PhotoRefreshGate.WaitAsync();
            try
            {
                // The user's own photo goes through the self refresh and everyone else's through
                // the general refresh.
                path = isSelf
                    ? await _photoCache.RefreshSelfAsync(idGuid)
                    : await _photoCache.RefreshAsync(idGuid);
            }
            finally
            {
                PhotoRefreshGate.Release();
            }
        }
        catch
        {
            // A failed refresh is taken off the set, so a later call can try again.
            lock (_photoRefreshLock) { _photoRefreshedThisSession.Remove(photoId); }
            return;
        }

        // The new path is applied to every place showing this photo: list rows, the open chat, the
        // user's own header and panel members.
        _dispatcher.Invoke(() =>
        {
            // Match by photo id, not by chat id: placeholders with Guid.Empty
            // would otherwise all match each other.
            foreach (var u in _allChats.Where(u => HasPhotoId(u, photoId)))
                u.FullProfilePictureUrl = path;
            if (SelectedChatUser != null && HasPhotoId(SelectedChatUser, photoId))
                SelectedChatUser.FullProfilePictureUrl = path;
            if (isSelf)
                CurrentUserFullProfilePictureUrl = path;
            foreach (var m in GroupMembers.Where(m => HasPhotoId(m, photoId)))
                m.FullProfilePictureUrl = path;
        });
    }

    /// <summary>Show each contact's cached photo at once, then refresh it;
    /// groups are skipped.</summary>
    private void RefreshPhotosFor(IEnumerable<ChatUser> users)
    {
        // Each contact's cached photo shows at once, then a refresh runs; groups have no photo
        // here and are skipped.
        foreach (var user in users)
        {
            if (user.IsGroup) continue;
            var photoId = PhotoIdOf(user);
            // A photo id that is not a Guid gets no cached path, and RefreshUserPhoto returns at
            // once for it.
            if (Guid.TryParse(photoId, out var guid))
                user.FullProfilePictureUrl = _photoCache.GetCachedPath(guid);
            RefreshUserPhoto(photoId);
        }
    }

    /// <summary>
    /// Raised by the hub, possibly for the user's own photo. Missing-photo memory and this
    /// session's guard are both cleared, so the next refresh really fetches.
    /// </summary>
    private void OnProfilePictureUpdated(string userId, string changedAtUtc)
    {
        // A photo known to be missing may exist now.
        IdentityPhotoApiService.ForgetMissingPhotos();

        // The notification carries the chat id; memory and cache are keyed by the
        // photo id.
        var user = _allChats.FirstOrDefault(u => string.Equals(u.StringId, userId, StringComparison.OrdinalIgnoreCase));
        // The push carries the chat id; a contact not in the list falls back to using it as the
        // photo id.
        var photoId = user != null ? PhotoIdOf(user) : userId;

        // Clearing the once-per-session guard is what makes the next lookup real.
        lock (_photoRefreshLock) { _photoRefreshedThisSession.Remove(photoId); }
        RefreshUserPhoto(photoId);
    }

    #endregion

    #region Scheduled & saved messages

    /// <summary>Scheduled messages of the chat being read. Shown only on the
    /// sender's own screen — nobody else has any way to know they exist, which
    /// is the point of the feature.</summary>
    public ObservableCollection<ScheduledMessageInfo> ScheduledInChat { get; } = new();
    public bool HasScheduledInChat => ScheduledInChat.Count > 0;

    /// <summary>
    /// One message shows its send time; several show the count and the first entry's time, for
    /// example "2 scheduled messages · next Tue 4 Mar, 9:00 AM".
    /// </summary>
    public string ScheduledInChatText =>
        ScheduledInChat.Count switch
        {
            0 => "",
            1 => $"1 scheduled message · {ScheduledInChat[0].SendAtUtc.ToLocalTime():ddd d MMM, h:mm tt}",
            _ => $"{ScheduledInChat.Count} scheduled messages · next {ScheduledInChat[0].SendAtUtc.ToLocalTime():ddd d MMM, h:mm tt}"
        };

    /// <summary>Saved messages — server-side, so the same list opens on every
    /// device the user signs in on.</summary>
    public ObservableCollection<SavedMessageInfo> SavedMessages { get; } = new();
    public bool HasSavedMessages => SavedMessages.Count > 0;

    /// <summary>
    /// Created on first use from the chat service and local database, then reused.
    /// </summary>
    private ChatRetentionSync _retention => _retentionSync ??= new ChatRetentionSync(_chatService, _localDb);
    private ChatRetentionSync? _retentionSync;

    private bool _showScheduled;
    public bool ShowScheduled
    {
        get => _showScheduled;
        set
        {
            if (_showScheduled == value) return;
            _showScheduled = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ScheduledToggleText));
        }
    }

    public string ScheduledToggleText => _showScheduled ? "Hide" : "Show";
    private IRelayCommand? _toggleScheduled;
    /// <summary>
    /// Created on first use and then reused.
    /// </summary>
    public IRelayCommand ToggleScheduledCommand => _toggleScheduled ??= new RelayCommand(() => ShowScheduled = !ShowScheduled);

    private bool _showSaved;
    public bool ShowSaved
    {
        get => _showSaved;
        set { if (_showSaved == value) return; _showSaved = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Placeholder until InitScheduledAndSaved, which the constructor calls, assigns the real
    /// commands.
    /// </summary>
    public IAsyncRelayCommand ScheduleSendCommand { get; private set; } = null!;
    public IAsyncRelayCommand<ScheduledMessageInfo?> CancelScheduledCommand { get; private set; } = null!;
    public IAsyncRelayCommand<ChatMessage?> ToggleSaveCommand { get; private set; } = null!;
    public IAsyncRelayCommand OpenSavedCommand { get; private set; } = null!;
    public IRelayCommand<SavedMessageInfo?> GoToSavedCommand { get; private set; } = null!;
    public IAsyncRelayCommand<SavedMessageInfo?> RemoveSavedCommand { get; private set; } = null!;

    public bool IsSaved(Guid messageId) => _savedIds.Contains(messageId);
    /// <summary>
    /// Ids of saved messages, kept in step with SavedMessages by RefreshSavedAsync.
    /// </summary>
    private readonly HashSet<Guid> _savedIds = new();

    /// <summary>
    /// Creates the scheduled and saved commands, keeps their count properties in step with the
    /// lists, hooks the own-message and reconnect events, and starts the first saved list and
    /// retention runs.
    /// </summary>
    private void InitScheduledAndSaved()
    {
        ScheduleSendCommand = new AsyncRelayCommand(ScheduleSendAsync);
        CancelScheduledCommand = new AsyncRelayCommand<ScheduledMessageInfo?>(CancelScheduledAsync);
        ToggleSaveCommand = new AsyncRelayCommand<ChatMessage?>(ToggleSaveAsync);
        // The list is fetched before the panel opens, so it never opens showing old contents.
        OpenSavedCommand = new AsyncRelayCommand(async () => { await RefreshSavedAsync(); ShowSaved = true; });
        GoToSavedCommand = new RelayCommand<SavedMessageInfo?>(GoToSaved);
        // The unsave result is not checked; the refreshed list shows whether it took effect.
        RemoveSavedCommand = new AsyncRelayCommand<SavedMessageInfo?>(async s =>
        {
            if (s != null) { await _chatService.UnsaveMessageAsync(s.MessageId); await RefreshSavedAsync(); }
        });

        ScheduledInChat.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasScheduledInChat));
            OnPropertyChanged(nameof(ScheduledInChatText));
        };
        SavedMessages.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasSavedMessages));

        // A scheduled send posts through the sender's own hub connection, and
        // nothing else would add the result to the open chat.
        _chatService.OwnMessageSent += OnOwnMessageSent;

        // Server-side state may have moved while the hub was down.
        _chatService.Reconnected += () =>
        {
            // Only the open conversation's scheduled strip is refreshed on reconnect.
            if (OpenConversationId is { } conversationId)
                _ = RefreshScheduledAsync(conversationId);
            _ = RefreshSavedAsync();
            _ = _retention.RunAsync();
        };

        _ = RefreshSavedAsync();
        _ = _retention.RunAsync();
    }

    #region Scheduled — compose

    /// <summary>
    /// Needs an open chat and text, and refuses attachments. The time must be over a minute ahead.
    /// A null result means the server lacks scheduling, and a result that is not Ok carries the
    /// server's reason.
    /// </summary>
    private async Task ScheduleSendAsync()
    {
        if (OpenConversationId is not { } conversationId) return;
        if (string.IsNullOrWhiteSpace(MessageText))
        {
            _dialogService.ShowMessage("Schedule", "Write the message first, then choose when to send it.");
            return;
        }
        if (IsFileAttached)
        {
            _dialogService.ShowMessage("Schedule", "Files can't be scheduled yet — remove the file, or send it now.");
            return;
        }

        // Suggests 09:00 tomorrow, local time.
        var when = await _dialogService.PickDateTimeAsync(
            "Send at", DateTime.Now.Date.AddDays(1).AddHours(9));
        if (when == null) return;
        // Example: at 14:00, a pick of 14:00:30 is refused and 14:02 is accepted.
        if (when.Value <= DateTime.Now.AddMinutes(1))
        {
            _dialogService.ShowMessage("Schedule", "Choose a time at least a minute from now.");
            return;
        }

        try
        {
            // The picked local time is sent as UTC.
            var result = await _chatService.ScheduleMessageAsync(
                conversationId, MessageText!, when.Value.ToUniversalTime());

            if (result == null)
            {
                // Null = the server predates the command; do not pretend otherwise.
                _dialogService.ShowMessage("Schedule", "Scheduling isn't available yet on your company's server.");
                return;
            }
            if (!result.Ok)
            {
                _dialogService.ShowMessage("Schedule", result.Error ?? "The message could not be scheduled.");
                return;
            }

            // Only a successful schedule clears the composer; the strip is then refreshed and
            // opened.
            MessageText = string.Empty;
            await RefreshScheduledAsync(conversationId);
            ShowScheduled = true;
        }
        catch (Exception)
        {
            _dialogService.ShowError("Schedule", "The message could not be scheduled. Check the connection and try again.");
        }
    }

    private async Task RefreshScheduledAsync(string conversationId)
    {
        try
        {
            var list = await _chatService.GetScheduledMessagesAsync(conversationId);
            // The list is dropped when the user has moved to another chat during the call.
            if (!string.Equals(conversationId, OpenConversationId, StringComparison.OrdinalIgnoreCase)) return;

            _dispatcher.Invoke(() =>
            {
                ScheduledInChat.Clear();
                foreach (var s in list ?? new List<ScheduledMessageInfo>())
                {
                    s.SendAtUtc = s.SendAtUtc.ToLocalTime();
                    ScheduledInChat.Add(s);
                }
                // An empty list closes the strip.
                if (ScheduledInChat.Count == 0) ShowScheduled = false;
            });
        }
        catch { /* the strip simply stays as it was */ }
    }

    private async Task CancelScheduledAsync(ScheduledMessageInfo? item)
    {
        if (item == null) return;
        if (!await _dialogService.AskQuestionAsync("Cancel scheduled message",
                $"Don't send \"{item.Preview}\"?")) return;

        var result = await _chatService.CancelScheduledMessageAsync(item.Id);
        // Only a result that says not Ok is reported; a null result goes straight on to the
        // refresh.
        if (result is { Ok: false })
            _dialogService.ShowMessage("Schedule", result.Error ?? "It could not be cancelled.");

        if (OpenConversationId is { } conversationId)
            await RefreshScheduledAsync(conversationId);
    }

    /// <summary>
    /// Async void. The user's own message, sent by the server (a scheduled send) or echoed by the
    /// hub, is saved, shown if its chat is open and missing, and its chat row gets the preview. The
    /// scheduled strip is then refreshed.
    /// </summary>
    private async void OnOwnMessageSent(ChatMessage msg)
    {
        if (msg == null) return;
        msg.IsMe = true;
        await _localDb.SaveMessageAsync(msg);

        _dispatcher.Invoke(() =>
        {
            if (string.Equals(msg.ConversationId, OpenConversationId, StringComparison.OrdinalIgnoreCase)
                && !CurrentMessages.Any(m => m.Id == msg.Id))
                InsertCurrentMessageSorted(msg);

            // A group row matches the conversation id exactly; a direct row matches when any
            // underscore-separated part equals the contact's id.
            var row = _allChats.FirstOrDefault(u =>
                u.IsGroup ? string.Equals(u.StringId, msg.ConversationId, StringComparison.OrdinalIgnoreCase)
                          : !string.IsNullOrEmpty(msg.ConversationId)
                            && msg.ConversationId.Split('_').Any(p => string.Equals(p, u.StringId, StringComparison.OrdinalIgnoreCase)));
            var text = TruncatePreview(PreviewText(msg), 60);
            if (string.IsNullOrWhiteSpace(text)) text = msg.AttachmentFileName ?? string.Empty;
            if (row != null && !string.IsNullOrWhiteSpace(text))
                row.SubTitle = row.IsGroup ? "You: " + text : text;
        });

        // The scheduled strip shows nothing once a send has happened.
        if (OpenConversationId is { } conversationId)
            await RefreshScheduledAsync(conversationId);
    }

    #endregion

    #region Channels — posting rights

    /// <summary>Whether the current user may post in the open chat.</summary>
    public bool CanPostHere => SelectedChatUser?.CanPost ?? true;
    /// <summary>
    /// With no chat open CanPostHere is true, so this is false.
    /// </summary>
    public bool CannotPostHere => !CanPostHere;

    /// <summary>Apply this window's own membership change to its chat list —
    /// the hub event would only reach OTHER connections of the same person.</summary>
    public void ApplyChannelMembership(ChannelInfo channel, bool joined, bool createdByMe)
    {
        // Joining adds the channel row at the top and joins its hub group; leaving closes it if
        // open and removes the row.
        _dispatcher.Invoke(async () =>
        {
            var existing = _allChats.FirstOrDefault(c => c.Id == channel.Id);
            if (joined && existing == null)
            {
                // The row is built by the channels view model, so it looks the same as rows loaded
                // from the server.
                var row = ChannelsViewModel.RowFor(channel, createdByMe);
                _allChats.Insert(0, row);
                ApplyFilter();
                // The hub never joined a connection that arrived after it.
                await _chatService.JoinGroupAsync(row.StringId);
            }
            else if (!joined && existing != null)
            {
                // The selection is cleared before the row goes, so no load runs for a channel the
                // user has left.
                if (ReferenceEquals(SelectedChatUser, existing)) SelectedChatUser = null;
                _allChats.Remove(existing);
                ApplyFilter();
            }
        });
    }

    #endregion

    #region Saved messages — save/remove

    /// <summary>
    /// Saves or unsaves according to the local id set. Null means the server lacks saving, and a
    /// result that is not Ok carries the server's reason; a success updates the set and reloads the
    /// list.
    /// </summary>
    private async Task ToggleSaveAsync(ChatMessage? msg)
    {
        if (msg == null) return;
        try
        {
            var saved = _savedIds.Contains(msg.Id);
            var result = saved
                ? await _chatService.UnsaveMessageAsync(msg.Id)
                : await _chatService.SaveMessageAsync(msg.Id);

            if (result == null)
            {
                _dialogService.ShowMessage("Saved messages", "Saving isn't available yet on your company's server.");
                return;
            }
            if (!result.Ok)
            {
                _dialogService.ShowMessage("Saved messages", result.Error ?? "That message can't be saved.");
                return;
            }

            // The set changes at once, so IsSaved answers correctly before the reload finishes.
            if (saved) _savedIds.Remove(msg.Id); else _savedIds.Add(msg.Id);
            await RefreshSavedAsync();
        }
        catch (Exception)
        {
            _dialogService.ShowError("Saved messages", "The message could not be saved. Check the connection and try again.");
        }
    }

    private async Task RefreshSavedAsync()
    {
        try
        {
            var list = await _chatService.GetSavedMessagesAsync();
            // A null list keeps the current one on screen.
            if (list == null) return;

            _dispatcher.Invoke(() =>
            {
                SavedMessages.Clear();
                _savedIds.Clear();
                foreach (var s in list)
                {
                    SavedMessages.Add(s);
                    _savedIds.Add(s.MessageId);
                }
            });
        }
        catch { /* the list simply stays as it was */ }
    }

    /// <summary>
    /// Closes the panel and opens the saved message's chat. For a direct chat the conversation id
    /// is split on underscores and the part that is not the user's own is taken; the message itself
    /// is not scrolled to.
    /// </summary>
    private void GoToSaved(SavedMessageInfo? item)
    {
        if (item == null) return;
        ShowSaved = false;
        var target = item.ConversationId.Contains('_')
            ? item.ConversationId.Split('_').FirstOrDefault(id => !string.Equals(id, _userSession.CurrentUserId, StringComparison.OrdinalIgnoreCase))
            : item.ConversationId;
        var chat = _allChats.FirstOrDefault(c => string.Equals(c.StringId, target, StringComparison.OrdinalIgnoreCase));
        if (chat != null)
        {
            SelectedChatUser = chat;
        }
    }

    #endregion

    #endregion

    #region Command handlers and service events

    private void OnFeaturesChanged()
    {
        // Only CanFileChat depends on feature state here.
        _dispatcher.Invoke(() => OnPropertyChanged(nameof(CanFileChat)));
    }

    private void OnConnectivityChanged(bool online)
    {
        _dispatcher.Invoke(() => { IsOnline = online; });
    }

    /// <summary>
    /// Runs on each hub reconnect: rejoin groups, drain the outbox, and reload the open chat, which
    /// may have changed while the hub was down.
    /// </summary>
    private void OnChatReconnected()
    {
        _ = RejoinGroupsAsync();
        _ = ProcessOfflineQueueAsync();
        // Read from the field directly, so the reload targets whichever chat is open at this
        // moment.
        var open = _selectedChatUser;
        if (open != null)
            _ = LoadConversationAsync(open.StringId, open.IsGroup);
    }

    private string GetCurrentUserId() => _userSession.CurrentUserId;

    private void InvokeOnDispatcher(Action action) => _dispatcher.Invoke(action);

    /// <summary>
    /// The dispatcher service shows the platform's emoji picker.
    /// </summary>
    private void ShowEmojiPicker(object? param) => _dispatcher.ShowEmojiPicker();

    private void AttachFileFromCommand(object? param) => AttachFile();

    /// <summary>
    /// The attach button follows the upload right; the send-side checks run again in
    /// SendMessageAsync.
    /// </summary>
    private bool CanAttachFile(object? param) => _userSession.CanUploadFiles;

    private void RemoveAttachment(object? param) => AttachedFilePath = null;

    private bool CanSendMessage(object? param) => _userSession.CanSendMessages;

    /// <summary>
    /// Group creation, adding and removing members all follow the send right, so a read-only
    /// session cannot change groups.
    /// </summary>
    private bool CanCreateGroup(object? param) => _userSession.CanSendMessages;

    private Task MuteFor1HourAsync(ChatUser? chat) => MuteChatAsync(chat, TimeSpan.FromHours(1));

    private Task MuteFor8HoursAsync(ChatUser? chat) => MuteChatAsync(chat, TimeSpan.FromHours(8));

    private Task MuteFor1WeekAsync(ChatUser? chat) => MuteChatAsync(chat, TimeSpan.FromDays(7));

    private Task MuteUntilUnmutedAsync(ChatUser? chat) => MuteChatAsync(chat, null);

    /// <summary>
    /// Does nothing unless Records is enabled. A null chat means the open chat, and the
    /// conversation id follows the usual smaller-first rule.
    /// </summary>
    private void FileChat(ChatUser? chat)
    {
        if (!CanFileChat) return;
        chat ??= SelectedChatUser;
        if (chat == null) return;

        var conversationId = chat.IsGroup
            ? chat.StringId
            : string.Compare(_userSession.CurrentUserId, chat.StringId) < 0
                ? _userSession.CurrentUserId + "_" + chat.StringId
                : chat.StringId + "_" + _userSession.CurrentUserId;
        RequestFileChat?.Invoke(conversationId, chat.DisplayName);
    }

    private void ToggleInfo(object? param) => IsInfoOpen = !IsInfoOpen;

    private bool CanAddMember(object? param) => _userSession.CanSendMessages;

    private bool CanRemoveMember(ChatUser? member) => _userSession.CanSendMessages;

    private void Reply(ChatMessage? msg) => MessageToReplyTo = msg;

    /// <summary>
    /// The null-forgiving operator relies on CanVotePoll, which keeps the command disabled for a
    /// null option.
    /// </summary>
    private Task VotePollAsync(PollOptionView? option) =>
        RunCardActionAsync(() => _pollEvents.VoteAsync(option!), "Your vote could not be saved.");

    /// <summary>
    /// Closed options and read-only sessions cannot vote.
    /// </summary>
    private bool CanVotePoll(PollOptionView? option) =>
        option != null && !option.Closed && _userSession.CanSendMessages;

    private Task RespondGoingAsync(ChatMessage? message) => RespondEventAsync(message, EventResponseKind.Going);

    private Task RespondMaybeAsync(ChatMessage? message) => RespondEventAsync(message, EventResponseKind.Maybe);

    private Task RespondNotGoingAsync(ChatMessage? message) => RespondEventAsync(message, EventResponseKind.NotGoing);

    private void ToggleFullMessage(ChatMessage? msg)
    {
        if (msg == null) return;
        // Flips the user's own expand choice, then recomputes collapse for the whole list.
        msg.IsExpandedByUser = !msg.IsExpandedByUser;
        GarvaRio.Core.Formatting.LongMessage.UpdateCollapse(_currentMessages);
    }

    /// <summary>
    /// Info is offered only for the user's own messages that are not deleted.
    /// </summary>
    private void ShowMessageInfo(ChatMessage? msg)
    {
        if (msg != null && msg.IsMe && !msg.IsDeleted)
            MessageInfoRequested?.Invoke(msg);
    }

    /// <summary>
    /// Copies the content into the composer for editing; a null message clears the edit and empties
    /// the composer.
    /// </summary>
    private void Edit(ChatMessage? msg)
    {
        MessageToEdit = msg;
        MessageText = msg?.Content ?? string.Empty;
    }

    /// <summary>
    /// Clears reply, edit and composer text together; SendMessageAsync calls it after both edits
    /// and sends.
    /// </summary>
    private void CancelAction(object? param)
    {
        MessageToReplyTo = null;
        MessageToEdit = null;
        MessageText = string.Empty;
    }

    /// <summary>
    /// Deleting, reacting and chip reactions all follow the send right, so a read-only session
    /// cannot change messages.
    /// </summary>
    private bool CanDeleteMessage(ChatMessage? msg) => _userSession.CanSendMessages;

    private bool CanReact(ReactionCommandArgs? args) => _userSession.CanSendMessages;

    private bool CanReactToChip(ReactionGroup? group) => _userSession.CanSendMessages;

    #endregion
}
