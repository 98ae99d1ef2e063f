using System.Collections;
using System.Collections.Concurrent;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Services;
using GarvaRio.Core.Updates;
using GarvaRio.Core.ViewModels;
using GarvaRio.Stubs.Servers;
using GarvaRio.WPF.Security;
using GarvaRio.WPF.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Telnotor.Common.Models;
using Telnotor.Identity.Client;
using Telnotor.Identity.Client.Wpf;
using Xunit;
using Fake = GarvaRio.Tests.SecurityAndCardsTests.Fake;

namespace GarvaRio.Tests;

/// <summary>
/// The chat as the apps start it after sign-in: ChatViewModel resolved from a container registered
/// like theirs (the real SignalRChatService, LocalDatabaseService, OutboxStore, TelnotorAuthClient,
/// SignalRCallService, UserSession), with small stand-ins for what the platform supplies, against
/// the chat stand-in. The local cache lives under LocalApplicationData, which the collection
/// points at a temp folder (<see cref="ScratchDataHome"/>).
/// </summary>
[Collection(StubServersCollection.Name)]
public sealed class ChatViewModelTests : StandInTests
{
    private readonly UiThread _ui = new();
    private readonly List<Func<Task>> _stops = new();

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        ChatMessage.ApiBaseUrl = S.Servers.ApiBaseUrl;
    }

    public override async Task DisposeAsync()
    {
        foreach (var stop in _stops) await stop();
        await base.DisposeAsync();
        _ui.Dispose();
    }

    [Fact]
    public async Task TheChat_LoadsAfterConnecting_SendsToTheOtherUser_AndShowsOrCountsWhatArrives()
    {
        var (asha, ben, daniel) = (S.Asha, S.Ben, S.Daniel);
        var (benChat, _) = await S.ConnectAsync(ben);
        var (danielChat, _) = await S.ConnectAsync(daniel);
        await benChat.SendDirectMessageAsync(ben.Id.ToString(), asha.Id.ToString(), "Morning, Asha");
        var benGot = new TaskCompletionSource<ChatMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        benChat.MessageReceived += m => benGot.TrySetResult(m);

        var (services, chat) = await StartChatAsync(asha);

        // The list comes from the hub: everyone in the directory, the group, never Asha herself.
        await OpenAsync(chat, ben, "Morning, Asha");
        var danielRow = await _ui.Read(() => chat.FilteredChats.Single(c => c.StringId == daniel.Id.ToString()));

        await SendAsync(chat, "Hello Ben");
        var sent = await benGot.Task.WaitAsync(StandIns.Bound);
        Assert.Equal((asha.Id, "Hello Ben"), (sent.SenderId, sent.Content));
        var stored = (await services.GetRequiredService<ILocalDatabaseService>().GetMessagesAsync(sent.ConversationId))
            .Single(m => m.Id == sent.Id);
        Assert.False(stored.IsSyncPending);
        Assert.Equal(0, await services.GetRequiredService<IOutboxStore>().CountAsync());

        await benChat.SendDirectMessageAsync(ben.Id.ToString(), asha.Id.ToString(), "Are you there?");
        await Eventually(() => chat.CurrentMessages.Any(m => m.Content == "Are you there?"));
        // Daniel never wrote to Asha before: his first message is counted on his row.
        await danielChat.SendDirectMessageAsync(daniel.Id.ToString(), asha.Id.ToString(), "Lunch at one?");
        await Eventually(() => danielRow.UnreadCount == 1);
        Assert.DoesNotContain(await _ui.Read(() => chat.CurrentMessages.ToList()), m => m.Content == "Lunch at one?");

        // The same text sent again is a second message, also once the chat is opened again.
        await SendAsync(chat, "Hello Ben");
        await _ui.InvokeAsync(() => chat.SelectedChatUser = danielRow);
        await _ui.InvokeAsync(() => chat.SelectedChatUser = chat.FilteredChats.Single(c => c.StringId == ben.Id.ToString()));
        await Eventually(() => chat.CurrentMessages.Any(m => m.Content == "Are you there?"));
        Assert.Equal(2, await _ui.Read(() => chat.CurrentMessages.Count(m => m.Content == "Hello Ben")));
        Assert.Empty(_ui.Faults);
    }

    [Fact]
    public async Task AFailedSend_IsKeptInTheOutbox_AndSentWhenTheChatStartsAgain()
    {
        var (asha, ben) = (S.Asha, S.Ben);
        var (benChat, _) = await S.ConnectAsync(ben);
        await benChat.SendDirectMessageAsync(ben.Id.ToString(), asha.Id.ToString(), "Ping");
        var benGot = new TaskCompletionSource<ChatMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        benChat.MessageReceived += m => benGot.TrySetResult(m);

        var (services, chat) = await StartChatAsync(asha);
        await OpenAsync(chat, ben, "Ping");
        await services.GetRequiredService<IChatService>().DisconnectAsync();

        await SendAsync(chat, "Sent while the hub was down");

        var queued = Assert.Single(await services.GetRequiredService<IOutboxStore>().GetPendingAsync());
        var localDb = services.GetRequiredService<ILocalDatabaseService>();
        Assert.True((await localDb.GetMessagesAsync(queued.ConversationId)).Single(m => m.Id == queued.MessageId).IsSyncPending);
        Assert.Contains(await _ui.Read(() => chat.CurrentMessages.ToList()), m => m.Id == queued.MessageId);

        // The next start drains the outbox: the same message reaches Ben, and the local copy is no longer pending.
        var (restarted, _) = await StartChatAsync(asha);
        var resent = await benGot.Task.WaitAsync(StandIns.Bound);
        Assert.Equal((queued.MessageId, "Sent while the hub was down"), (resent.Id, resent.Content));
        await EventuallyAsync(async () => await restarted.GetRequiredService<IOutboxStore>().CountAsync() == 0
            && !(await localDb.GetMessagesAsync(queued.ConversationId)).Single(m => m.Id == queued.MessageId).IsSyncPending);
        Assert.Empty(_ui.Faults);
    }

    [Fact]
    public async Task NewGroup_TakesANameAndMembers_CreatesItOnTheServer_AndOpensItOnce()
    {
        var (asha, ben) = (S.Asha, S.Ben);
        var (benChat, _) = await S.ConnectAsync(ben);
        await benChat.SendDirectMessageAsync(ben.Id.ToString(), asha.Id.ToString(), "Hi");
        var benHears = StandIns.Next<ChatUser>(h => benChat.GroupCreated += h);
        var (services, chat) = await StartChatAsync(asha);
        await OpenAsync(chat, ben, "Hi");
        Dialogs(services)
            .On("GetInputAsync", _ => Task.FromResult("Launch"))
            .On("SelectUsersAsync", a => Task.FromResult((((IEnumerable<ChatUser>)a[1]!).Where(u => u.Id == ben.Id).ToList(), false)));

        await _ui.InvokeAsync(() => chat.CreateGroupCommand.Execute(null));

        var group = await benHears;
        Assert.Equal("Launch", group.DisplayName);
        await Eventually(() => chat.SelectedChatUser?.Id == group.Id);
        Assert.Single(await _ui.Read(() => chat.FilteredChats.ToList()), c => c.Id == group.Id);
        Assert.Equal(2, (await benChat.GetGroupMembersAsync(group.StringId)).Count);
        Assert.Empty(_ui.Faults);
    }

    [Fact]
    public async Task AMessageSentLater_ShowsInTheScheduledStrip_AndCancellingItThereTakesItOffTheServer()
    {
        var (asha, ben) = (S.Asha, S.Ben);
        var (benChat, _) = await S.ConnectAsync(ben);
        await benChat.SendDirectMessageAsync(ben.Id.ToString(), asha.Id.ToString(), "Hi");
        var (services, chat) = await StartChatAsync(asha);
        await OpenAsync(chat, ben, "Hi");
        Dialogs(services)
            .On("PickDateTimeAsync", _ => Task.FromResult<DateTime?>(DateTime.Now.AddHours(2)))
            .On("AskQuestionAsync", _ => Task.FromResult(true));

        var scheduling = await _ui.Read(() =>
        {
            chat.MessageText = "Later, Ben";
            return chat.ScheduleSendCommand.ExecuteAsync(null);
        });
        await scheduling.WaitAsync(StandIns.Bound);
        await Eventually(() => chat.HasScheduledInChat && chat.ShowScheduled);
        var waiting = await _ui.Read(() => chat.ScheduledInChat.Single());
        Assert.Equal("Later, Ben", waiting.Preview);

        var cancelling = await _ui.Read(() => chat.CancelScheduledCommand.ExecuteAsync(waiting));
        await cancelling.WaitAsync(StandIns.Bound);
        // The strip is reloaded from the server: nothing waits there any more.
        await Eventually(() => !chat.HasScheduledInChat && !chat.ShowScheduled);
        Assert.Empty(_ui.Faults);
    }

    [Fact]
    public async Task AMeetingBookedFromTheChat_ShowsOneCard_AndItsTitleAsTheRowsPreview_AsReceivedCardsDo()
    {
        var (asha, ben) = (S.Asha, S.Ben);
        var (benChat, benTokens) = await S.ConnectAsync(ben);
        await benChat.SendDirectMessageAsync(ben.Id.ToString(), asha.Id.ToString(), "Ping");
        var (services, chat) = await StartChatAsync(asha);
        await OpenAsync(chat, ben, "Ping");
        var benRow = await _ui.Read(() => chat.SelectedChatUser!);

        // As the chat header's "Schedule meeting" does: book, then hand the booked card to the chat.
        var start = DateTime.UtcNow.AddDays(1);
        var created = (await services.GetRequiredService<IMeetingService>().CreateMeetingAsync(new CreateMeetingRequest
        {
            OrganizerId = asha.Id.ToString(), TargetId = ben.Id.ToString(), Title = "Quarterly plan",
            StartUtc = start, EndUtc = start.AddHours(1), AttendeeIds = new() { ben.Id.ToString() },
        }))!;
        // The hub's OwnMessageSent brings the card first.
        await Eventually(() => benRow.SubTitle == "Quarterly plan");
        await chat.AppendMeetingMessageAsync(created.Message);

        Assert.Single(await _ui.Read(() => chat.CurrentMessages.Where(m => m.Id == created.Message.Id).ToList()));

        // A card from someone else previews its title too: Ben's poll on the Team row, his invite on his.
        var teamRow = await _ui.Read(() => chat.FilteredChats.Single(c => c.StringId == S.TeamId));
        await benChat.CreatePollAsync(S.TeamId, true, "Pizza on Friday?", new() { "Yes", "No" }, false);
        await Eventually(() => teamRow.SubTitle == ben.DisplayName + ": Pizza on Friday?");
        // Ben's invite to Asha, while another chat is open, is counted on his row under its title.
        await _ui.InvokeAsync(() => chat.SelectedChatUser = chat.FilteredChats.Single(c => c.StringId == S.TeamId));
        await new MeetingService(benTokens).CreateMeetingAsync(new CreateMeetingRequest
        {
            OrganizerId = ben.Id.ToString(), TargetId = asha.Id.ToString(), Title = "Budget review",
            StartUtc = start, EndUtc = start.AddHours(1), AttendeeIds = new() { asha.Id.ToString() },
        });
        await Eventually(() => benRow.UnreadCount == 1 && benRow.SubTitle == "Budget review");
        Assert.Empty(_ui.Faults);
    }

    /// <summary>
    /// What the apps do once the sign-in is through: sign in, put the user in the session, pass the
    /// registration gate (the billing stand-in switched to paid by this test), resolve the chat.
    /// </summary>
    private async Task<(ServiceProvider Services, ChatViewModel Chat)> StartChatAsync(StubUser user)
    {
        var services = Register().BuildServiceProvider();
        var result = await StubSignIn.LoginAsync(S.Servers, services.GetRequiredService<TelnotorAuthClient>(), user);
        var session = services.GetRequiredService<IUserSession>();
        session.CurrentUserId = result.User.FindFirst("sub")!.Value;
        session.CurrentUserDisplayName = result.User.Identity?.Name;
        S.Servers.Portal.MarkPaid(user.Id, "Business");
        var status = (await services.GetRequiredService<PortalRegistrationGate>().EvaluateAsync()).Status!;
        session.SetRegistrationStatus(status.IsRegistered, status.IsActive, status.EffectiveAccessLevel, status.ReadOnlyUntil);

        var chat = await _ui.Read(services.GetRequiredService<ChatViewModel>);
        _stops.Add(async () =>
        {
            await services.GetRequiredService<IChatService>().DisconnectAsync();
            await services.GetRequiredService<ICallService>().DisconnectAsync();
            await services.DisposeAsync();
        });
        return (services, chat);
    }

    /// <summary>The registrations of DesktopServices/AppServices that the chat reaches.</summary>
    private ServiceCollection Register()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(Fake.Of<ILoggerService>().Proxy);
        services.AddSingleton(Fake.Of<IDialogService>().Proxy);
        services.AddSingleton<IDispatcherService>(_ui);
        services.AddSingleton(Fake.Of<IFileService>().Proxy);
        services.AddSingleton<IUserSession, UserSession>();
        services.AddSingleton(Fake.Of<IAudioService>().Proxy);
        services.AddSingleton(Fake.Of<INotificationService>().Proxy);
        services.AddSingleton<ICallService, SignalRCallService>();
        services.AddSingleton(new RnIdentityOptions { Authority = S.Servers.IdentityAuthority });
        services.AddSingleton<ITokenStore>(new StubSignIn.MemoryTokenStore());
        services.AddSingleton(_ => new LoopbackSystemBrowser("GarvaRio"));
        services.AddSingleton(sp => new TelnotorAuthClient(
            sp.GetRequiredService<RnIdentityOptions>(),
            sp.GetRequiredService<ITokenStore>(),
            sp.GetRequiredService<LoopbackSystemBrowser>(),
            NullLogger<TelnotorAuthClient>.Instance,
            sp.GetRequiredService<LoopbackSystemBrowser>().RedirectUri));
        services.AddSingleton<IAccessTokenProvider, TelnotorAuthAccessTokenProvider>();
        services.AddSingleton(sp => new PortalApiService(S.Servers.PortalApiUrl,
            sp.GetRequiredService<IAccessTokenProvider>(), sp.GetRequiredService<ILoggerService>()));
        services.AddSingleton(sp => new PortalRegistrationGate(sp.GetRequiredService<PortalApiService>()));
        services.AddSingleton(sp => new FeatureAccessService(
            sp.GetRequiredService<PortalApiService>(), sp.GetRequiredService<ILoggerService>()));
        services.AddSingleton(sp => new IdentityPhotoApiService(S.Servers.IdentityAuthority,
            sp.GetRequiredService<IAccessTokenProvider>(), sp.GetRequiredService<ILoggerService>()));
        services.AddSingleton<IPhotoCacheStore, WpfPhotoCacheStore>();
        services.AddSingleton<PhotoCacheService>();
        services.AddSingleton<IChatService, SignalRChatService>();
        services.AddSingleton<IMeetingService, MeetingService>();
        services.AddSingleton<ILocalDatabaseService, LocalDatabaseService>();
        services.AddSingleton(Fake.Of<IConnectivityService>().On("get_IsOnline", _ => true).Proxy);
        services.AddSingleton(Fake.Of<IAppLifecycleService>().Proxy);
        services.AddSingleton(Fake.Of<ILocalDataEraser>().Proxy);
        services.AddSingleton<IOutboxStore>(_ => new OutboxStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telnotor", "outbox.db")));
        services.AddSingleton(Fake.Of<IUpdatePlatform>().Proxy);
        services.AddSingleton(sp => new UpdateCheckService(
            sp.GetRequiredService<IUpdatePlatform>(), sp.GetRequiredService<ILoggerService>()));
        services.AddSingleton<UpdateBannerViewModel>();
        services.AddSingleton<ChatViewModel>();
        return services;
    }

    /// <summary>
    /// Waits for the hub's chat list (everyone but Asha, and the group, whose row carries this stand-in's
    /// creation time where an older cache's row does not), then opens the chat with
    /// <paramref name="open"/> and waits for its history from the server.
    /// </summary>
    private async Task OpenAsync(ChatViewModel chat, StubUser open, string lastMessage)
    {
        var team = S.Servers.Users.Groups[0];
        var expected = S.Servers.Users.Users.Where(u => u != S.Asha).Select(p => p.Id.ToString()).Append(S.TeamId).Order().ToList();
        await Eventually(() => chat.FilteredChats.Select(c => c.StringId).Order().SequenceEqual(expected)
            && chat.FilteredChats.Any(c => c.Id == team.Id && c.CreatedAt == team.CreatedAt));
        await _ui.InvokeAsync(() => chat.SelectedChatUser = chat.FilteredChats.Single(c => c.StringId == open.Id.ToString()));
        await Eventually(() => chat.CurrentMessages.Any(m => m.Content == lastMessage));
    }

    private async Task SendAsync(ChatViewModel chat, string text)
    {
        var sending = await _ui.Read(() =>
        {
            chat.MessageText = text;
            chat.SendMessageCommand.Execute(null);
            return ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)chat.SendMessageCommand).ExecutionTask!;
        });
        await sending.WaitAsync(StandIns.Bound);
    }

    /// <summary>The answers of the dialogs the chat asks (the registered stand-in).</summary>
    private static SecurityAndCardsTests.Fake<IDialogService> Dialogs(ServiceProvider services)
        => new(services.GetRequiredService<IDialogService>());

    /// <summary>Waits, within the bound, until the view model's state (read on its UI thread) holds.</summary>
    private Task Eventually(Func<bool> condition) => EventuallyAsync(() => _ui.Read(condition));

    private static async Task EventuallyAsync(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow + StandIns.Bound;
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The condition did not hold in time.");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// The app's UI thread: one thread running posted work in order, as the dispatcher and the
    /// synchronization context of the view model. What escapes it is kept in <see cref="Faults"/>.
    /// </summary>
    private sealed class UiThread : SynchronizationContext, IDispatcherService, IDisposable
    {
        private readonly BlockingCollection<(SendOrPostCallback Work, object? State)> _queue = new();
        private readonly Thread _thread;

        public UiThread()
        {
            _thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var (work, state) in _queue.GetConsumingEnumerable())
                {
                    try { work(state); }
                    catch (Exception ex) { Faults.Add(ex); }
                }
            }) { IsBackground = true, Name = "UI" };
            _thread.Start();
        }

        public ConcurrentBag<Exception> Faults { get; } = new();

        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

        public override SynchronizationContext CreateCopy() => this;

        public Task<T> Read<T>(Func<T> read)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(_ =>
            {
                try { done.SetResult(read()); }
                catch (Exception ex) { done.SetException(ex); }
            }, null);
            return done.Task;
        }

        public Task InvokeAsync(Action action) => Read(() => { action(); return true; });

        public void Invoke(Action action)
        {
            if (Thread.CurrentThread == _thread) action();
            else InvokeAsync(action).GetAwaiter().GetResult();
        }

        public void ShowEmojiPicker() { }
        public void RefreshUI() { }
        public void EnableCollectionSynchronization(IEnumerable collection, object lockObject) { }

        public void Dispose() => _queue.CompleteAdding();
    }
}
