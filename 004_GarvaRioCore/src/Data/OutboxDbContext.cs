/*
 * Opens a per-path SQLite outbox of queued chat messages and keeps its text columns encrypted. The
 * first context built for a given path in a process creates the folder and database, adds the
 * MentionedUserIds column when an existing table lacks it, and writes a version stamp beside the
 * database. Later contexts for that path skip this work. The set of ready paths and its lock are
 * static, so every instance shares the check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using Telnotor.Common.enums;
using GarvaRio.Core.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace GarvaRio.Core.Data
{
    public sealed class OutboxDbContext : DbContext
    {
        public const int SchemaVersion = 2;

        /// <summary>
        /// Paths compare case-insensitively, so "C:\x.db" and "c:\X.db" count as one ready
        /// database.
        /// </summary>
        private static readonly HashSet<string> ReadyPaths = new(StringComparer.OrdinalIgnoreCase);
        private static readonly object ReadyGate = new();
        private readonly string _dbPath;

        public OutboxDbContext(string dbPath)
        {
            // Must be set before EnsureSchema, because touching Database runs OnConfiguring, which
            // reads _dbPath.
            _dbPath = dbPath;

            // The lock is held across EnsureSchema, so constructors for other paths wait too. A
            // path is marked ready only after EnsureSchema returns, so if the check throws, the
            // next constructor runs it again.
            lock (ReadyGate)
            {
                if (ReadyPaths.Contains(dbPath))
                    return;

                EnsureSchema();
                ReadyPaths.Add(dbPath);
            }
        }

        public DbSet<OutboxMessage> Messages { get; set; } = null!;

        private void EnsureSchema()
        {
            var directory = Path.GetDirectoryName(_dbPath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // EnsureCreated leaves an existing database untouched, so a column added to the model
            // later has to be added by hand here.
            Database.EnsureCreated();
            if (!HasColumn("Messages", "MentionedUserIds"))
                Database.ExecuteSqlRaw(@"ALTER TABLE ""Messages"" ADD COLUMN ""MentionedUserIds"" TEXT NULL;");

            var versionPath = VersionFilePathFor(_dbPath);
            if (!File.Exists(versionPath) || File.ReadAllText(versionPath).Trim() != SchemaVersion.ToString())
                File.WriteAllText(versionPath, SchemaVersion.ToString());
        }

        private bool HasColumn(string table, string column)
        {
            var connection = Database.GetDbConnection();
            // The connection is opened only if it was closed and is closed again in finally, so a
            // caller's open connection is left as it was.
            var wasClosed = connection.State != ConnectionState.Open;
            if (wasClosed)
                connection.Open();

            try
            {
                using var command = connection.CreateCommand();
                // table_info returns one row per column, and field 1 holds the column name.
                command.CommandText = $@"PRAGMA table_info(""{table}"");";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                return false;
            }
            finally
            {
                if (wasClosed)
                    connection.Close();
            }
        }

        /// <summary>
        /// For "outbox.db" the stamp file is "outbox.db.version".
        /// </summary>
        internal static string VersionFilePathFor(string dbPath) => dbPath + ".version";

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (!optionsBuilder.IsConfigured)
                optionsBuilder.UseSqlite($"Data Source={_dbPath};Foreign Keys=False;");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            var message = modelBuilder.Entity<OutboxMessage>();
            message.HasKey(m => m.MessageId);
            message.HasIndex(m => m.QueuedAtUtc);

            // One converter instance serves all three encrypted columns.
            var encrypted = new EncryptedStringConverter();
            message.Property(m => m.Content).HasConversion(encrypted);
            message.Property(m => m.AttachmentFileName).HasConversion(encrypted);
            message.Property(m => m.AttachmentUrl).HasConversion(encrypted);
        }
    }

    public sealed class OutboxMessage
    {
        public Guid MessageId { get; set; }
        public string ConversationId { get; set; } = string.Empty;
        public string SenderId { get; set; } = string.Empty;
        public string? RecipientId { get; set; }
        public bool IsGroup { get; set; }
        public string Content { get; set; } = string.Empty;
        public MessageType Type { get; set; }
        public string? AttachmentFileName { get; set; }
        public string? AttachmentUrl { get; set; }
        public Guid? ReplyToMessageId { get; set; }
        public string? MentionedUserIds { get; set; }
        public DateTime QueuedAtUtc { get; set; } = DateTime.UtcNow;
        public int AttemptCount { get; set; }
        public DateTime? LastAttemptUtc { get; set; }
    }
}
