using System.ComponentModel;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Services;
using GarvaRio.Stubs.Servers;
using Xunit;

namespace GarvaRio.Tests;

/// <summary>
/// The stand-in servers of one test (in-process, free loopback ports), with the users signed in through
/// the identity stand-in and connected to the chat hub the way the apps connect them; and bounded waits
/// for what the servers push.
/// </summary>
internal sealed class StandIns : IAsyncDisposable
{
    public static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    private readonly List<SignalRChatService> _connections = new();

    private StandIns(RunningStubServers servers) => Servers = servers;

    public RunningStubServers Servers { get; }

    public StubUser Asha => Servers.Users.Users[0];
    public StubUser Ben => Servers.Users.Users[1];
    public StubUser Chiara => Servers.Users.Users[2];
    public StubUser Daniel => Servers.Users.Users[3];
    public string TeamId => Servers.Users.Groups[0].Id.ToString();

    public static async Task<StandIns> StartAsync()
    {
        StubSignIn.UseFollowRedirectsBrowser();
        var servers = await StubServers.StartAsync(new StubServerOptions());
        SignalRChatService.ApiBaseUrl = servers.ApiBaseUrl;
        return new StandIns(servers);
    }

    /// <summary>Signs the user in and connects a chat service of theirs; its token source serves their other clients.</summary>
    public async Task<(SignalRChatService Chat, IAccessTokenProvider Tokens)> ConnectAsync(StubUser user)
    {
        var tokens = await StubSignIn.AsAsync(Servers, user);
        var chat = new SignalRChatService(tokens);
        _connections.Add(chat);
        Assert.Equal(user.Id.ToString(), await chat.ConnectAsync(user.Id.ToString()));
        return (chat, tokens);
    }

    /// <summary>The first value <paramref name="subscribe"/>'s event raises that <paramref name="match"/> takes, within the bound.</summary>
    public static Task<T> Next<T>(Action<Action<T>> subscribe, Func<T, bool>? match = null)
    {
        var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(value =>
        {
            if (match?.Invoke(value) != false) next.TrySetResult(value);
        });
        return next.Task.WaitAsync(Bound);
    }

    /// <summary>Completes once <paramref name="condition"/> holds, checked now and at each change <paramref name="source"/> reports.</summary>
    public static async Task Until(INotifyPropertyChanged source, Func<bool> condition)
    {
        var held = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        PropertyChangedEventHandler check = (_, _) => { if (condition()) held.TrySetResult(); };
        source.PropertyChanged += check;
        try
        {
            check(source, new PropertyChangedEventArgs(null));
            await held.Task.WaitAsync(Bound);
        }
        finally
        {
            source.PropertyChanged -= check;
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var chat in _connections) await chat.DisconnectAsync();
        await Servers.DisposeAsync();
    }
}

/// <summary>A test class each of whose tests gets stand-ins of its own, started before it and stopped after.</summary>
public abstract class StandInTests : IAsyncLifetime
{
    internal StandIns S { get; private set; } = null!;

    public virtual async Task InitializeAsync() => S = await StandIns.StartAsync();

    public virtual async Task DisposeAsync() => await S.DisposeAsync();
}
