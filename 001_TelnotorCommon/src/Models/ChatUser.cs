/*
 * Describes a chat participant in two layers: members without [NotMapped] hold stored profile,
 * tenant, notification and lifecycle data, while [NotMapped] members hold per-session UI state
 * such as presence, unread counts, call and mute status, and channel flags. Members with backing
 * fields raise PropertyChanged from their setters so bound views refresh. Auto-properties such as
 * DisplayName or CanPost raise nothing, and neither does IsGroup despite its field. [JsonIgnore]
 * keeps Messages, the mute members and HasRunningCall out of System.Text.Json output.
 */
using Telnotor.Common.enums;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Telnotor.Common.Models;

public class ChatUser : INotifyPropertyChanged
{
    // Prevents Null Reference warnings when iterating
    [JsonIgnore]
    public ICollection<ChatMessage> Messages { get; set; } = new List<ChatMessage>();

    /// <summary>
    /// Recomputed from Id on every read and excluded from mapping, so it follows Id if Id is
    /// reassigned.
    /// </summary>
    [NotMapped]
    public string StringId => Id.ToString();


    /// <summary>
    /// A new instance gets a fresh Guid at construction, so it has an identity before it is stored;
    /// assigning a loaded or deserialized value replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid? TenantId { get; set; }
    public Tenant? Tenant { get; set; }

    public string? ExternalProviderId { get; set; }
    public string? ExternalProviderType { get; set; }

    public DateTime? GuestExpiresAt { get; set; }

    private string _profilePicture = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// A free string defaulting to "Member"; nothing in this class limits which values it may take.
    /// </summary>
    public string UserType { get; set; } = "Member";
    public string? JobTitle { get; set; }
    public string? Department { get; set; }
    public Guid? ManagerId { get; set; }
    public ChatUser? Manager { get; set; }
    public string ProfilePicture
    {
        get => _profilePicture;
        // Raises PropertyChanged on every assignment, even when the value is unchanged; only
        // HasUnreadMention and HasRunningCall skip repeats.
        set
        {
            _profilePicture = value;
            OnPropertyChanged(nameof(ProfilePicture));
        }
    }
    public string Locale { get; set; } = "en-US";
    public string? Timezone { get; set; }

    public string? PublicKey { get; set; }

    private string? _statusMessage;
    public string? StatusMessage
    {
        get => _statusMessage;
        set
        {
            _statusMessage = value;
            OnPropertyChanged(nameof(StatusMessage));
        }
    }
    private DateTime? _statusMessageExpiry;
    public DateTime? StatusMessageExpiry
    {
        get => _statusMessageExpiry;
        set
        {
            _statusMessageExpiry = value;
            OnPropertyChanged(nameof(StatusMessageExpiry));
        }
    }

    public bool SendReadReceipts { get; set; } = true;

    public bool MessageNotifications { get; set; } = true;
    /// <summary>
    /// Defaults to false while MessageNotifications defaults to true, so previews must be turned on
    /// explicitly.
    /// </summary>
    public bool MessageNotificationPreview { get; set; }

    public bool IsActive { get; set; } = true;
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
    /// <summary>
    /// Set to the UTC time of construction; a stored value overwrites it when loaded.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    // Conversation-scoped mute is now stored separately (ConversationMutes),
    // so ChatUser mute flags are runtime-only convenience state for UI bindings.
    private string? _fullProfilePictureUrl;

    [NotMapped]
    public string? FullProfilePictureUrl
    {
        get => _fullProfilePictureUrl;
        set
        {
            _fullProfilePictureUrl = value;
            OnPropertyChanged(nameof(FullProfilePictureUrl));
        }
    }

    private bool _isMuted;

    [NotMapped]
    [JsonIgnore]
    public bool IsMuted
    {
        get => _isMuted;
        // Also raises IsMuteActive, because that getter-only property reads this value and cannot
        // announce its own change.
        set
        {
            _isMuted = value;
            OnPropertyChanged(nameof(IsMuted));
            OnPropertyChanged(nameof(IsMuteActive));
        }
    }

    private DateTime? _mutedUntilUtc;
    [NotMapped]
    [JsonIgnore]
    public DateTime? MutedUntilUtc
    {
        get => _mutedUntilUtc;
        set
        {
            _mutedUntilUtc = value;
            OnPropertyChanged(nameof(MutedUntilUtc));
            OnPropertyChanged(nameof(IsMuteActive));
        }
    }

    /// <summary>
    /// True when muted with no end, or with an end still in the future. IsMuted true with
    /// MutedUntilUtc null gives true; MutedUntilUtc 10:00 read at 10:05 gives false. The clock is
    /// read on each access, but no event fires when the end passes, so bound views refresh only
    /// after IsMuted or MutedUntilUtc is set.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public bool IsMuteActive => IsMuted && (!MutedUntilUtc.HasValue || MutedUntilUtc.Value > DateTime.UtcNow);

    [NotMapped]
    private UserStatus _status = UserStatus.Offline;
    [NotMapped]
    public UserStatus Status
    {
        get => _status;
        set
        {
            _status = value;
            OnPropertyChanged(nameof(Status));
        }
    }

    [NotMapped]
    private string _subTitle = string.Empty;
    [NotMapped]
    public string SubTitle
    {
        get => _subTitle;
        set
        {
            _subTitle = value;
            OnPropertyChanged(nameof(SubTitle));
        }
    }

    // UI STATE
    [NotMapped]
    private int _unreadCount;
    [NotMapped]
    public int UnreadCount
    {
        get => _unreadCount;
        set
        {
            // No bound is enforced; negative values are stored as given.
            _unreadCount = value;
            OnPropertyChanged(nameof(UnreadCount));
        }
    }

    private bool _hasUnreadMention;
    [NotMapped]
    public bool HasUnreadMention
    {
        get => _hasUnreadMention;
        set
        {
            // Skips the event when the value repeats, avoiding redundant UI refreshes.
            if (_hasUnreadMention == value) return;
            _hasUnreadMention = value;
            OnPropertyChanged(nameof(HasUnreadMention));
        }
    }

    private DateTime? _lastMessageTimeUtc;
    [NotMapped]
    public DateTime? LastMessageTimeUtc
    {
        get => _lastMessageTimeUtc;
        set
        {
            _lastMessageTimeUtc = value;
            OnPropertyChanged(nameof(LastMessageTimeUtc));
        }
    }

    private string? _callStatus;
    [NotMapped]
    public string? CallStatus
    {
        get => _callStatus;
        set
        {
            _callStatus = value;
            OnPropertyChanged(nameof(CallStatus));
        }
    }

    private bool _hasRunningCall;
    [NotMapped]
    [JsonIgnore]
    public bool HasRunningCall
    {
        get => _hasRunningCall;
        set
        {
            if (_hasRunningCall == value) return;
            _hasRunningCall = value;
            OnPropertyChanged(nameof(HasRunningCall));
        }
    }

    private bool _isGroup;
    [NotMapped]
    public bool IsGroup
    {
        get => _isGroup;
        // Unlike the neighbouring setters this raises no PropertyChanged, so bound views do not
        // see later changes.
        set { _isGroup = value; }
    }

    // Channels (team chat). IsChannel is rendered with a "#" glyph; IsAnnouncement
    // marks an announcement channel. Both NotMapped.
    [NotMapped]
    public bool IsChannel { get; set; }

    [NotMapped]
    public bool IsAnnouncement { get; set; }

    /// <summary>
    /// Evaluated on each read, with no change notification. IsChannel true and IsAnnouncement false
    /// gives "# "; both true gives the announcement glyph; IsChannel false gives "" whatever
    /// IsAnnouncement is. The trailing space separates the glyph from the text that follows it.
    /// </summary>
    [NotMapped]
    public string ChannelGlyph => IsChannel ? (IsAnnouncement ? "📢 " : "# ") : "";

    [NotMapped]
    public bool CanRemove { get; set; }

    [NotMapped]
    public bool CanPost { get; set; } = true;


    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Invokes only when there are subscribers and builds new event args per call. Every setter
    /// passes nameof explicitly instead of relying on CallerMemberName, which lets IsMuted and
    /// MutedUntilUtc also announce IsMuteActive.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
