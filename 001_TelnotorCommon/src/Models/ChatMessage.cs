/*
 * Holds one chat message as bindable UI state. Stored fields sit next to [NotMapped] view
 * properties, and setters raise PropertyChanged so a bound template refreshes; when a setter feeds
 * a computed view, it also notifies that view's name. All meeting-invite views read MeetingInfo,
 * which parses Content once after each change and caches the result, even a null one.
 * GroupedReactions, MentionsMe and the MyMeetingResponse views depend on CurrentUserId, which may
 * be set before or after Reactions and Content, so its setter re-notifies them.
 */
using System.Text.Json.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.ComponentModel.DataAnnotations.Schema;
using Telnotor.Common.enums;

namespace Telnotor.Common.Models;

public class ChatMessage : INotifyPropertyChanged
{
    /// <summary>
    /// Static, so one value is shared by every ChatMessage instance, and assigning ApiBaseUrl
    /// changes it for all of them.
    /// </summary>
    private static string _apiBaseUrl = "http://localhost:5001/";
    public static string ApiBaseUrl 
    { 
        get => _apiBaseUrl; 
        set => _apiBaseUrl = value; 
    }
    public Guid Id { get; set; } = Guid.NewGuid();
    public string ConversationId { get; set; } = string.Empty;
    public Guid SenderId { get; set; }
    public string SenderName { get; set; } = string.Empty;
    private string _content = string.Empty;
    private PollView? _pollView;
    private EventView? _eventView;
    public ChatUser? Sender { get; set; }
    public string Content
    {
        get => _content;
        set
        {
            // An equal value returns early, so the cached invite parse is kept and a no-op
            // assignment raises no notifications.
            if (_content == value) return;
            _content = value;
            // The invite payload is reactive UI state. Re-parse lazily and notify
            // every meeting-derived property so an update received for an
            // already-rendered message refreshes the card.
            _meetingInfo = null;
            _meetingInfoParsed = false;
            OnPropertyChanged();
            // The derived invite names are notified only if Type is already MeetingInvite when
            // Content changes; the cleared cache still forces a reparse on the next read of
            // MeetingInfo.
            if (Type == MessageType.MeetingInvite)
                foreach (var name in MeetingDerivedProperties) OnPropertyChanged(name);
        }
    }
    public MessageType Type { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string? AttachmentUrl { get; set; }
    public string? AttachmentFileName { get; set; }
    public long FileSize { get; set; }
    public string FileName { get; set; } = string.Empty;

    private bool _isRead;
    public bool IsRead
    {
        get => _isRead;
        set
        {
            if (_isRead != value)
            {
                _isRead = value;
                OnPropertyChanged();
            }
        }
    }

    private bool _isDeleted;
    public bool IsDeleted
    {
        get => _isDeleted;
        set
        {
            if (_isDeleted != value)
            {
                _isDeleted = value;
                OnPropertyChanged();
            }
        }
    }

    private bool _isEdited;
    public bool IsEdited
    {
        get => _isEdited;
        set
        {
            if (_isEdited != value)
            {
                _isEdited = value;
                OnPropertyChanged();
            }
        }
    }
    public Guid? ReplyToMessageId { get; set; }
    public bool IsForwarded { get; set; }
    public string? MentionedUserIds { get; set; }

    /// <summary>
    /// Splits the comma-separated list, skipping empty entries and any entry that is not a GUID,
    /// and returns on the first match; an entry equal to Guid.Empty matches whatever userId is
    /// passed. For example "x,,B" with userId B skips "x" and the empty entry and returns true.
    /// </summary>
    public bool Mentions(Guid userId)
    {
        if (string.IsNullOrEmpty(MentionedUserIds)) return false;
        var ids = MentionedUserIds.Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (var id in ids)
        {
            if (Guid.TryParse(id, out var guid))
            {
                if (guid == userId || guid == Guid.Empty) return true;
            }
        }
        return false;
    }

    [NotMapped]
    public bool MentionsMe => CurrentUserId is { } me && me != Guid.Empty && Mentions(me);

    private List<MessageReaction> _reactions = new List<MessageReaction>();
    public List<MessageReaction> Reactions
    {
        get => _reactions;
        set
        {
            // A null assignment becomes an empty list, so GroupedReactions can always enumerate
            // it. Changing the list in place raises nothing; only replacing it notifies.
            _reactions = value ?? new List<MessageReaction>();
            OnPropertyChanged();
            OnPropertyChanged(nameof(GroupedReactions));
        }
    }

    private Guid? _currentUserId;
    [NotMapped]
    public Guid? CurrentUserId
    {
        get => _currentUserId;
        set
        {
            if (_currentUserId != value)
            {
                _currentUserId = value;
                OnPropertyChanged();
                // Re-test both directions when the perspective changes (it can be
                // set before or after Reactions, so every perspective-dependent
                // view must notify).
                OnPropertyChanged(nameof(GroupedReactions));
                OnPropertyChanged(nameof(MentionsMe));
                // The personal response views apply only to invites, so they are re-notified only
                // when Type is MeetingInvite.
                if (Type == MessageType.MeetingInvite)
                {
                    OnPropertyChanged(nameof(MyMeetingResponse));
                    OnPropertyChanged(nameof(MyMeetingResponseText));
                    OnPropertyChanged(nameof(HasMyMeetingResponse));
                }
            }
        }
    }

    [NotMapped]
    public List<ReactionGroup> GroupedReactions =>
        Reactions.GroupBy(r => r.Emoji)
            .Select(g => new ReactionGroup(
                Id,
                g.Key,
                g.Count(),
                g.Any(r => r.UserId == CurrentUserId)
            )).ToList();

    private bool _isFailed;
    [NotMapped]
    public bool IsMe { get; set; }

    [NotMapped]
    public bool IsFailed
    {
        get => _isFailed;
        set
        {
            if (_isFailed != value)
            {
                _isFailed = value;
                OnPropertyChanged();
            }
        }
    }

    private string _dateHeaderText = string.Empty;
    [NotMapped]
    public string DateHeaderText
    {
        get => _dateHeaderText;
        set
        {
            if (_dateHeaderText != value)
            {
                _dateHeaderText = value;
                OnPropertyChanged();
            }
        }
    }
    [NotMapped]
    public string SenderDisplayName { get; set; } = string.Empty;
    [NotMapped]
    public string SenderProfilePicture { get; set; } = string.Empty;
    [NotMapped]
    public string TimeStr => Timestamp.ToLocalTime().ToString("hh:mm tt");

    // Local (non-synced) image path of an attachment already downloaded to disk.
    private string? _localImagePath;
    [NotMapped]
    [JsonIgnore]
    public string? LocalImagePath
    {
        get => _localImagePath;
        set
        {
            if (_localImagePath != value)
            {
                _localImagePath = value;
                OnPropertyChanged();
            }
        }
    }
    [NotMapped]
    public string? ReplyToContentPreview { get; set; }

    // Invitation metadata is carried in the message Content (see
    // MeetingInviteContent). MeetingInfo parses it and caches the result; the
    // derived properties below are what the message template binds.
    private MeetingInviteContent? _meetingInfo;
    private bool _meetingInfoParsed;

    /// <summary>
    /// Every property listed here reads through MeetingInfo, and the Content setter notifies each
    /// one. A new invite-derived property must be added here, or it will not refresh when an
    /// updated invite arrives for a message that is already shown.
    /// </summary>
    private static readonly string[] MeetingDerivedProperties =
    {
        nameof(MeetingInfo),
        nameof(IsMeetingInvite),
        nameof(MeetingTitle),
        nameof(MeetingTimeStr),
        nameof(MeetingOrganizerStr),
        nameof(MeetingDescription),
        nameof(HasMeetingDescription),
        nameof(MeetingAttachments),
        nameof(HasMeetingAttachments),
        nameof(IsMeetingCancelled),
        nameof(MeetingActive),
        nameof(CanManageMeeting),
        nameof(CanRespondToMeeting),
        nameof(MyMeetingResponse),
        nameof(MyMeetingResponseText),
        nameof(HasMyMeetingResponse),
        nameof(MeetingResponseSummary),
        nameof(HasMeetingResponseSummary),
        nameof(MeetingResponseDetail)
    };

    [NotMapped]
    public MeetingInviteContent? MeetingInfo
    {
        get
        {
            // A non-invite Type or a failed TryParse caches null. The flag blocks any further
            // parsing until Content is set again.
            if (!_meetingInfoParsed)
            {
                _meetingInfo = Type == MessageType.MeetingInvite ? MeetingInviteContent.TryParse(Content) : null;
                _meetingInfoParsed = true;
            }
            return _meetingInfo;
        }
    }

    [NotMapped]
    public bool IsMeetingInvite => Type == MessageType.MeetingInvite && MeetingInfo != null;

    [NotMapped]
    public string MeetingTitle => MeetingInfo?.Title ?? string.Empty;

    [NotMapped]
    public string MeetingTimeStr
    {
        get
        {
            if (MeetingInfo is not { } info) return string.Empty;
            var start = info.StartUtc.ToLocalTime();
            var end = info.EndUtc.ToLocalTime();
            // Compares the start's local date with today's. A meeting from 09:00 to 10:00 today
            // gives "Today 09:00 AM - 10:00 AM"; on another day the weekday, day and month come
            // first. The end always shows only its time, even when it falls on a later day.
            return start.Date == DateTime.Now.Date
                ? $"Today {start:hh:mm tt} - {end:hh:mm tt}"
                : $"{start:ddd, dd MMM hh:mm tt} - {end:hh:mm tt}";
        }
    }

    [NotMapped]
    public string MeetingOrganizerStr => MeetingInfo is { } info ? "Scheduled by " + info.OrganizerName : string.Empty;

    [NotMapped]
    public string MeetingDescription => MeetingInfo?.Description ?? string.Empty;

    [NotMapped]
    public bool HasMeetingDescription => !string.IsNullOrWhiteSpace(MeetingInfo?.Description);

    [NotMapped]
    public List<MeetingAttachment> MeetingAttachments => MeetingInfo?.Attachments ?? new List<MeetingAttachment>();

    [NotMapped]
    public bool HasMeetingAttachments => MeetingInfo?.Attachments is { Count: > 0 };

    [NotMapped]
    public bool IsMeetingCancelled => MeetingInfo?.Cancelled == true;

    // An invite stays active until it is cancelled.
    [NotMapped]
    public bool MeetingActive => IsMeetingInvite && !IsMeetingCancelled;

    // Only the organizer (the sender) can reschedule / cancel.
    [NotMapped]
    public bool CanManageMeeting => MeetingActive && IsMe;

    // Guests RSVP; organizers do not answer their own invite. Also closed once the
    // meeting window has passed — responding to a past meeting has no scheduling
    // purpose, while the organizer can still reschedule it.
    [NotMapped]
    public bool CanRespondToMeeting => MeetingActive && !IsMe && MeetingInfo!.EndUtc > DateTime.UtcNow;

    // The current user's own answer, matched by user id. Empty until they respond.
    [NotMapped]
    public string MyMeetingResponse
    {
        get
        {
            if (CurrentUserId is not { } me) return string.Empty;
            // Compares the stored string id, ignoring case, with the Guid's default hyphenated
            // text and returns the first match's Status. If there is no match or no parsed invite,
            // it returns empty.
            return MeetingInfo?.Responses
                       .FirstOrDefault(r => string.Equals(r.UserId, me.ToString(), StringComparison.OrdinalIgnoreCase))?.Status
                   ?? string.Empty;
        }
    }

    [NotMapped]
    public string MyMeetingResponseText => MyMeetingResponse switch
    {
        "Accepted" => "✓ You accepted",
        "Tentative" => "? You said maybe",
        "Declined" => "✗ You declined",
        _ => string.Empty
    };

    [NotMapped]
    public bool HasMyMeetingResponse => MyMeetingResponseText.Length > 0;

    // e.g. "2 accepted · 1 declined · 3 no reply"; empty when nobody has been invited.
    [NotMapped]
    public string MeetingResponseSummary
    {
        get
        {
            if (MeetingInfo is not { } info) return string.Empty;
            // A parsed invite with no responses and an InviteeCount of zero has nothing to
            // summarise.
            if (info.Responses.Count == 0 && info.InviteeCount == 0) return string.Empty;

            var parts = new List<string>();
            var accepted = info.Responses.Count(r => r.Status == "Accepted");
            var maybe = info.Responses.Count(r => r.Status == "Tentative");
            var declined = info.Responses.Count(r => r.Status == "Declined");
            if (accepted > 0) parts.Add($"{accepted} accepted");
            if (maybe > 0) parts.Add($"{maybe} maybe");
            if (declined > 0) parts.Add($"{declined} declined");

            // Example: InviteeCount 5 with responses Accepted, Accepted and Declined gives "2
            // accepted · 1 declined · 2 no reply". A response with any other status still lowers
            // the no-reply count but shows in no bucket. If there are more responses than
            // invitees, noReply goes negative and is left out.
            var noReply = info.InviteeCount - info.Responses.Count;
            if (info.InviteeCount > 0 && noReply > 0) parts.Add($"{noReply} no reply");

            return string.Join(" · ", parts);
        }
    }

    [NotMapped]
    public bool HasMeetingResponseSummary => MeetingResponseSummary.Length > 0;

    // Per-person breakdown for the organizer, who sees every answer.
    [NotMapped]
    public string MeetingResponseDetail
    {
        get
        {
            // Needs at least one response. Lists one line per responder, ordered by Name, and
            // marks unrecognised statuses with a middle dot.
            if (MeetingInfo is not { Responses.Count: > 0 } info) return string.Empty;
            return string.Join(Environment.NewLine,
                info.Responses.OrderBy(r => r.Name).Select(r =>
                {
                    var mark = r.Status switch
                    {
                        "Accepted" => "✓",
                        "Tentative" => "?",
                        "Declined" => "✗",
                        _ => "·"
                    };
                    return $"{mark} {r.Name}";
                }));
        }
    }

    [NotMapped]
    public bool IsImage
    {
        get
        {
            if (string.IsNullOrEmpty(AttachmentFileName)) return false;
            // The extension is lower-cased, so "PHOTO.JPG" counts as an image; only
            // AttachmentFileName is checked, not the file itself.
            var ext = Path.GetExtension(AttachmentFileName).ToLower();
            return ext is ".jpg" or ".jpeg" or ".png" or ".gif" or ".webp" or ".bmp";
        }
    }
    
    public bool IsSyncPending { get; set; }

    [NotMapped]
    public bool IsAudio
    {
        get
        {
            if (string.IsNullOrEmpty(AttachmentFileName)) return false;
            var ext = Path.GetExtension(AttachmentFileName).ToLower();
            return ext is ".wav" or ".m4a" or ".mp3";
        }
    }

    [NotMapped]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsPoll => Type == MessageType.Poll;

    [NotMapped]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEvent => Type == MessageType.Event;

    [NotMapped]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsCard => IsPoll || IsEvent;

    // Interactive card views: parsed envelopes held as short-lived UI state,
    // never part of the sync contract.
    [NotMapped]
    [System.Text.Json.Serialization.JsonIgnore]
    public PollView? PollView
    {
        get => _pollView;
        // Notifies on every assignment, even when the same view is set again.
        set { _pollView = value; OnPropertyChanged(); }
    }

    [NotMapped]
    [System.Text.Json.Serialization.JsonIgnore]
    public EventView? EventView
    {
        get => _eventView;
        set { _eventView = value; OnPropertyChanged(); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // Long message collapse state (client-side only, not persisted)
    private bool _isLongMessage;
    [NotMapped]
    [JsonIgnore]
    public bool IsLongMessage
    {
        get => _isLongMessage;
        // CanCollapse reads all three flags, so each of their setters notifies it as well.
        set { if (_isLongMessage != value) { _isLongMessage = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanCollapse)); } }
    }

    private bool _isCollapsed;
    [NotMapped]
    [JsonIgnore]
    public bool IsCollapsed
    {
        get => _isCollapsed;
        set { if (_isCollapsed != value) { _isCollapsed = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanCollapse)); } }
    }

    private bool _isExpandedByUser;
    [NotMapped]
    [JsonIgnore]
    public bool IsExpandedByUser
    {
        get => _isExpandedByUser;
        set { if (_isExpandedByUser != value) { _isExpandedByUser = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanCollapse)); } }
    }

    /// <summary>
    /// True only for a long message that the user has expanded and that is not collapsed now.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public bool CanCollapse => _isLongMessage && _isExpandedByUser && !_isCollapsed;

    // Audio playback state (client-side only, not persisted)
    private bool _isPlaying;
    [NotMapped]
    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            // Unlike most setters here, the playback setters notify on every assignment, even an
            // unchanged value.
            _isPlaying = value;
            OnPropertyChanged();
        }
    }

    private double _audioProgress;
    [NotMapped]
    public double AudioProgress
    {
        get => _audioProgress;
        set
        {
            _audioProgress = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Starts at 100 until a real maximum is assigned.
    /// </summary>
    private double _audioMaximum = 100;
    [NotMapped]
    public double AudioMaximum
    {
        get => _audioMaximum;
        set
        {
            _audioMaximum = value;
            OnPropertyChanged();
        }
    }
}
