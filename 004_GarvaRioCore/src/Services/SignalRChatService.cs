/*
 * Builds the chat service's HTTP clients and hub connection and turns each server push into a .NET
 * event. The constructor derives one base URI from ApiBaseUrl and creates a general HTTP client
 * and an upload client that uses AttachmentLimits.UploadTimeout; both add bearer tokens when a
 * provider is given. It then creates a hub connection at "chathub" that keeps retrying after
 * losing the connection. Each pushed method name is bound with On and re-raised through the
 * matching event. After a reconnection, the handler re-registers the user stored by ConnectAsync
 * and then raises Reconnected.
 */
using System.Net.Http;
using System.Threading;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Records;
using Microsoft.AspNetCore.SignalR.Client;
using Telnotor.Common.Models;
using Serilog;

namespace GarvaRio.Core.Services;

public partial class SignalRChatService : IChatService
{
    private readonly HubConnection _connection;
    private readonly HttpClient _httpClient;
    // Large transfers get more room than `_httpClient` — see `AttachmentLimits`.
    private readonly HttpClient _uploadClient;
    /// <summary>
    /// Set by ConnectAsync and read by the Reconnected handler. While it is null or empty, no
    /// re-registration is attempted.
    /// </summary>
    private string? _currentUserId;

    /// <summary>
    /// Read only in the constructor, so a change affects only services built afterwards.
    /// </summary>
    public static string ApiBaseUrl { get; set; } = "http://localhost:5001/";

    internal HubConnection HubConnection => _connection;

    /// <summary>
    /// Also false while the hub is connecting or reconnecting.
    /// </summary>
    public bool IsConnected => _connection.State == HubConnectionState.Connected;
    public HubConnectionState ConnectionState => _connection.State;

    /// <summary>User-is-typing event. Arguments: (conversationId, senderName).</summary>
    public event Action<string, string>? UserTyping;

    /// <summary>Émis après chaque (ré)enregistrement réussi : la première connexion,
    /// comme le rétablissement après la perte du hub.</summary>
    internal event Action? UserRegistered;

    /// <summary>Progression d'un transfert de message, poussée par le serveur.</summary>
    public event Action<FilingStatusChangedDto>? FilingStatusChanged;

    public event Action<ChatMessage>? MessageReceived;
    public event Action<string, ChatMessage>? GroupMessageReceived;
    public event Action<string, string>? UserStatusChanged;
    public event Action<Guid>? MessageDeleted;
    public event Action<Guid, string>? MessageEdited;
    public event Action<Guid, List<MessageReaction>>? MessageReactionsChanged;
    public event Action<string, string, string, DateTime>? ConversationRead;
    public event Action<ChatUser>? GroupCreated;
    public event Action<string, ChatUser>? MemberAdded;
    public event Action<string, string>? MemberRemoved;
    public event Action<string, string>? ProfilePictureUpdated;
    public event Action<string, bool, DateTime?, bool>? ConversationMuteChanged;
    public event Action<string, List<PinnedMessage>>? PinsChanged;
    public event Action<string>? MeetingLobbyChanged;
    public event Action<ActiveCallDto>? ActiveCallChanged;
    public event Action<string>? ActiveCallEnded;
    public event Action<PollDto>? PollUpdated;
    public event Action<ChatEventDto>? EventUpdated;
    public event Action<string, string, string>? StatusMessageChanged;
    public event Action<bool, string, string>? RecordingStatusChanged;
    public event Action<string, bool, string, string>? MomResultReceived;
    public event Action<MeetingNotification>? MeetingScheduled;
    public event Action<MeetingNotification, int>? MeetingReminder;
    public event Action<MeetingNotification>? MeetingUpdated;
    public event Action<MeetingNotification>? MeetingCancelled;
    public event Action? Reconnected;
    public event Action? Disconnected;
    public event Action? FeaturesChanged;

    /// <summary>
    /// Without a token provider, both clients and the hub connect without credentials.
    /// </summary>
    public SignalRChatService(Auth.IAccessTokenProvider? tokenProvider = null)
    {
        // Appends the missing trailing slash. Relative URI resolution replaces the last path
        // segment of a base without a slash, so "chathub" and the API paths would otherwise lose
        // that segment.
        var baseUri = new Uri(ApiBaseUrl.EndsWith("/", StringComparison.Ordinal) ? ApiBaseUrl : ApiBaseUrl + "/");
        if (tokenProvider is not null)
        {
            // Each client gets its own handler instance.
            _httpClient = new HttpClient(new Auth.BearerTokenHandler(tokenProvider)) { BaseAddress = baseUri };
            _uploadClient = new HttpClient(new Auth.BearerTokenHandler(tokenProvider)) { BaseAddress = baseUri, Timeout = AttachmentLimits.UploadTimeout };
        }
        else
        {
            _httpClient = new HttpClient { BaseAddress = baseUri };
            _uploadClient = new HttpClient { BaseAddress = baseUri, Timeout = AttachmentLimits.UploadTimeout };
        }
        var hubUrl = new Uri(baseUri, "chathub").ToString();
        _connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                if (tokenProvider is not null)
                    options.AccessTokenProvider = async () => await tokenProvider.GetAccessTokenAsync().ConfigureAwait(false);
            })
            // Jamais d'abandon : on retente indéfiniment (0 s, 2 s, 10 s, puis 30 s par essai).
            .WithAutomaticReconnect(new InfiniteRetryPolicy())
            .Build();

        // Re-registration failures are swallowed. Reconnected is raised in every case, after
        // UserRegistered when registration succeeds.
        _connection.Reconnected += async _ =>
        {
            // Se réenregistrer en rétablissement : le hub a un nouveau ConnectionId.
            if (!string.IsNullOrEmpty(_currentUserId))
            {
                try
                {
                    await _connection.InvokeAsync<string>("ConnectUser", _currentUserId);
                    UserRegistered?.Invoke();
                }
                catch { }
            }
            Reconnected?.Invoke();
        };
        // The exception argument is dropped, so subscribers cannot tell a stop from a failure.
        _connection.Closed += _ => { Disconnected?.Invoke(); return Task.CompletedTask; };

        // Écoute des messages
        // Direct messages
        _connection.On<ChatMessage>("ReceiveMessage", message =>
        {
            MessageReceived?.Invoke(message);
        });
        // Group messages
        _connection.On<string, ChatMessage>("ReceiveGroupMessage", (groupId, message) =>
        {
            GroupMessageReceived?.Invoke(groupId, message);
        });
        // Progression d'un transfert de message.
        _connection.On<Records.FilingStatusChangedDto>("FilingStatusChanged", dto =>
        {
            FilingStatusChanged?.Invoke(dto);
        });
        // Meeting notifications
        _connection.On<Telnotor.Common.Models.MeetingNotification>("MeetingScheduled", notification =>
        {
            MeetingScheduled?.Invoke(notification);
        });
        _connection.On<Telnotor.Common.Models.MeetingNotification, int>("MeetingReminder", (notification, minutesToStart) =>
        {
            MeetingReminder?.Invoke(notification, minutesToStart);
        });
        _connection.On<Telnotor.Common.Models.MeetingNotification>("MeetingUpdated", notification =>
        {
            MeetingUpdated?.Invoke(notification);
        });
        _connection.On<Telnotor.Common.Models.MeetingNotification>("MeetingCancelled", notification =>
        {
            MeetingCancelled?.Invoke(notification);
        });
        _connection.On<string, string>("UserStatusChanged", (userId, status) =>
        {
            UserStatusChanged?.Invoke(userId, status);
        });
        // User-is-typing indicator, carried with the conversation identifier.
        _connection.On<string, string>("Typing", (conversationId, senderName) =>
        {
            UserTyping?.Invoke(conversationId, senderName);
        });

        _connection.On<Guid>("MessageDeleted", messageId =>
        {
            MessageDeleted?.Invoke(messageId);
        });
        _connection.On<Guid, string>("MessageEdited", (messageId, newContent) =>
        {
            MessageEdited?.Invoke(messageId, newContent);
        });
        // La liste complète des réactions du message.
        _connection.On<Guid, List<MessageReaction>>("MessageReactionsChanged", (messageId, reactions) =>
        {
            MessageReactionsChanged?.Invoke(messageId, reactions);
        });
        _connection.On<string, string, string, DateTime>("ConversationRead",
            (conversationId, userId, userName, readAtUtc) =>
        {
            // Re-marqué en UTC côté réception.
            ConversationRead?.Invoke(conversationId, userId, userName,
                DateTime.SpecifyKind(readAtUtc, DateTimeKind.Utc));
        });
        _connection.On<ChatUser>("GroupCreated", group =>
        {
            GroupCreated?.Invoke(group);
        });
        _connection.On<string, ChatUser>("MemberAdded", (groupId, user) =>
        {
            MemberAdded?.Invoke(groupId, user);
        });
        _connection.On<string, string>("MemberRemoved", (groupId, userId) =>
        {
            MemberRemoved?.Invoke(groupId, userId);
        });
        _connection.On<PollDto>("PollUpdated", poll =>
        {
            PollUpdated?.Invoke(poll);
        });
        _connection.On<ChatEventDto>("EventUpdated", ev =>
        {
            EventUpdated?.Invoke(ev);
        });
        _connection.On<string, bool, DateTime?, bool>("ConversationMuteChanged",
            (targetId, isGroup, untilUtc, muted) => ConversationMuteChanged?.Invoke(targetId, isGroup, untilUtc, muted));
        _connection.On<string, List<PinnedMessage>>("PinsChanged", (conversationId, pins) =>
            PinsChanged?.Invoke(conversationId, pins));
        // The event is declared beside the hub calls.
        _connection.On<ChatMessage>("OwnMessageSent", message => OwnMessageSent?.Invoke(message));
        _connection.On<string>("MeetingLobbyChanged", room => MeetingLobbyChanged?.Invoke(room));
        _connection.On<ActiveCallDto>("ActiveCallChanged", call => ActiveCallChanged?.Invoke(call));
        _connection.On<string>("ActiveCallEnded", callKey => ActiveCallEnded?.Invoke(callKey));

        // The timestamp is forwarded as the string received, without parsing.
        _connection.On<string, string>("ProfilePictureUpdated", (userId, changedAtUtc) =>
        {
            ProfilePictureUpdated?.Invoke(userId, changedAtUtc);
        });

        _connection.On<string, string, string>("UserStatusMessageChanged", (userId, message, expiryUtc) =>
        {
            StatusMessageChanged?.Invoke(userId, message, expiryUtc);
        });

        _connection.On<bool, string, string>("RecordingStatusChanged", (isRecording, egressId, recorderUserId) =>
        {
            RecordingStatusChanged?.Invoke(isRecording, egressId, recorderUserId);
        });

        _connection.On<string, bool, string, string>("MomResult", (userId, ok, mom, error) =>
        {
            MomResultReceived?.Invoke(userId, ok, mom, error);
        });

        // The push carries no payload. Subscribers must fetch whatever changed themselves.
        _connection.On("FeaturesChanged", () => FeaturesChanged?.Invoke());

        // Retrait du compte par l'administrateur.
        _connection.On("AccessRemoved", () =>
        {
            Serilog.Log.Warning("[Chat] access removed by the company administrator");
            Security.AccessRemovedSignal.Raise();
        });
    }

    /// <summary>
    /// Never returns null, so automatic reconnection never stops.
    /// </summary>
    private sealed class InfiniteRetryPolicy : IRetryPolicy
    {
        private static readonly TimeSpan[] Initial =
        {
            TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// Traced: PreviousRetryCount 0 gives 0 s, 1 gives 2 s, 2 gives 10 s, 3 gives 30 s, and 4
        /// or more fall back to 30 s.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext retryContext)
            => retryContext.PreviousRetryCount < Initial.Length
                ? Initial[retryContext.PreviousRetryCount]
                : TimeSpan.FromSeconds(30);
    }
}
