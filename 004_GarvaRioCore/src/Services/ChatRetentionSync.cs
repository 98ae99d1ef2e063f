using Telnotor.Common.Models;
using GarvaRio.Core.Interfaces;
using Serilog;

namespace GarvaRio.Core.Services;

/// <summary>
/// Applies the server's retention policy to the local message store: fetches it
/// (<see cref="IChatService.GetChatRetentionAsync"/>) and deletes the cached messages it has
/// expired (<see cref="ILocalDatabaseService.ApplyRetentionAsync"/>). Run at startup and after
/// every reconnect; it never throws, since callers do not await it.
/// </summary>
public sealed class ChatRetentionSync
{
    private readonly IChatService _chat;
    private readonly ILocalDatabaseService _localDb;

    public ChatRetentionSync(IChatService chat, ILocalDatabaseService localDb)
    {
        _chat = chat;
        _localDb = localDb;
    }

    /// <summary>Does nothing when the server has no policy or could not be asked.</summary>
    public async Task RunAsync()
    {
        try
        {
            ChatRetentionInfo? info = await _chat.GetChatRetentionAsync();
            if (info == null) return;
            var deleted = await _localDb.ApplyRetentionAsync(info, DateTime.UtcNow);
            if (deleted > 0) Log.Information("[Retention] removed {Count} expired cached messages", deleted);
        }
        catch (Exception ex)
        {
            Log.Warning("[Retention] sync failed: {Type}", ex.GetType().Name);
        }
    }
}
