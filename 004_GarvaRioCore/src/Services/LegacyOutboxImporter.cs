using Microsoft.EntityFrameworkCore;
using Telnotor.Common.Models;
using GarvaRio.Core.Data;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.Core.Services;

/// <summary>
/// One-time import of the older send queues into the durable outbox, so an upgrade
/// never silently abandons a queued message:
/// <list type="bullet">
/// <item><see cref="ImportPendingCacheMessagesAsync"/> — the old cache-SQLite
/// <c>ChatMessage</c> <c>IsSyncPending</c> queue.</item>
/// <item><see cref="ImportLegacyQueueAsync"/> — rows from the legacy MAUI outbox database,
/// supplied by the caller.</item>
/// </list>
/// </summary>
public static class LegacyOutboxImporter
{
    /// <summary>
    /// Imports the old cache-SQLite queue into <paramref name="outbox"/>. Each row's pending
    /// flag is cleared only after the outbox insert succeeds, so a failed import loses nothing.
    /// </summary>
    public static async Task<int> ImportPendingCacheMessagesAsync(
        IOutboxStore outbox, string? currentUserId, Action<string>? log = null)
    {
        try
        {
            List<ChatMessage> rows;
            using (var cache = new LocalChatDbContext())
            {
                // Oldest first, so the outbox receives messages in their original send order. The
                // reading context is disposed before any enqueue.
                rows = await cache.Messages.Where(m => m.IsSyncPending).OrderBy(m => m.Timestamp).ToListAsync();
            }
            if (rows.Count == 0)
                return 0;
            // Any exception ends the whole run with 0, even when some rows were already imported.
            // Those rows have their flag cleared, so a rerun skips them.
            var imported = 0;
            foreach (var message in rows)
            {
                // Only the current account's messages are imported; with no known account, all are.
                if (!string.IsNullOrEmpty(currentUserId)
                    && !string.Equals(message.SenderId.ToString(), currentUserId, StringComparison.OrdinalIgnoreCase))
                    continue;
                // IsGroup is only guessed from the key, and RecipientId is left null. Example: a
                // Guid-string id becomes a group, and a user name becomes a peer.
                await outbox.EnqueueAsync(new OutboxMessage
                {
                    MessageId = message.Id,
                    ConversationId = message.ConversationId,
                    IsGroup = LooksLikeGroupConversation(message.ConversationId),
                    RecipientId = null,
                    SenderId = message.SenderId.ToString(),
                    Content = message.Content,
                    Type = message.Type,
                    AttachmentFileName = message.AttachmentFileName,
                    AttachmentUrl = message.AttachmentUrl,
                    ReplyToMessageId = message.ReplyToMessageId,
                    QueuedAtUtc = message.Timestamp,
                });
                // Flag cleared only after the outbox holds the row, so a torn run
                // re-imports rather than losing the message.
                using var cacheUpdate = new LocalChatDbContext();
                var row = await cacheUpdate.Messages.FirstOrDefaultAsync(m => m.Id == message.Id);
                // A row that vanished from the cache meanwhile is still counted, because its
                // message is already in the outbox.
                if (row != null)
                {
                    row.IsSyncPending = false;
                    await cacheUpdate.SaveChangesAsync();
                }
                imported++;
            }
            log?.Invoke($"[Outbox] Imported {imported} queued message(s) from the legacy cache queue");
            return imported;
        }
        catch (Exception ex)
        {
            log?.Invoke("[Outbox] Legacy cache-queue import FAILED: " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Imports the legacy rows into <paramref name="outbox"/>, removing each from the
    /// legacy store only AFTER it is in the new store.
    /// </summary>
    public static async Task<int> ImportLegacyQueueAsync(
        IOutboxStore outbox,
        IEnumerable<OutboxMessage> legacyRows,
        Func<Guid, Task> removeLegacy,
        Action<string>? log = null)
    {
        var imported = 0;
        // Each row has its own try, so one failure skips only that row. If removeLegacy throws
        // after the enqueue, the message sits in both stores and is not counted.
        foreach (var legacy in legacyRows.OrderBy(r => r.QueuedAtUtc))
        {
            try
            {
                // Rows with an empty id are skipped and left in the legacy store.
                if (legacy.MessageId == Guid.Empty)
                    continue;
                await outbox.EnqueueAsync(legacy);
                await removeLegacy(legacy.MessageId);
                imported++;
            }
            catch (Exception ex)
            {
                log?.Invoke($"[Outbox] Could not import queued message {legacy.MessageId}: {ex.Message}");
            }
        }
        if (imported > 0)
            log?.Invoke($"[Outbox] Imported {imported} queued message(s) from the legacy MAUI outbox");
        return imported;
    }

    /// <summary>Best-effort group/peer discrimination on the string conversation key:
    /// group conversation ids are Guid strings, peers are user-name strings.</summary>
    internal static bool LooksLikeGroupConversation(string? conversationId) =>
        !string.IsNullOrEmpty(conversationId) && Guid.TryParse(conversationId, out _);
}
