using Telnotor.Common.enums;
using Telnotor.Common.Models;

namespace GarvaRio.Core.Interfaces;

/// <summary>
/// Members with bodies are defaults, so an implementation can leave them out. Their tasks finish at
/// once with null, the mentions send falls back to a plain group send, and their events keep no
/// handlers. A null result can come from such a default as well as from the implementation itself.
/// </summary>
public interface IChatService
{
    event Action<ChatMessage> MessageReceived;
    event Action<string, ChatMessage> GroupMessageReceived;
    event Action<string, string> UserStatusChanged;
    event Action Reconnected;
    event Action Disconnected;
    event Action FeaturesChanged;
    event Action<string, string> UserTyping;

    Task SendTypingAsync(string conversationId);

    bool IsConnected { get; }
    Task<string> ConnectAsync(string currentUserId);
    Task DisconnectAsync();
    Task JoinGroupAsync(string groupId);
    Task<IEnumerable<ChatMessage>> GetConversationHistoryAsync(string currentUserId, string targetId, bool isGroup, DateTime? since = null);
    Task<IEnumerable<ChatUser>> GetChatUsersAsync(string currentUserId);
    Task<IEnumerable<ChatUser>> GetAllUsersAsync(string currentUserId);

    Task<string> UploadAttachmentAsync(string filePath);
    Task<byte[]> DownloadAttachmentAsync(string fileName);

    /// <summary>
    /// Returns no message id. The optional arguments default to a plain text message with no
    /// attachment, no reply and no client id.
    /// </summary>
    Task SendDirectMessageAsync(string senderId, string receiverId, string content,
        MessageType type = MessageType.Text, string? attachmentFileName = null, string? attachmentUrl = null, Guid? replyToMessageId = null, Guid? clientMessageId = null);
    /// <summary>
    /// SendGroupMessageWithMentionsAsync forwards here by default with the same arguments and drops
    /// the mention list.
    /// </summary>
    Task SendGroupMessageAsync(string senderId, string groupId, string content,
        MessageType type = MessageType.Text, string? attachmentFileName = null, string? attachmentUrl = null, Guid? replyToMessageId = null, Guid? clientMessageId = null);
    /// <summary>
    /// This method takes the conversation id, but MessageDeleted, MessageEdited and
    /// MessageReactionsChanged carry only the message id. Handlers must find the message in
    /// whichever conversation holds it.
    /// </summary>
    Task DeleteMessageAsync(Guid messageId, string conversationId);
    Task<DateTime> ClearConversationAsync(string targetId, bool isGroup);

    // Muting (5.24)
    Task<MutedConversation> MuteConversationAsync(string targetId, bool isGroup, DateTime? untilUtc);
    Task UnmuteConversationAsync(string targetId, bool isGroup);
    Task<List<MutedConversation>> GetMutedConversationsAsync();
    event Action<string, bool, DateTime?, bool> ConversationMuteChanged; // targetId, isGroup, mutedUntil, isMuted

    // Polls (5.17)
    Task<PollCreatedDto?> CreatePollAsync(string targetId, bool isGroup, string question, List<string> options, bool allowMultiple);
    Task<PollDto?> VotePollAsync(Guid messageId, List<Guid> optionIds);
    Task<PollDto?> ClosePollAsync(Guid messageId);
    /// <summary>
    /// Polls are addressed by the id of the message that carries them. Vote, close and this batch
    /// lookup all take message ids, never a separate poll id.
    /// </summary>
    Task<List<PollDto>> GetPollsAsync(List<Guid> messageIds);

    // Events (5.18)
    Task<EventCreatedDto?> CreateEventAsync(string targetId, bool isGroup, string title, string? description, DateTime startUtc, DateTime endUtc, string? location, bool withCall);
    Task<ChatEventDto?> RespondEventAsync(Guid messageId, EventResponseKind response);
    Task<ChatEventDto?> EditEventAsync(Guid messageId, string title, string? description, DateTime startUtc, DateTime endUtc, string? location);
    Task<ChatEventDto?> CancelEventAsync(Guid messageId);
    /// <summary>
    /// Events follow the same rule as polls: respond, edit, cancel and lookup are keyed by message
    /// id.
    /// </summary>
    Task<List<ChatEventDto>> GetEventsAsync(List<Guid> messageIds);
    event Action<PollDto> PollUpdated;
    event Action<ChatEventDto> EventUpdated;

    Task EditMessageAsync(Guid messageId, string newContent, string conversationId);
    Task ToggleReactionAsync(Guid messageId, string conversationId, string emoji);
    event Action<Guid> MessageDeleted;
    event Action<Guid, string> MessageEdited;
    event Action<Guid, List<MessageReaction>> MessageReactionsChanged;

    Task<List<ChatMessage>> GetSharedMediaAsync(string conversationId);

    /// <summary>
    /// The upto id goes in as a Guid, but ConversationRead reports it as a string. Convert one side
    /// before comparing.
    /// </summary>
    Task MarkConversationReadAsync(string conversationId, Guid uptoMessageId);
    event Action<string, string, string, DateTime> ConversationRead; // conversationId, readerId, uptoMessageId, readAtUtc
    Task<MessageSeenBy?> GetSeenByAsync(Guid messageId);

    // Groups
    event Action<ChatUser> GroupCreated;
    event Action<string, ChatUser> MemberAdded;
    event Action<string, string> MemberRemoved;
    Task<ChatUser?> CreateGroupAsync(string groupName, string creatorUserId, List<string> memberUserIds);
    Task<List<ChatUser>> GetGroupMembersAsync(string groupId);
    Task<bool> AddMemberToGroupAsync(string groupId, string userId, bool canSeeHistory = true);
    Task<bool> RemoveMemberFromGroupAsync(string groupId, string userId);

    // ---- Meetings / recording (tier 5.1) ----
    event Action<bool, string, string> RecordingStatusChanged; // isRecording, roomName, userId
    Task<RoomRecordingStatus> GetRoomRecordingStatusAsync(string roomName);

    // AI meeting minutes (5.29): success, space, document id, error.
    event Action<string, bool, string, string> MomResultReceived;

    // Meetings on the chat hub
    event Action<MeetingNotification> MeetingScheduled;
    event Action<MeetingNotification, int> MeetingReminder;
    event Action<MeetingNotification> MeetingUpdated;
    event Action<MeetingNotification> MeetingCancelled;

    // ---- Profile pictures (tier 3) ----
    event Action<string, string> ProfilePictureUpdated; // userId, changedAtUtc
    Task<bool> UpdateProfilePictureAsync(string userId);

    // User status management
    Task ChangeStatusAsync(string userId, string status);

    // Status message management (text status that can be changed and has expiry)
    event Action<string, string, string?> StatusMessageChanged; // userId, statusMessage, expiresIn
    /// <summary>
    /// The message may be null and expiryUtc defaults to null. StatusMessageChanged reports the
    /// expiry as a string, not the DateTime passed here.
    /// </summary>
    Task ChangeStatusMessageAsync(string userId, string? message, DateTime? expiryUtc = null);

    // ---- Tier 4a: forward to many with one copy ----
    /// <summary>
    /// Forward one already-saved message to a list of chats (people or groups). Per-target result.
    /// Default: null.
    /// </summary>
    Task<List<ForwardResult>?> ForwardMessageAsync(Guid messageId, IReadOnlyList<string> targets) => Task.FromResult<List<ForwardResult>?>(null);

    // ---- Tier 4b: @mentions ----
    /// <summary>
    /// Group message carrying explicit @mentions. Default: sends a plain group message without the mentions.
    /// </summary>
    Task SendGroupMessageWithMentionsAsync(string senderId, string groupId, string content,
        MessageType type, string? attachmentFileName, string? attachmentUrl, Guid? replyToMessageId, Guid? clientMessageId,
        IReadOnlyList<Guid> mentionedUserIds) => SendGroupMessageAsync(senderId, groupId, content, type,
            attachmentFileName, attachmentUrl, replyToMessageId, clientMessageId);

    // ---- Tier 4d: pinned messages ----
    /// <summary>Pin a message in its conversation. Default: null.</summary>
    Task<PinResult?> PinMessageAsync(Guid messageId) => Task.FromResult<PinResult?>(null);
    /// <summary>
    /// Like PinMessageAsync, the default returns a finished null task and sends nothing.
    /// </summary>
    Task<PinResult?> UnpinMessageAsync(Guid messageId) => Task.FromResult<PinResult?>(null);
    /// <summary>Every pin on a conversation. Default: null.</summary>
    Task<List<PinnedMessage>?> GetPinnedMessagesAsync(string conversationId) => Task.FromResult<List<PinnedMessage>?>(null);
    /// <summary>Fires whenever a conversation's pin list changes.</summary>
    event Action<string, List<PinnedMessage>>? PinsChanged { add { } remove { } }

    // ---- Tier 3e: scheduled, saved, retention ----
    /// <summary>Queue a message for later. Default: null.</summary>
    Task<MessageActionResult?> ScheduleMessageAsync(string conversationId, string content, DateTime sendAtUtc) => Task.FromResult<MessageActionResult?>(null);
    /// <summary>Still-pending scheduled messages for a conversation. Default: null.</summary>
    Task<List<ScheduledMessageInfo>?> GetScheduledMessagesAsync(string conversationId) => Task.FromResult<List<ScheduledMessageInfo>?>(null);
    /// <summary>Cancel a scheduled message. Default: null.</summary>
    Task<MessageActionResult?> CancelScheduledMessageAsync(Guid id) => Task.FromResult<MessageActionResult?>(null);
    /// <summary>Bookmark a sent message privately. Default: null.</summary>
    Task<MessageActionResult?> SaveMessageAsync(Guid messageId) => Task.FromResult<MessageActionResult?>(null);
    /// <summary>
    /// The default returns null, as SaveMessageAsync does.
    /// </summary>
    Task<MessageActionResult?> UnsaveMessageAsync(Guid messageId) => Task.FromResult<MessageActionResult?>(null);
    /// <summary>Saved messages. Default: null.</summary>
    Task<List<SavedMessageInfo>?> GetSavedMessagesAsync() => Task.FromResult<List<SavedMessageInfo>?>(null);
    /// <summary>The server's retention policy for the local store. Default: null.</summary>
    Task<ChatRetentionInfo?> GetChatRetentionAsync() => Task.FromResult<Telnotor.Common.Models.ChatRetentionInfo?>(null);
    // ---- Tier 4i: channels ----
    /// <summary>Every channel visible to this account. Default: null.</summary>
    Task<ChannelList?> GetChannelsAsync() => Task.FromResult<ChannelList?>(null);
    /// <summary>
    /// Join and leave default to null as well.
    /// </summary>
    Task<MessageActionResult?> JoinChannelAsync(Guid channelId) => Task.FromResult<MessageActionResult?>(null);
    Task<MessageActionResult?> LeaveChannelAsync(Guid channelId) => Task.FromResult<MessageActionResult?>(null);
    /// <summary>Makes a new channel. Default: null.</summary>
    Task<MessageActionResult?> CreateChannelAsync(string name, string? description, bool isAnnouncement) => Task.FromResult<MessageActionResult?>(null);
    /// <summary>Fires when the server reports a message this account sent.</summary>
    event Action<ChatMessage>? OwnMessageSent { add { } remove { } }

    // ---- Meetings lobby (tier 5.33) ----
    /// <summary>Waiting guests of a room. Default: null.</summary>
    Task<List<MeetingLobbyGuest>?> GetMeetingLobbyAsync(string roomName) => Task.FromResult<List<MeetingLobbyGuest>?>(null);
    Task<LobbyDecisionResult?> DecideMeetingGuestAsync(string roomName, string requestId, bool admit) => Task.FromResult<LobbyDecisionResult?>(null);
    /// <summary>Fires whenever a room's waiting list changes.</summary>
    event Action<string>? MeetingLobbyChanged { add { } remove { } }

    // ---- Chat-started calls (tier 5.40) ----
    /// <summary>Current snapshot of active calls. Default: null.</summary>
    Task<List<ActiveCallDto>?> GetActiveCallsAsync() => Task.FromResult<List<ActiveCallDto>?>(null);
    /// <summary>
    /// Empty add/remove accessors store nothing. Handlers attached to this event, or to any other
    /// event declared this way, are dropped and never called unless the implementation overrides
    /// the event.
    /// </summary>
    event Action<ActiveCallDto>? ActiveCallChanged { add { } remove { } }
    event Action<string>? ActiveCallEnded { add { } remove { } }

    // ---- Message search over the server copy (5.41) ----
    /// <summary>
    /// Searches messages on the server, optionally within one conversation and before a point in time.
    /// Default: null.
    /// </summary>
    Task<MessageSearchPage?> SearchMessagesAsync(string query, string? conversationId = null, DateTime? before = null)
        => Task.FromResult<MessageSearchPage?>(null);
}
