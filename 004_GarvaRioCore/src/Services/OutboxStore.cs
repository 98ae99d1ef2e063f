using System.Linq.Expressions;
using GarvaRio.Core.Data;
using GarvaRio.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace GarvaRio.Core.Services;

/// <inheritdoc cref="IOutboxStore"/>
/// <remarks>
/// Holds only the database path and opens a context per call — a context is not
/// thread-safe.
/// </remarks>
public sealed class OutboxStore : IOutboxStore
{
    /// <summary>Serialises database access across all instances.</summary>
    private static readonly SemaphoreSlim DbGate = new(1, 1);

    private readonly string _dbPath;

    public OutboxStore(string dbPath)
    {
        _dbPath = dbPath;
    }

    /// <inheritdoc />
    public async Task EnqueueAsync(OutboxMessage message)
    {
        // The id is the key that turns a replay into a detected duplicate rather than a
        // second row. Minting it here would defeat that entirely: the same message could be
        // enqueued twice and each copy would arrive with a different id.
        if (message.MessageId == Guid.Empty)
        {
            throw new ArgumentException("MessageId must be set before queueing — it is the id the server stores and the key that makes a replay detectable rather than a duplicate.", nameof(message));
        }

        // The existence check and the insert run together under the static gate. Within this
        // process, two concurrent enqueues of one id therefore cannot both pass the check.
        await RunAsync(async db =>
        {
            // Already queued — nothing to add.
            if (await db.Messages.AnyAsync(m => m.MessageId == message.MessageId).ConfigureAwait(false))
            {
                return;
            }

            db.Messages.Add(message);
            await db.SaveChangesAsync().ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<OutboxMessage>> GetPendingAsync()
    {
        // Rows with equal QueuedAtUtc have no defined relative order. The results are detached, so
        // they stay usable after the context is disposed.
        return RunAsync<IReadOnlyList<OutboxMessage>>(async db => await db.Messages
            .AsNoTracking()
            .OrderBy(m => m.QueuedAtUtc) // FIFO — conversation order
            .ToListAsync()
            .ConfigureAwait(false));
    }

    /// <inheritdoc />
    public Task RemoveAsync(Guid messageId)
    {
        return RunAsync(async db =>
        {
            // A missing row is a no-op, so removing twice is harmless.
            var entity = await db.Messages.FirstOrDefaultAsync(m => m.MessageId == messageId).ConfigureAwait(false);
            if (entity is null)
            {
                return; // already gone — the drain tolerates losing the race
            }

            db.Messages.Remove(entity);
            await db.SaveChangesAsync().ConfigureAwait(false);
        });
    }

    /// <inheritdoc />
    public Task RecordAttemptAsync(Guid messageId)
    {
        return RunAsync(async db =>
        {
            var entity = await db.Messages.FirstOrDefaultAsync(m => m.MessageId == messageId).ConfigureAwait(false);
            if (entity is null)
            {
                return;
            }

            // Only the count and timestamp change here; nothing in this class removes an entry
            // after many attempts.
            entity.AttemptCount++;
            entity.LastAttemptUtc = DateTime.UtcNow;
            await db.SaveChangesAsync().ConfigureAwait(false);
        });
    }

    /// <inheritdoc />
    public Task<int> CountAsync() => RunAsync(db => db.Messages.CountAsync());

    /// <summary>
    /// Waits for the gate, opens a context on a worker thread, runs the work, disposes
    /// the context, and releases the gate.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<OutboxDbContext, Task<T>> work)
    {
        // The gate is not reentrant. Calling any store method from inside a work delegate would
        // wait on itself forever.
        await DbGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Task.Run keeps SQLite I/O off the caller's thread. The gate is released in finally
            // even when the work throws.
            return await Task.Run(async () =>
            {
                // The context is disposed before the gate is released, so work must return fully
                // materialised data.
                using var db = NewContext();
                return await work(db).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }
        finally
        {
            DbGate.Release();
        }
    }

    /// <summary>Void overload of <see cref="RunAsync{T}"/>.</summary>
    private Task RunAsync(Func<OutboxDbContext, Task> work) => RunAsync(async db =>
    {
        await work(db).ConfigureAwait(false);
        // Dummy result that lets the void overload share the generic path.
        return true;
    });

    /// <summary>Creates a fresh context for the database file.</summary>
    private OutboxDbContext NewContext() => new(_dbPath);
}
