using System.Reflection;
using System.Security.Cryptography;
using GarvaRio.Core.Data;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Security;
using GarvaRio.Core.Services;
using GarvaRio.Core.ViewModels;
using Microsoft.Data.Sqlite;
using Telnotor.Common.Models;
using Telnotor.Logging;
using Xunit;

namespace GarvaRio.Tests;

public class SecurityAndCardsTests
{
    // FieldCipher is process-wide: every test that needs it sets the same key and none unsets it,
    // so tests of other classes running alongside see one consistent cipher.
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// The static constructor configures the key before any test of this class runs.
    /// </summary>
    static SecurityAndCardsTests() => FieldCipher.Configure(Key);

    [Fact]
    public void FieldCipher_RejectsAValueWhoseCipherTextWasTamperedWith()
    {
        var stored = FieldCipher.Encrypt("meet at 5, door code 4411");

        // The first five characters are kept as they are; only the Base64 after them is changed.
        var bytes = Convert.FromBase64String(stored[5..]);
        // Flipping one bit of the last byte must make Decrypt return null rather than altered
        // text.
        bytes[^1] ^= 1;
        Assert.Null(FieldCipher.Decrypt(stored[..5] + Convert.ToBase64String(bytes)));
    }

    [Fact]
    public async Task EncryptedColumns_StoreCipherText_AndStillReadRowsWrittenInPlainText()
    {
        var folder = Directory.CreateTempSubdirectory("garvario-outbox-");
        var dbPath = Path.Combine(folder.FullName, "outbox.db");
        try
        {
            var store = new OutboxStore(dbPath);
            var secret = new OutboxMessage { MessageId = Guid.NewGuid(), ConversationId = "new", Content = "salary figures" };
            // Queued one second later, so GetPendingAsync returns it second.
            var legacy = new OutboxMessage { MessageId = Guid.NewGuid(), ConversationId = "legacy", Content = "x", QueuedAtUtc = secret.QueuedAtUtc.AddSeconds(1) };
            await store.EnqueueAsync(secret);
            await store.EnqueueAsync(legacy);

            // Pooling=False stops this raw connection from holding the file open after it is
            // disposed.
            using (var raw = new SqliteConnection($"Data Source={dbPath};Pooling=False"))
            {
                raw.Open();
                var read = raw.CreateCommand();
                // Reading with a raw connection skips the store's decryption and shows what is on
                // disk.
                read.CommandText = "SELECT Content FROM Messages WHERE ConversationId = $id";
                read.Parameters.AddWithValue("$id", "new");
                var onDisk = (string)read.ExecuteScalar()!;
                Assert.True(FieldCipher.IsEncrypted(onDisk));
                Assert.DoesNotContain("salary", onDisk);

                // A row from before the key existed holds plain text.
                var write = raw.CreateCommand();
                // Writing plain text over the row makes it look like one saved before a key
                // existed.
                write.CommandText = "UPDATE Messages SET Content = $content WHERE ConversationId = $id";
                write.Parameters.AddWithValue("$content", "written before encryption");
                write.Parameters.AddWithValue("$id", "legacy");
                write.ExecuteNonQuery();
            }

            var pending = await store.GetPendingAsync();
            // The encrypted row decrypts and the plain row passes through unchanged.
            Assert.Equal(new[] { "salary figures", "written before encryption" }, pending.Select(m => m.Content));
        }
        finally
        {
            // Pooled connections from the store would keep the file open and make the delete fail.
            SqliteConnection.ClearAllPools();
            folder.Delete(recursive: true);
        }
    }

    [Fact]
    public void TheAppLog_MasksAPasswordInJson_AndASecretMemberOfALoggedObject()
    {
        var folder = Directory.CreateTempSubdirectory("garvario-log-");
        try
        {
            TelnoTorLogging.ConfigureClient("tests", folder.FullName);
            Serilog.Log.Information("Sign-in body {Body}", "{\"user\":\"asha\",\"password\":\"hunter2\"}");
            Serilog.Log.Information("Sign-in {@Request}", new { User = "asha", ApiKey = "k-7731" });
            // CloseAndFlush makes sure the file is fully written before it is read.
            Serilog.Log.CloseAndFlush();

            // A pattern is used because the file name carries a suffix after app_log_.
            var log = string.Concat(folder.GetFiles("app_log_*.txt").Select(f => File.ReadAllText(f.FullName)));
            Assert.Contains("asha", log);
            Assert.DoesNotContain("hunter2", log);
            Assert.DoesNotContain("k-7731", log);
        }
        finally { folder.Delete(true); }
    }

    [Fact]
    public void SafeAttachment_RefusesPrograms_AndKeepsHostileNamesInsideItsTempFolder()
    {
        // Trailing dots and spaces are dropped by Windows, so this name still runs as .exe.
        Assert.True(SafeAttachment.IsRunnable("invoice.pdf.exe. "));
        Assert.False(SafeAttachment.IsRunnable("invoice.pdf"));

        // Path segments are dropped and ':' becomes '_', so only evil_run.bat remains, inside the
        // attachment folder.
        var path = SafeAttachment.TempPathFor("abc123", "..\\..\\Startup/evil:run.bat");
        var folder = Path.Combine(Path.GetTempPath(), "telnotor-attachments", "abc123");
        Assert.Equal(Path.Combine(folder, "evil_run.bat"), path);
    }

    [Fact]
    public void PollView_From_CountsPeopleNotBallots()
    {
        var ann = new PersonDto("ann", "Ann");
        var bob = new PersonDto("bob", "Bob");
        // "ANN" differs from "ann" only in case and counts as the same person: two voters, Pizza 2
        // of 2 is 100, Soup 1 of 2 is 50.
        var dto = new PollDto(Guid.NewGuid(), "ann", "Lunch?", true, false,
        [
            new PollOptionDto(Guid.NewGuid(), "Pizza", [ann, bob]),
            new PollOptionDto(Guid.NewGuid(), "Soup", [new PersonDto("ANN", "Ann")]),
        ]);

        var view = PollView.From(dto, "bob");

        Assert.Equal(2, view.VoterCount);
        Assert.Equal(new[] { 100, 50 }, view.Options.Select(o => o.Percent));
    }

    [Fact]
    public async Task ConversationMuteService_IsMuted_UntilTheTimedMuteEnds()
    {
        var now = DateTime.UtcNow;
        // "ann"'s mute ended a second ago, and "team" has no end, so it is muted until unmuted.
        var chat = Fake.Of<IChatService>().On("GetMutedConversationsAsync", _ => Task.FromResult<List<MutedConversation>?>(
        [
            new MutedConversation("bob", false, now.AddHours(1)),
            new MutedConversation("ann", false, now.AddSeconds(-1)),
            new MutedConversation("team", true, null),
        ]));
        var mutes = new ConversationMuteService(chat.Proxy);
        var changed = 0;
        mutes.Changed += () => changed++;

        await mutes.LoadAsync();

        Assert.True(mutes.Supported);
        // Changed is raised once for the whole load, not once per entry.
        Assert.Equal(1, changed);
        // The lookup ignores case: "BOB" finds the "bob" entry.
        Assert.True(mutes.IsMuted("BOB", out var until));
        Assert.Equal(now.AddHours(1), until);
        Assert.True(mutes.AnyTimed);
        Assert.False(mutes.IsMuted("ann", out _));
        Assert.True(mutes.IsMuted("team", out var forever));
        Assert.Null(forever);
    }

    [Fact]
    public void ActiveCallBar_ShowsTheCallOfTheSelectedRow_AsTheStoreChanges()
    {
        var store = new ActiveCallsStore(() => Task.FromResult(new List<ActiveCallDto>()));
        // The dispatcher runs actions inline, so the bar updates before Apply returns.
        var bar = new ActiveCallBarViewModel(store, () => "me", action => action());
        ActiveCallDto? joined = null;
        bar.JoinRequested += call => { joined = call; return Task.CompletedTask; };

        bar.ChatRowId = "bob";
        Assert.False(bar.IsVisible);

        var call = new ActiveCallDto
        {
            Kind = ActiveCallKind.Dm, CallKey = "dm:1", Title = "Bob", ConversationId = "bob_me", ParticipantCount = 1,
            Participants = [new ActiveCallParticipant { UserId = "bob", DisplayName = "Bob" }],
        };
        // The group call for "team" is applied first and must not show on the "bob" row.
        store.Apply(new ActiveCallDto { Kind = ActiveCallKind.GroupCall, CallKey = "group:team", ConversationId = "team", IsGroupConversation = true });
        store.Apply(call);

        Assert.True(bar.IsVisible);
        Assert.Same(call, bar.Item!.Call);
        bar.JoinCommand.Execute(null);
        Assert.Same(call, joined);

        // Removal is by CallKey.
        store.Remove("dm:1");
        Assert.False(bar.IsVisible);
    }

    /// <summary>
    /// Stand-ins for the app's interfaces: a call goes to the handler set for its method name;
    /// any other call returns a finished task with a default result. Event handlers are ignored.
    /// </summary>
    public class Fake : DispatchProxy
    {
        private readonly Dictionary<string, Func<object?[], object?>> _handlers = new();

        public static Fake<T> Of<T>() where T : class => new(DispatchProxy.Create<T, Fake>());

        /// <summary>
        /// Both methods run the action at once on the calling thread.
        /// </summary>
        public static IDispatcherService InlineDispatcher()
            => Of<IDispatcherService>()
                .On("Invoke", args => { ((Action)args[0]!)(); return null; })
                .On("InvokeAsync", args => { ((Action)args[0]!)(); return Task.CompletedTask; }).Proxy;

        internal void Set(string method, Func<object?[], object?> handler) => _handlers[method] = handler;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Handlers are matched by method name only, so overloads share one handler.
            if (_handlers.TryGetValue(method!.Name, out var handler)) return handler(args ?? []);
            var type = method.ReturnType;
            if (type == typeof(Task)) return Task.CompletedTask;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var result = type.GetGenericArguments()[0];
                // T is known only at run time, so Task.FromResult<T> is built by reflection with
                // default(T).
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                    .Invoke(null, [result.IsValueType ? Activator.CreateInstance(result) : null]);
            }
            // Other value types get their default; void and reference types get null.
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }

    public sealed class Fake<T>(T proxy) where T : class
    {
        public T Proxy { get; } = proxy;

        public Fake<T> On(string method, Func<object?[], object?> handler)
        {
            ((Fake)(object)Proxy).Set(method, handler);
            return this;
        }
    }
}
