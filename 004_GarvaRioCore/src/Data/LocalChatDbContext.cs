using System.IO;
using System.Text.Json;
using Telnotor.Common.Models;
using GarvaRio.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace GarvaRio.Core.Data
{
    public class LocalChatDbContext : DbContext
    {
        // Bump when the cache file's schema changes; a stamp mismatch rebuilds the file.
        private const int SchemaVersion = 10;

        // Per-process guard so the schema check runs once per process, not per DbContext.
        private static readonly object SchemaGate = new();
        /// <summary>
        /// volatile so the unlocked fast-path read sees a true written inside the lock by another
        /// thread.
        /// </summary>
        private static volatile bool _schemaReady;

        public DbSet<ChatMessage> Messages { get; set; }
        public DbSet<ChatUser> Users { get; set; }
        public DbSet<GroupMember> GroupMembers { get; set; }
        public DbSet<LocalUserPresence> UserPresence { get; set; }

        // EF Core builds its internal service provider per VALUE-EQUAL options instance,
        // not per context. One cached options instance keeps a single provider.
        private static readonly DbContextOptions<LocalChatDbContext> CachedOptions = BuildOptions();

        public LocalChatDbContext() : base(CachedOptions)
        {
            // Fast path: schema already verified this process. The lock keeps two threads
            // from deleting the file out from under each other's write.
            if (_schemaReady) return;
            lock (SchemaGate)
            {
                // Checked again under the lock: a thread that waited while another ran the schema
                // check returns here instead of rebuilding a second time.
                if (_schemaReady) return;
                EnsureCurrentSchema();
                // Set only after EnsureCurrentSchema returns; if it throws, the flag stays false
                // and the next context retries the check.
                _schemaReady = true;
            }
        }

        private static DbContextOptions<LocalChatDbContext> BuildOptions()
        {
            var builder = new DbContextOptionsBuilder<LocalChatDbContext>();
            builder.UseSqlite($"Data Source={GetDbPath()};Foreign Keys=False;");
            return builder.Options;
        }

        private static string GetDbPath()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telnotor");
            Directory.CreateDirectory(path);
            return Path.Combine(path, "chat_cache.db");
        }

        // Rebuilds the cache file when the version stamp is missing or out of date.
        private void EnsureCurrentSchema()
        {
            var stampPath = GetVersionFilePath();
            var current = false;
            if (File.Exists(stampPath)
                && int.TryParse(File.ReadAllText(stampPath).Trim(), out var stamped))
            {
                // A stamp that is empty or not an integer leaves current false, so it takes the
                // rebuild path like a missing stamp.
                current = stamped == SchemaVersion;
            }

            if (current)
            {
                // The stamp matches, so this only creates the tables if the database file itself
                // is gone; an existing file is left as is.
                Database.EnsureCreated();
            }
            else
            {
                // Drops all cached messages, contacts, members and presence. The stamp is written
                // last, so a failure before it leaves the old or missing stamp, and the next
                // process rebuilds again.
                Database.EnsureDeleted();
                Database.EnsureCreated();
                File.WriteAllText(stampPath, SchemaVersion.ToString());
            }
        }

        /// <summary>
        /// Sends the next launch down the rebuild path by removing the version stamp.
        /// </summary>
        public static void RequireRebuild()
        {
            try
            {
                // If deletion fails with an I/O or access error, the error is swallowed and the
                // stamp survives, so the next launch keeps the current cache.
                File.Delete(GetVersionFilePath());
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The stamp is a separate file beside the database, so EnsureDeleted does not remove it.
        /// </summary>
        private static string GetVersionFilePath()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telnotor");
            Directory.CreateDirectory(path);
            return Path.Combine(path, "cache_schema_version.txt");
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Foreign Keys=False mirrors BuildOptions() for a context built without options.
            if (!optionsBuilder.IsConfigured)
            {
                optionsBuilder.UseSqlite($"Data Source={GetDbPath()};Foreign Keys=False;");
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            modelBuilder.Entity<ChatMessage>().HasKey(m => m.Id);
            modelBuilder.Entity<ChatUser>().HasKey(u => u.Id);

            modelBuilder.Entity<ChatMessage>().Ignore(m => m.Sender);
            // Reactions are stored as JSON text; a stored JSON null reads back as an empty list,
            // not null.
            modelBuilder.Entity<ChatMessage>()
                .Property(m => m.Reactions)
                .HasConversion(
                    value => JsonSerializer.Serialize(value, (JsonSerializerOptions?)null),
                    value => JsonSerializer.Deserialize<List<MessageReaction>>(value, (JsonSerializerOptions?)null) ?? new List<MessageReaction>());

            // ConversationId comes first, so lookups within one conversation can use the index
            // ordered by Timestamp.
            modelBuilder.Entity<ChatMessage>().HasIndex(m => new { m.ConversationId, m.Timestamp });
            modelBuilder.Entity<ChatMessage>().HasIndex(m => m.IsSyncPending);

            modelBuilder.Entity<ChatUser>().Ignore(u => u.Tenant);
            modelBuilder.Entity<ChatUser>().Ignore(u => u.Manager);
            modelBuilder.Entity<ChatUser>().Ignore(u => u.Messages);

            modelBuilder.Entity<ChatUser>().Property(u => u.IsGroup);
            modelBuilder.Entity<ChatUser>()
                .Property(u => u.SubTitle)
                .HasConversion(new EncryptedStringConverter());
            modelBuilder.Entity<ChatUser>().Property(u => u.UnreadCount);
            var encrypted = new EncryptedStringConverter();
            modelBuilder.Entity<ChatMessage>().Property(m => m.Content).HasConversion(encrypted);
            modelBuilder.Entity<ChatMessage>().Property(m => m.AttachmentUrl).HasConversion(encrypted);
            modelBuilder.Entity<ChatMessage>().Property(m => m.AttachmentFileName).HasConversion(encrypted);
            modelBuilder.Entity<ChatMessage>().Property(m => m.FileName).HasConversion(encrypted);
            modelBuilder.Entity<ChatUser>().Property(u => u.LastMessageTimeUtc);

            // One row per group and user pair; adding the same pair twice conflicts on the key.
            modelBuilder.Entity<GroupMember>().HasKey(gm => new { gm.GroupId, gm.UserId });
            modelBuilder.Entity<GroupMember>().Ignore(gm => gm.Group);
            modelBuilder.Entity<GroupMember>().Ignore(gm => gm.User);

            // Last-known presence gets its own keyed cache table.
            modelBuilder.Entity<LocalUserPresence>().HasKey(p => p.UserId);
        }
    }

    /// <summary>
    /// Last-known status / status message / profile picture per user, persisted so the
    /// client can paint presence before SignalR (re)connects and keep it across restarts.
    /// </summary>
    public class LocalUserPresence
    {
        public string UserId { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string? StatusMessage { get; set; }
        public string? ProfilePicture { get; set; }
        public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
    }
}
