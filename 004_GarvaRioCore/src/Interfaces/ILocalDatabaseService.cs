/*
 * Defines the local message store: saving, deleting and reading chat messages per conversation,
 * cached users, group members and user presence, plus a query for messages not yet synced.
 * ApplyRetentionAsync has a default body that deletes nothing and returns 0, so implementers that
 * leave it out report no removed messages.
 */
using Telnotor.Common.Models;
using GarvaRio.Core.Data;

namespace GarvaRio.Core.Interfaces;

public interface ILocalDatabaseService
{
    Task SaveMessageAsync(ChatMessage message);
    Task SaveMessagesAsync(IEnumerable<ChatMessage> messages);
    Task DeleteMessageAsync(Guid messageId);
    Task<int> DeleteMessagesForConversationAsync(string conversationId);
    Task<List<ChatMessage>> GetMessagesAsync(string conversationId);

    Task SaveUsersAsync(IEnumerable<ChatUser> users);
    Task<List<ChatUser>> GetUsersAsync();
    Task<DateTime?> GetLastMessageTimestampAsync(string conversationId);

    // Offline support
    Task<List<ChatMessage>> GetUnsyncedMessagesAsync();

    // Groups
    Task SaveGroupMembersAsync(string groupId, IEnumerable<ChatUser> members);
    Task<List<ChatUser>> GetGroupMembersAsync(string groupId);

    // User presence
    Task SaveUserPresenceAsync(string userId, string status, string? statusMessage = null, string? profilePicture = null);
    Task<List<LocalUserPresence>> GetAllUserPresenceAsync();

    // Local-store retention (tier 3e). Default removes nothing.
    public Task<int> ApplyRetentionAsync(ChatRetentionInfo info, DateTime nowUtc) => Task.FromResult(0);
}
