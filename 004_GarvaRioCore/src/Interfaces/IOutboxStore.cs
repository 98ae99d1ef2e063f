/*
 * Contract for a store that queues outbox messages, then lists pending ones, counts them, and
 * removes or records an attempt on one by its Guid.
 */
using GarvaRio.Core.Data;

namespace GarvaRio.Core.Interfaces;

public interface IOutboxStore
{
    Task EnqueueAsync(OutboxMessage message);
    Task<IReadOnlyList<OutboxMessage>> GetPendingAsync();
    Task RemoveAsync(Guid messageId);
    Task RecordAttemptAsync(Guid messageId);
    Task<int> CountAsync();
}
