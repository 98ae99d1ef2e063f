/*
 * Stores and reads chat messages, users, group membership and presence in a local Entity Framework
 * Core database. Every public method hands a lambda to RunAsync, which takes one process-wide
 * semaphore, opens a fresh LocalChatDbContext on a pool thread, runs the work and releases the
 * gate. As a result, calls from any instance run strictly one after another. Upserts load the
 * existing rows by key and then either copy the new values onto the tracked row or add the object.
 * Reads use AsNoTracking, and bulk deletes run as single SQL statements.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Data;
using Telnotor.Common.Models;
using System.Linq;
using System.Threading;

namespace GarvaRio.Core.Services
{
    public class LocalDatabaseService : ILocalDatabaseService
    {
        // Serialise all DB operations through One gate so that concurrent calls
        // from different Task.Run threads can't trigger SqliteConnection
        // "invalid state" errors (SQLite only allows one writer at a time).
        private static readonly SemaphoreSlim DbGate = new(1, 1);

        /// <summary>
        /// The gate is taken before the context exists and released in finally only after the
        /// work's task ends, even if it throws. A delegate passed here must not call another method
        /// of this class, because the count of one means the inner wait would never be granted.
        /// </summary>
        private static async Task<T> RunAsync<T>( Func<LocalChatDbContext, Task<T>> work)
        {
            await DbGate.WaitAsync().ConfigureAwait(false);
            try
            {
                return await Task.Run(async () =>
                {
                    // Each call gets its own context, which is disposed after the work completes.
                    // Entities tracked in one call therefore never carry over into the next.
                    using var db = new LocalChatDbContext();
                    return await work(db).ConfigureAwait(false);
                }).ConfigureAwait(false);
            }
            finally
            {
                DbGate.Release();
            }
        }

        private static Task RunAsync(Func<LocalChatDbContext, Task> work)
        {
            // Wraps the delegate so it returns a value and can use the generic overload and its
            // gate; the returned true is discarded.
            return RunAsync<bool>(async db => { await work(db).ConfigureAwait(false); return true; });
        }

        // << --------- ( MESSAGES ) ---------- >>

        public Task SaveMessageAsync(ChatMessage message)
        {
            return RunAsync(async db =>
            {
                // FindAsync looks the row up by primary key. SetValues copies the incoming values
                // onto the tracked row, so only changed columns are written. On that path the
                // message object itself stays untracked.
                var existing = await db.Messages.FindAsync(message.Id).ConfigureAwait(false);
                if (existing != null)
                {
                    db.Entry(existing).CurrentValues.SetValues(message);
                }
                else
                {
                    db.Messages.Add(message);
                }
                await db.SaveChangesAsync().ConfigureAwait(false);
            });
        }

        public Task SaveMessagesAsync(IEnumerable<ChatMessage> messages)
        {
            // The input is enumerated once, on the caller's thread and before the gate is taken.
            // An empty input returns without waiting on the gate or opening a context.
            var messageList = messages.ToList();
            if (messageList.Count == 0) return Task.CompletedTask;

            return RunAsync(async db =>
            {
                // One round trip to load whatever already exists, One instead of N.
                var ids = messageList.Select(message => message.Id).ToList();
                // The id list becomes a single IN query, so existing rows are fetched in one round
                // trip.
                var existing = await db.Messages
                    .Where(m => ids.Contains(m.Id))
                    .ToDictionaryAsync(m => m.Id)
                    .ConfigureAwait(false);

                foreach (var message in messageList)
                {
                    // Duplicate ids in the input collapse to one row, and the last one wins. Take
                    // [A(id1), B(id1)] with id1 not yet stored. A is added and recorded as
                    // existing[id1]. For B, row is A, so B's values are copied onto A, giving one
                    // INSERT carrying B's values.
                    if (existing.TryGetValue(message.Id, out var row))
                    {
                        // Skips the copy when the same instance appears twice, since there is
                        // nothing to change.
                        if (!ReferenceEquals(row, message))
                            db.Entry(row).CurrentValues.SetValues(message);
                    }
                    else
                    {
                        db.Messages.Add(message);
                        existing[message.Id] = message;
                    }
                }

                await db.SaveChangesAsync().ConfigureAwait(false);
            });
        }

        public Task DeleteMessageAsync(Guid messageId)
        {
            return RunAsync(async db =>
            {
                var message = await db.Messages.FindAsync(messageId).ConfigureAwait(false);
                // A missing id is a silent no-op.
                if (message == null) return;
                db.Messages.Remove(message);
                await db.SaveChangesAsync().ConfigureAwait(false);
            });
        }

        public Task<int> DeleteMessagesForConversationAsync(string conversationId)
        {
            // ExecuteDeleteAsync issues one DELETE directly in the database, bypassing the change
            // tracker, and returns the number of rows removed.
            return RunAsync(db => db.Messages
                .Where(m => m.ConversationId == conversationId)
                .ExecuteDeleteAsync());
        }

        // << --------- ( RETENTION / EXPIRY ) ---------- >>

        // A conversation's own timer always beats the company timer; the company
        // timer only reaches conversations with no timer of their own.
        public Task<int> ApplyRetentionAsync(ChatRetentionInfo info, DateTime nowUtc)
        {
            return RunAsync(async db =>
            {
                var deleted = 0;
                foreach (var (conversationId, days) in info.GroupDays)
                {
                    // Timestamps are compared as stored, so they must be on the same clock as
                    // nowUtc. For example, days = 7 removes every message in that conversation
                    // older than seven days before nowUtc.
                    var cutoff = nowUtc.AddDays(-days);
                    deleted += await db.Messages
                        .Where(m => m.ConversationId == conversationId && m.Timestamp < cutoff)
                        .ExecuteDeleteAsync();
                }

                // The property pattern binds CompanyDays only when it has a value; null means
                // there is no company-wide timer.
                if (info.CompanyDays is { } companyDays)
                {
                    var cutoff = nowUtc.AddDays(-companyDays);
                    // Conversations listed in GroupDays are excluded even when their own limit is
                    // longer. With GroupDays {"a": 30} and CompanyDays 7, "a" keeps up to 30 days
                    // of messages, while every other conversation loses anything older than 7
                    // days.
                    var overridden = info.GroupDays.Keys.ToList();
                    deleted += await db.Messages
                        .Where(m => m.Timestamp < cutoff && !overridden.Contains(m.ConversationId))
                        .ExecuteDeleteAsync();
                }

                // The result is the sum of the counts from all the DELETE statements.
                return deleted;
            });
        }

        public Task<List<ChatMessage>> GetMessagesAsync(string conversationId)
        {
            // Returns messages oldest first, detached from any context.
            return RunAsync(db => db.Messages
                .AsNoTracking()
                .Where(m => m.ConversationId == conversationId)
                .OrderBy(m => m.Timestamp)
                .ToListAsync());
        }

        // << --------- ( USERS ) ---------- >>

        public Task SaveUsersAsync(IEnumerable<ChatUser> users)
        {
            var userList = users.ToList();
            // Follows the same upsert pattern as SaveMessagesAsync, including last-wins handling
            // of duplicate ids and an early return on empty input.
            if (userList.Count == 0) return Task.CompletedTask;

            return RunAsync(async db =>
            {
                var ids = userList.Select(u => u.Id).ToList();
                var existing = await db.Users
                    .Where(u => ids.Contains(u.Id))
                    .ToDictionaryAsync(u => u.Id)
                    .ConfigureAwait(false);

                foreach (var user in userList)
                {
                    if (existing.TryGetValue(user.Id, out var row))
                    {
                        if (!ReferenceEquals(row, user))
                            db.Entry(row).CurrentValues.SetValues(user);
                    }
                    else
                    {
                        db.Users.Add(user);
                        existing[user.Id] = user;
                    }
                }

                await db.SaveChangesAsync().ConfigureAwait(false);
            });
        }

        public Task<DateTime?> GetLastMessageTimestampAsync(string conversationId)
        {
            return RunAsync(db => db.Messages
                .AsNoTracking()
                .Where(m => m.ConversationId == conversationId)
                .OrderByDescending(m => m.Timestamp)
                .Select(m => (DateTime?)m.Timestamp)
                .FirstOrDefaultAsync());
        }

        public Task<List<ChatUser>> GetUsersAsync()
        {
            return RunAsync(async db =>
            {
                var users = await db.Users.AsNoTracking().ToListAsync().ConfigureAwait(false);
                foreach (var user in users)
                {
                    // Some local data has the `is_group` flag reset to false, so be tolerant here.
                    if (user.Email != null && user.Email.StartsWith("group_"))
                    {
                        // The users are untracked, so this change affects only the returned list
                        // and is never written back.
                        user.IsGroup = true;
                    }
                }
                return users;
            });
        }

        // << --------- ( OFFLINE QUEUE ) ---------- >>

        // Messages typed without a network connection, waiting to be sent.
        public Task<List<ChatMessage>> GetUnsyncedMessagesAsync()
        {
            // Oldest first, so pending messages can be sent in the order they were written.
            return RunAsync(db => db.Messages
                .AsNoTracking()
                .Where(m => m.IsSyncPending)
                .OrderBy(m => m.Timestamp)
                .ToListAsync());
        }

        // << --------- ( GROUP MEMBERS ) ---------- >>

        public Task SaveGroupMembersAsync(string groupId, IEnumerable<ChatUser> members)
        {
            // A group id that is not a GUID makes the call a no-op, and members is never
            // enumerated.
            if (!Guid.TryParse(groupId, out var groupGuid))
            {
                return Task.CompletedTask;
            }

            var memberList = members.ToList();
            return RunAsync(async db =>
            {
                // Clear existing members for this group
                var existing = await db.GroupMembers
                    .Where(gm => gm.GroupId == groupGuid)
                    .ToListAsync().ConfigureAwait(false);
                // Every current link row for the group is removed and the list is rebuilt.
                // Removals, new links and user upserts are saved in a single SaveChanges. An empty
                // members list leaves the group with no members.
                db.GroupMembers.RemoveRange(existing);

                // Batch-load which of these users are already known locally.
                var memberIds = memberList.Select(m => m.Id).ToList();
                var existingUsers = await db.Users
                    .Where(u => memberIds.Contains(u.Id))
                    .ToDictionaryAsync(u => u.Id)
                    .ConfigureAwait(false);

                foreach (var member in memberList)
                {
                    db.GroupMembers.Add(new GroupMember
                    {
                        GroupId = groupGuid,
                        UserId = member.Id
                    });

                    // Member users are upserted in the same way as in SaveUsersAsync, so a group
                    // save also refreshes the user rows.
                    if (existingUsers.TryGetValue(member.Id, out var row))
                    {
                        if (!ReferenceEquals(row, member))
                            db.Entry(row).CurrentValues.SetValues(member);
                    }
                    else
                    {
                        db.Users.Add(member);
                        existingUsers[member.Id] = member;
                    }
                }

                await db.SaveChangesAsync().ConfigureAwait(false);
            });
        }

        public Task<List<ChatUser>> GetGroupMembersAsync(string groupId)
        {
            if (!Guid.TryParse(groupId, out var groupGuid))
            {
                // An unparseable id yields an empty list without touching the database.
                return Task.FromResult(new List<ChatUser>());
            }

            return RunAsync(async db =>
            {
                // Both queries run under a single hold of the gate, so the membership cannot
                // change between them.
                var memberIds = await db.GroupMembers
                    .Where(gm => gm.GroupId == groupGuid)
                    .Select(gm => gm.UserId)
                    .ToListAsync().ConfigureAwait(false);
                return await db.Users
                    .AsNoTracking()
                    .Where(u => memberIds.Contains(u.Id))
                    .ToListAsync().ConfigureAwait(false);
            });
        }

        // << --------- ( PRESENCE ) ---------- >>

        public Task SaveUserPresenceAsync(string userId, string status, string? statusMessage = null, string? profilePicture = null)
        {
            // The id is only checked for GUID form; the presence key used below is the original
            // string.
            if (!Guid.TryParse(userId, out var _))
            {
                return Task.CompletedTask;
            }

            return RunAsync(async db =>
            {
                var existing = await db.UserPresence.FindAsync(userId).ConfigureAwait(false);
                if (existing != null)
                {
                    // A null argument leaves the stored field unchanged, which allows partial
                    // updates. LastSeenUtc is refreshed on every call.
                    if (status != null) existing.Status = status;
                    if (statusMessage != null) existing.StatusMessage = statusMessage;
                    if (profilePicture != null) existing.ProfilePicture = profilePicture;
                    existing.LastSeenUtc = DateTime.UtcNow;
                }
                else
                {
                    db.UserPresence.Add(new LocalUserPresence
                    {
                        UserId = userId,
                        Status = status ?? string.Empty,
                        StatusMessage = statusMessage,
                        ProfilePicture = profilePicture,
                        LastSeenUtc = DateTime.UtcNow,
                    });
                }
                await db.SaveChangesAsync().ConfigureAwait(false);
            });
        }

        public Task<List<LocalUserPresence>> GetAllUserPresenceAsync()
        {
            // Returns every presence row, detached from the context.
            return RunAsync(db => db.UserPresence.AsNoTracking().ToListAsync());
        }
    }
}
