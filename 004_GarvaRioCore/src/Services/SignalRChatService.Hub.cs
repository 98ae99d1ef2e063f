/*
 * Client-side calls to the chat server, one method per operation, most of them forwarding their
 * arguments to a named method on the shared hub connection, with some reads going over the HTTP
 * API instead. ConnectAsync should run first: it starts the connection and records the user id
 * that the constructor's reconnect handler uses to re-register. Several reads check the connection
 * state and answer with an empty list or null instead of throwing while disconnected. Many feature
 * calls turn a HubException saying the method does not exist into null, so callers can fall back
 * against servers without that method. Plain send, edit, delete and group calls let hub errors
 * reach the caller.
 */
using System.Threading;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Records;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Telnotor.Common.enums;
using Telnotor.Common.Models;
using Telnotor.Common.Helpers;
using Serilog;
using SIO = System.IO;

namespace GarvaRio.Core.Services;

public partial class SignalRChatService
{
    /// <summary>
    /// Returns the id the server answers for ConnectUser, or null after logging any failure.
    /// _currentUserId is stored before starting, so the Reconnected handler can re-register later
    /// even if this first attempt fails. Reconnected is raised right after the start and before
    /// registration, so subscribers treat a first connection like a restored one. UserRegistered is
    /// raised only once ConnectUser succeeds.
    /// </summary>
    public async Task<string?> ConnectAsync(string currentUserId)
    {
        // The scope begun here is disposed when the method returns, after both possible log lines.
        using var _cid = GarvaRio.Core.Diagnostics.Correlation.Begin("connect");
        Log.Information("[Chat] hub connecting (state={State})", _connection.State);
        _currentUserId = currentUserId;
        try
        {
            await _connection.StartAsync();
            Reconnected?.Invoke();
            var connectedUserId = await _connection.InvokeAsync<string>("ConnectUser", currentUserId);
            UserRegistered?.Invoke();
            return connectedUserId;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error connecting to SignalR (ConnectAsync)");
            return null;
        }
    }

    public async Task DisconnectAsync()
    {
        await _connection.StopAsync();
    }

    /// <summary>
    /// There is no connection-state guard or catch here, so a disconnected hub or a server error
    /// reaches the caller as an exception.
    /// </summary>
    public async Task JoinGroupAsync(string groupId)
    {
        await _connection.InvokeAsync("JoinGroup", groupId);
    }

    /// <summary>
    /// Fire-and-forget : l'indicateur est éphémère, on ignore silencieusement toute erreur réseau.
    /// La conversation cible est passée pour être retransmise aux participants.
    /// </summary>
    public async Task SendTypingAsync(string conversationId)
    {
        // Returns without sending while the hub is connecting, reconnecting or disconnected, so no
        // typing signal is attempted until the hub is connected.
        if (_connection.State != HubConnectionState.Connected) return;
        try { await _connection.InvokeAsync("Typing", conversationId); } catch { }
    }

    /// <summary>
    /// Returns an empty list both while disconnected and after any logged error, so callers cannot
    /// tell an empty conversation from a failed fetch.
    /// </summary>
    public async Task<IEnumerable<ChatMessage>> GetConversationHistoryAsync(string currentUserId, string targetId, bool isGroup, DateTime? since = null)
    {
        try
        {
            if (_connection.State != HubConnectionState.Connected) return new List<ChatMessage>();
            return await _connection.InvokeAsync<List<ChatMessage>>("GetConversationHistory", currentUserId, targetId, isGroup, since);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching conversation history (GetConversationHistoryAsync)");
            return new List<ChatMessage>();
        }
    }

    /// <summary>
    /// Uses the same guard and empty-list fallback as GetConversationHistoryAsync.
    /// </summary>
    public async Task<IEnumerable<ChatUser>> GetChatUsersAsync(string currentUserId)
    {
        try
        {
            if (_connection.State != HubConnectionState.Connected) return new List<ChatUser>();
            return await _connection.InvokeAsync<List<ChatUser>>("GetChatUsers", currentUserId);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching chat users (GetChatUsersAsync)");
            return new List<ChatUser>();
        }
    }

    /// <summary>
    /// Uses the same guard and empty-list fallback as GetConversationHistoryAsync.
    /// </summary>
    public async Task<IEnumerable<ChatUser>> GetAllUsersAsync(string currentUserId)
    {
        try
        {
            if (_connection.State != HubConnectionState.Connected) return new List<ChatUser>();
            return await _connection.InvokeAsync<List<ChatUser>>("GetAllUsers", currentUserId);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching all users (GetAllUsersAsync)");
            return new List<ChatUser>();
        }
    }

    /// <summary>
    /// Sends one file as the multipart field "file" through _uploadClient, whose timeout is
    /// AttachmentLimits.UploadTimeout, and returns the stored name read from the JSON reply. Four
    /// failures become AttachmentUploadException with a message from AttachmentLimits: oversize
    /// before sending, timeout, unreachable server, and a non-success status. Anything else
    /// propagates unchanged, such as a missing file, malformed JSON, or a JSON root that is not an
    /// object, on which TryGetProperty throws InvalidOperationException.
    /// </summary>
    public async Task<string> UploadAttachmentAsync(string filePath)
    {
        using var form = new MultipartFormDataContent();
        using var fileStream = SIO.File.OpenRead(filePath);

        // Pre-flight size check, before any bytes leave the machine.
        if (AttachmentLimits.IsTooLarge(fileStream.Length))
        {
            throw new AttachmentUploadException(
                AttachmentLimits.TooLargeMessage(fileStream.Length),
                System.Net.HttpStatusCode.RequestEntityTooLarge);
        }

        using var streamContent = new StreamContent(fileStream);
        form.Add(streamContent, "file", SIO.Path.GetFileName(filePath));

        HttpResponseMessage uploadResponse;
        try
        {
            // HttpClient reports its own Timeout as TaskCanceledException and reports connection
            // or DNS failures as HttpRequestException; both are wrapped below.
            uploadResponse = await _uploadClient.PostAsync("api/file/upload", form);
        }
        catch (TaskCanceledException ex)
        {
            // The stream is still open here because the using declarations dispose only when the
            // method ends, so its Length can still be logged.
            Log.Warning("[Upload] timed out after {Timeout} ({Bytes} bytes)", AttachmentLimits.UploadTimeout, fileStream.Length);
            throw new AttachmentUploadException(
                AttachmentLimits.TimedOutMessage,
                inner: ex);
        }
        catch (HttpRequestException ex)
        {
            Log.Warning(ex, "[Upload] could not reach the server ({Bytes} bytes)", fileStream.Length);
            throw new AttachmentUploadException(
                AttachmentLimits.ConnectionMessage,
                inner: ex);
        }

        // Disposes the response once its body has been read or the failure has been thrown.
        using (uploadResponse)
        {
            if (!uploadResponse.IsSuccessStatusCode)
            {
                Log.Warning("[Upload] refused: HTTP {Status} ({Bytes} bytes)",
                    (int)uploadResponse.StatusCode, fileStream.Length);
                throw new AttachmentUploadException(
                    AttachmentLimits.MessageForStatus(uploadResponse.StatusCode),
                    uploadResponse.StatusCode);
            }

            // Tries the camelCase name first, then the PascalCase one. For example,
            // {"systemFileName":"a.pdf"} gives "a.pdf". A JSON null value, or neither property
            // being present, gives an empty string.
            var json = await uploadResponse.Content.ReadAsStringAsync();
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            var systemFileName = string.Empty;
            if (root.TryGetProperty("systemFileName", out var camelName))
            {
                systemFileName = camelName.GetString() ?? string.Empty;
            }
            else if (root.TryGetProperty("SystemFileName", out var pascalName))
            {
                systemFileName = pascalName.GetString() ?? string.Empty;
            }
            return systemFileName;
        }
    }

    /// <summary>
    /// A name that AttachmentPath.Download rejects (it returns null) fails with ArgumentException
    /// before any request is made. A non-success status throws HttpRequestException through
    /// EnsureSuccessStatusCode. The whole body is buffered into memory.
    /// </summary>
    public async Task<byte[]> DownloadAttachmentAsync(string fileName)
    {
        var path = AttachmentPath.Download(fileName)
            ?? throw new ArgumentException("Not an attachment id.", nameof(fileName));
        var response = await _httpClient.GetAsync(path);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// <paramref name="clientMessageId"/> identifies the user action on this client and is
    /// passed to the server with the message. Optional so nothing that predates it changes.
    /// </summary>
    public async Task SendDirectMessageAsync(
        string senderId, string receiverId, string content, MessageType type = MessageType.Text,
        string? attachmentFileName = null, string? attachmentUrl = null, Guid? replyToMessageId = null,
        Guid? clientMessageId = null)
    {
        // The tag is the first 12 of the 32 hex digits in the "N" format. When clientMessageId is
        // null, the null-conditional skips the slice and null is passed.
        using var _cid = GarvaRio.Core.Diagnostics.Correlation.Begin("msg", clientMessageId?.ToString("N")[..12]);
        // Times the hub round trip, so both the success and the failure log report how long the
        // call took.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            await _connection.InvokeAsync(
                "SendDirectMessage", senderId, receiverId, content, type, attachmentFileName, attachmentUrl,
                replyToMessageId, clientMessageId);
            // Only the content length is logged, never the text itself.
            Log.Information("[Chat] direct message sent: type={Type} len={Len} reply={Reply} in {ElapsedMs} ms, hub={State}",
                type, content?.Length ?? 0, replyToMessageId.HasValue, sw.ElapsedMilliseconds, _connection.State);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Chat] direct message send FAILED after {ElapsedMs} ms, hub={State}", sw.ElapsedMilliseconds, _connection.State);
            // Rethrows after logging, so the caller still sees the failure and decides what to do
            // with the unsent message.
            throw;
        }
    }

    /// <summary>
    /// Same shape as SendDirectMessageAsync. It is also the path SendGroupMessageWithMentionsAsync
    /// takes when there are no mentions or the server lacks the mention method.
    /// </summary>
    public async Task SendGroupMessageAsync(
        string senderId, string groupId, string content, MessageType type = MessageType.Text,
        string? attachmentFileName = null, string? attachmentUrl = null, Guid? replyToMessageId = null,
        Guid? clientMessageId = null)
    {
        using var _cid = GarvaRio.Core.Diagnostics.Correlation.Begin("msg", clientMessageId?.ToString("N")[..12]);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            await _connection.InvokeAsync(
                "SendGroupMessage", senderId, groupId, content, type, attachmentFileName, attachmentUrl,
                replyToMessageId, clientMessageId);
            Log.Information("[Chat] group message sent: type={Type} len={Len} reply={Reply} in {ElapsedMs} ms, hub={State}",
                type, content?.Length ?? 0, replyToMessageId.HasValue, sw.ElapsedMilliseconds, _connection.State);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Chat] group message send FAILED after {ElapsedMs} ms, hub={State}", sw.ElapsedMilliseconds, _connection.State);
            throw;
        }
    }

    /// <summary>
    /// Has no guard or catch, so hub errors propagate.
    /// </summary>
    public async Task DeleteMessageAsync(Guid messageId, string conversationId)
    {
        await _connection.InvokeAsync("DeleteMessage", messageId, conversationId);
    }

    /// <summary>Masque côté serveur tous les messages de la conversation pour l'utilisateur courant.</summary>
    public async Task<DateTime> ClearConversationAsync(string targetId, bool isGroup)
    {
        // Returns whatever timestamp the server sends back for the clear.
        return await _connection.InvokeAsync<DateTime>("ClearConversation", targetId, isGroup);
    }

    /// <summary>
    /// This expression-bodied call and the similar ones below have no guard or catch. A
    /// disconnected hub or a server error surfaces as a faulted task.
    /// </summary>
    public Task<MutedConversation?> MuteConversationAsync(string targetId, bool isGroup, DateTime? untilUtc)
        => _connection.InvokeAsync<MutedConversation?>("MuteConversation", targetId, isGroup, untilUtc);

    public Task<PollCreatedDto> CreatePollAsync(string targetId, bool isGroup, string question, List<string> options, bool allowMultiple)
        => _connection.InvokeAsync<PollCreatedDto>("CreatePoll", targetId, isGroup, question, options, allowMultiple);

    public Task<PollDto> VotePollAsync(Guid messageId, List<Guid> optionIds)
        => _connection.InvokeAsync<PollDto>("VotePoll", messageId, optionIds);

    public Task<PollDto> ClosePollAsync(Guid messageId)
        => _connection.InvokeAsync<PollDto>("ClosePoll", messageId);

    /// <summary>Bulk poll refresh after reconnection — null if the call fails.</summary>
    public async Task<List<PollDto>?> GetPollsAsync(List<Guid> messageIds)
    {
        // Any failure, including calling while disconnected (where InvokeAsync throws), is logged
        // at Information level and returns null.
        try { return await _connection.InvokeAsync<List<PollDto>>("GetPolls", messageIds); }
        catch (Exception ex) { Log.Information("[Polls] GetPolls failed: {Error}", ex.Message); return null; }
    }

    public Task<EventCreatedDto> CreateEventAsync(
        string targetId, bool isGroup, string title, string? description,
        DateTime startUtc, DateTime endUtc, string? location, bool withCall)
        => _connection.InvokeAsync<EventCreatedDto>("CreateEvent", targetId, isGroup, title, description, startUtc, endUtc, location, withCall);

    public Task<ChatEventDto> RespondEventAsync(Guid messageId, EventResponseKind response)
        => _connection.InvokeAsync<ChatEventDto>("RespondEvent", messageId, response);

    public Task<ChatEventDto> EditEventAsync(Guid messageId, string title, string? description, DateTime startUtc, DateTime endUtc, string? location)
        => _connection.InvokeAsync<ChatEventDto>("EditEvent", messageId, title, description, startUtc, endUtc, location);

    public Task<ChatEventDto> CancelEventAsync(Guid messageId)
        => _connection.InvokeAsync<ChatEventDto>("CancelEvent", messageId);

    /// <summary>Bulk event refresh after reconnection — null if the call fails.</summary>
    public async Task<List<ChatEventDto>?> GetEventsAsync(List<Guid> messageIds)
    {
        // Same catch-all as GetPollsAsync: every failure becomes null.
        try { return await _connection.InvokeAsync<List<ChatEventDto>>("GetEvents", messageIds); }
        catch (Exception ex) { Log.Information("[Events] GetEvents failed: {Error}", ex.Message); return null; }
    }

    public Task UnmuteConversationAsync(string targetId, bool isGroup)
        => _connection.InvokeAsync("UnmuteConversation", targetId, isGroup);

    /// <summary>The account's mutes, as of now (own hub call).</summary>
    public async Task<List<MutedConversation>?> GetMutedConversationsAsync()
    {
        try
        {
            // Null while disconnected, the same value as for a server without mute support.
            if (_connection.State != HubConnectionState.Connected) return null;
            return await _connection.InvokeAsync<List<MutedConversation>>("GetMutedConversations");
        }
        catch (Microsoft.AspNetCore.SignalR.HubException hubEx) when (hubEx.Message.Contains("Unknown hub method", StringComparison.OrdinalIgnoreCase)
            || hubEx.Message.Contains("does not exist", StringComparison.OrdinalIgnoreCase))
        {
            Log.Information("[Mute] the server has no mute methods: {Error}", hubEx.Message);
            return null;
        }
    }

    public async Task EditMessageAsync(Guid messageId, string newContent, string conversationId)
    {
        await _connection.InvokeAsync("EditMessage", messageId, newContent, conversationId);
    }

    /// <summary>
    /// Bascule une réaction sur le message, côté serveur (il décide si l'on
    /// ajoute ou retire).
    /// </summary>
    public async Task ToggleReactionAsync(Guid messageId, string conversationId, string emoji)
    {
        await _connection.InvokeAsync("ToggleReaction", messageId, conversationId, emoji);
    }

    /// <summary>Posé une fois que le serveur signale ne pas connaître MarkConversationRead.</summary>
    private bool _readReceiptsUnsupported;

    /// <summary>Marque la conversation comme lue, directement côté serveur.</summary>
    public async Task MarkConversationReadAsync(string conversationId, Guid uptoMessageId)
    {
        // Once the flag is set, every later call returns here without contacting the server.
        if (_readReceiptsUnsupported) return;
        // An empty conversation id or Guid.Empty leaves nothing to mark, so no call is made.
        if (string.IsNullOrWhiteSpace(conversationId) || uptoMessageId == Guid.Empty) return;
        if (_connection.State != HubConnectionState.Connected) return;
        try
        {
            await _connection.InvokeAsync("MarkConversationRead", conversationId, uptoMessageId);
        }
        catch (Exception ex) when (IsMissingHubMethod(ex))
        {
            // The missing-method case is remembered, while the following bare catch swallows every
            // other error without remembering it.
            _readReceiptsUnsupported = true;
        }
        catch { }
    }

    /// <summary>
    /// Lit la liste des lecteurs d'un message (détail "Vu par", à la demande).
    /// Null en cas d'erreur — l'appelant traite ça comme "pas d'info".
    /// </summary>
    public async Task<MessageSeenBy?> GetSeenByAsync(Guid messageId)
    {
        // Any non-success status, network error or JSON error gives null. Case-insensitive
        // matching accepts camelCase or PascalCase property names.
        try
        {
            var response = await _httpClient.GetAsync($"api/chat/messages/{messageId}/seen-by");
            if (!response.IsSuccessStatusCode) return null;
            var json = await response.Content.ReadAsStringAsync();
            var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            return System.Text.Json.JsonSerializer.Deserialize<MessageSeenBy>(json, options);
        }
        catch { return null; }
    }

    public async Task<RoomRecordingStatus?> GetRoomRecordingStatusAsync(string roomName)
    {
        try
        {
            // Returns null while disconnected and for any error.
            if (_connection.State != HubConnectionState.Connected) return null;
            return await _connection.InvokeAsync<RoomRecordingStatus>("GetRoomRecordingStatus", roomName);
        }
        catch { return null; }
    }

    /// <summary>
    /// Matches any HubException whose message contains "method does not exist" in any casing. Other
    /// exception types, or other messages, are not matched, so the callers' filters let them
    /// propagate.
    /// </summary>
    private static bool IsMissingHubMethod(Exception ex)
        => ex is HubException && ex.Message.Contains("Method does not exist", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null when the server has no such method; the caller then re-sends instead.
    /// </summary>
    public async Task<List<ForwardResult>?> ForwardMessageAsync(Guid messageId, IReadOnlyList<string> targets)
    {
        try
        {
            // The targets are copied into a List before being sent. Other failures than a missing
            // method propagate.
            var results = await _connection.InvokeAsync<List<ForwardResult>>(
                "ForwardMessage", messageId, targets.ToList());
            // For example, three results with two marked Ok log "2/3".
            Log.Information("[Chat] forwarded to {Ok}/{Total} chats", results.Count(r => r.Ok), results.Count);
            return results;
        }
        catch (Exception ex) when (IsMissingHubMethod(ex))
        {
            Log.Information("[Chat] server has no ForwardMessage — re-sending instead");
            return null;
        }
    }

    /// <summary>
    /// With an empty mention list this is the plain method — the no-mention path stays
    /// what it was before mention support existed.
    /// </summary>
    public async Task SendGroupMessageWithMentionsAsync(
        string senderId, string groupId, string content, MessageType type,
        string? attachmentFileName, string? attachmentUrl, Guid? replyToMessageId,
        Guid? clientMessageId, IReadOnlyList<Guid> mentionedUserIds)
    {
        // The delegated call brings its own correlation scope, timing and logging.
        if (mentionedUserIds.Count == 0)
        {
            await SendGroupMessageAsync(senderId, groupId, content, type,
                attachmentFileName, attachmentUrl, replyToMessageId, clientMessageId);
            return;
        }

        try
        {
            await _connection.InvokeAsync(
                "SendGroupMessageWithMentions", senderId, groupId, content, type,
                attachmentFileName, attachmentUrl, replyToMessageId, clientMessageId,
                mentionedUserIds.ToList());
            Log.Information("[Chat] group message sent with {Count} mention(s)", mentionedUserIds.Count);
        }
        // A server without this method keeps the plain one: the message still goes
        // (without the mention notification) rather than erroring out.
        catch (Exception ex) when (IsMissingHubMethod(ex))
        {
            // The fallback sends the same message without mentions. If it fails too, its exception
            // propagates.
            await SendGroupMessageAsync(senderId, groupId, content, type,
                attachmentFileName, attachmentUrl, replyToMessageId, clientMessageId);
        }
    }

    /// <summary>
    /// Null only when the method is missing; every other error propagates. UnpinMessageAsync below
    /// behaves the same way.
    /// </summary>
    public async Task<PinResult?> PinMessageAsync(Guid messageId)
    {
        try { return await _connection.InvokeAsync<PinResult>("PinMessage", messageId); }
        catch (Exception ex) when (IsMissingHubMethod(ex)) { return null; }
    }

    public async Task<PinResult?> UnpinMessageAsync(Guid messageId)
    {
        try { return await _connection.InvokeAsync<PinResult>("UnpinMessage", messageId); }
        catch (Exception ex) when (IsMissingHubMethod(ex)) { return null; }
    }

    /// <summary>
    /// A message sent by the current account, as pushed back by the server.
    /// </summary>
    public event Action<ChatMessage>? OwnMessageSent;

    /// <summary>
    /// Same guard as ForwardMessageAsync: a server without the method answers with
    /// "method does not exist", which reaches the caller as null.
    /// </summary>
    private async Task<T?> InvokeOptionalAsync<T>(string method, params object?[] args) where T : class
    {
        try
        {
            // The params array is passed straight through as the hub arguments. A call with no
            // extra arguments sends an empty array, and nulls inside it are sent as null
            // arguments.
            return await _connection.InvokeCoreAsync<T>(method, args);
        }
        catch (Exception ex) when (IsMissingHubMethod(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// ToUniversalTime treats Local and Unspecified kinds as local time and converts them, while
    /// Utc values pass unchanged. The params array here holds five elements: id, content, time,
    /// Text and two nulls.
    /// </summary>
    public Task<MessageActionResult?> ScheduleMessageAsync(string conversationId, string content, DateTime sendAtUtc)
        => InvokeOptionalAsync<MessageActionResult>(
            "ScheduleMessage", conversationId, content, sendAtUtc.ToUniversalTime(), MessageType.Text, null, null);

    public Task<List<ScheduledMessageInfo>?> GetScheduledMessagesAsync(string conversationId)
        => InvokeOptionalAsync<List<ScheduledMessageInfo>>("GetScheduledMessages", conversationId);

    public Task<MessageActionResult?> CancelScheduledMessageAsync(Guid id)
        => InvokeOptionalAsync<MessageActionResult>("CancelScheduledMessage", id);

    public Task<MessageActionResult?> SaveMessageAsync(Guid messageId)
        => InvokeOptionalAsync<MessageActionResult>("SaveMessage", messageId);

    public Task<MessageActionResult?> UnsaveMessageAsync(Guid messageId)
        => InvokeOptionalAsync<MessageActionResult>("UnsaveMessage", messageId);

    public Task<List<SavedMessageInfo>?> GetSavedMessagesAsync()
        => InvokeOptionalAsync<List<SavedMessageInfo>>("GetSavedMessages");

    public Task<ChatRetentionInfo?> GetChatRetentionAsync()
        => InvokeOptionalAsync<ChatRetentionInfo>("GetChatRetention");

    public Task<ChannelList?> GetChannelsAsync()
        => InvokeOptionalAsync<ChannelList>("GetChannels");

    public Task<MessageActionResult?> JoinChannelAsync(Guid channelId)
        => InvokeOptionalAsync<MessageActionResult>("JoinChannel", channelId);

    public Task<MessageActionResult?> LeaveChannelAsync(Guid channelId)
        => InvokeOptionalAsync<MessageActionResult>("LeaveChannel", channelId);

    public Task<MessageActionResult?> CreateChannelAsync(string name, string? description, bool isAnnouncement)
        => InvokeOptionalAsync<MessageActionResult>("CreateChannel", name, description, isAnnouncement);

    /// <summary>
    /// Null, not an empty list, when the server is too old to know the method.
    /// </summary>
    public async Task<List<PinnedMessage>?> GetPinnedMessagesAsync(string conversationId)
    {
        // Other errors than a missing method propagate to the caller.
        try
        {
            return await _connection.InvokeAsync<List<PinnedMessage>>("GetPinnedMessages", conversationId);
        }
        catch (Exception ex) when (IsMissingHubMethod(ex))
        {
            return null;
        }
    }

    public async Task<List<MeetingLobbyGuest>?> GetMeetingLobbyAsync(string roomName)
    {
        try
        {
            return await _connection.InvokeAsync<List<MeetingLobbyGuest>>("GetMeetingLobby", roomName);
        }
        catch (Exception ex) when (IsMissingHubMethod(ex))
        {
            return null;
        }
    }

    public async Task<LobbyDecisionResult?> DecideMeetingGuestAsync(string roomName, string requestId, bool admit)
    {
        try
        {
            // admit selects the hub method: true calls AdmitMeetingGuest and false calls
            // DenyMeetingGuest. Null means the chosen method is missing.
            return await _connection.InvokeAsync<LobbyDecisionResult>(
                admit ? "AdmitMeetingGuest" : "DenyMeetingGuest", roomName, requestId);
        }
        catch (Exception ex) when (IsMissingHubMethod(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// An empty list on a server without the endpoint; null when the request fails,
    /// so the caller keeps what it has.
    /// </summary>
    public async Task<List<ActiveCallDto>?> GetActiveCallsAsync()
    {
        try
        {
            // A 404 gives an empty list and other non-success statuses give null. A JSON literal
            // null becomes an empty list. Exceptions are logged at Debug level with their type
            // name only, and return null.
            using var response = await _httpClient.GetAsync("api/calls/active");
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return new List<ActiveCallDto>();
            if (!response.IsSuccessStatusCode) return null;
            var json = await response.Content.ReadAsStringAsync();
            return System.Text.Json.JsonSerializer.Deserialize<List<ActiveCallDto>>(json,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new List<ActiveCallDto>();
        }
        catch (Exception ex)
        {
            Log.Debug("[ActiveCalls] GET failed: {Type}", ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Null against a server that predates the endpoint.
    /// </summary>
    public async Task<MessageSearchPage?> SearchMessagesAsync(
        string query, string? conversationId = null, DateTime? before = null)
    {
        // For example, query "a b" with conversationId "c1" builds
        // api/Chat/search?q=a%20b&conversationId=c1. The before value is converted to UTC,
        // formatted with the round-trip "o" pattern and escaped, so its colons become %3A.
        var url = $"api/Chat/search?q={Uri.EscapeDataString(query)}";
        if (!string.IsNullOrWhiteSpace(conversationId))
            url += $"&conversationId={Uri.EscapeDataString(conversationId)}";
        if (before is { } b)
            url += $"&before={Uri.EscapeDataString(b.ToUniversalTime().ToString("o"))}";
        using var response = await _httpClient.GetAsync(url);
        // A 404 gives null, while any other non-success status throws HttpRequestException. There
        // is no catch, so network and JSON errors also reach the caller.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync();
        return System.Text.Json.JsonSerializer.Deserialize<MessageSearchPage>(json,
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? new MessageSearchPage();
    }
    
    /// <summary>Fetches shared media (images and documents) for a conversation.</summary>
    public async Task<List<ChatMessage>> GetSharedMediaAsync(string conversationId)
    {
        try
        {
            // A non-success status or any logged error falls through to the empty list at the end.
            var response = await _httpClient.GetAsync($"api/messages/{conversationId}/media");
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                return System.Text.Json.JsonSerializer.Deserialize<List<ChatMessage>>(json, options) ?? new List<ChatMessage>();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error fetching shared media (GetSharedMediaAsync)");
        }
        return new List<ChatMessage>();
    }

    /// <summary>
    /// Crée un groupe via le hub et retourne le <see cref="ChatUser"/> construit à partir du groupe créé.
    /// </summary>
    public async Task<ChatUser> CreateGroupAsync(string groupName, string creatorUserId, List<string> memberUserIds)
    {
        // The server's group becomes a ChatUser. If the returned name is blank, the requested name
        // is used. The Email is composed from the group id, and the status starts as Offline.
        var result = await _connection.InvokeAsync<ChatGroup>("CreateGroup", groupName, creatorUserId, memberUserIds);

        return new ChatUser
        {
            Id = result.Id,
            DisplayName = string.IsNullOrWhiteSpace(result.Name) ? groupName : result.Name,
            Email = $"group_{result.Id}@internal",
            IsGroup = true,
            Status = UserStatus.Offline,
            CreatedAt = result.CreatedAt
        };
    }

    /// <summary>
    /// The group member and profile calls below have no guard or catch, so hub errors propagate.
    /// </summary>
    public async Task<List<ChatUser>> GetGroupMembersAsync(string groupId)
    {
        return await _connection.InvokeAsync<List<ChatUser>>("GetGroupMembers", groupId);
    }

    public async Task<bool> AddMemberToGroupAsync(string groupId, string userId, bool canSeeHistory = true)
    {
        return await _connection.InvokeAsync<bool>("AddMemberToGroup", groupId, userId, canSeeHistory);
    }

    public async Task<bool> RemoveMemberFromGroupAsync(string groupId, string userId)
    {
        return await _connection.InvokeAsync<bool>("RemoveMemberFromGroup", groupId, userId);
    }

    public async Task<bool> UpdateProfilePictureAsync(string userId)
    {
        return await _connection.InvokeAsync<bool>("UpdateProfilePicture", userId);
    }

    public async Task ChangeStatusAsync(string userId, string status)
    {
        await _connection.InvokeAsync("ChangeStatus", userId, status);
    }

    public async Task ChangeStatusMessageAsync(string userId, string message, DateTime? expiryUtc = null)
    {
        // A null expiry is sent as an empty string. A value is sent in the round-trip "o" format,
        // and its Kind is not changed, so only a Utc value ends with Z.
        var expiryString = expiryUtc.HasValue ? expiryUtc.Value.ToString("o") : string.Empty;
        await _connection.InvokeAsync("ChangeStatusMessage", userId, message, expiryString);
    }
}
