using System.Collections.Specialized;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Platform;
using Avalonia.Threading;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Services;
using GarvaRio.Core.ViewModels;
using GarvaRio.Desktop.Services;
using GarvaRio.Desktop.Views;
using GarvaRio.Stubs.Servers;
using GarvaRio.WPF.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Telnotor.Common.enums;
using Telnotor.Common.Models;
using Telnotor.Identity.Client;
using Telnotor.Identity.Client.Wpf;
using Xunit;

namespace GarvaRio.Desktop.Tests;

/// <summary>
/// Behind the registration gate: the app's services (DesktopServices.Configure) against the
/// stand-ins on free loopback ports, a sign-in through LoginViewModel and the follow-redirects
/// "browser", then the main window with its view model, as App opens it once the gate allows.
/// </summary>
public class MainWindowTests
{
    [AvaloniaFact]
    public async Task AfterSignIn_TheMainWindowListsTheChatsOfTheChatServer_AndACallClosedFromItsTitleBarIsDeclined()
    {
        // The app's own folders go to a scratch home, not the user's.
        var home = Directory.CreateTempSubdirectory("garvario-desktop-test").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        Environment.SetEnvironmentVariable("BROWSER", Repo("stubs", "browser", "follow-redirects"));
        await using var servers = await StubServers.StartAsync(new StubServerOptions());
        var me = servers.Identity.SignInAs;
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), JsonSerializer.Serialize(new
        {
            ApiBaseUrl = servers.ApiBaseUrl,
            Identity = new { Authority = servers.IdentityAuthority, ClientId = "garvario-desktop" },
            AiGatewayUrl = servers.AiGatewayUrl,
        }));

        DesktopServices.Configure();
        var services = DesktopServices.Services!;
        var login = services.GetRequiredService<LoginViewModel>();
        bool? signedIn = null;
        login.RequestClose = result => signedIn = result;
        await login.LoginCommand.ExecuteAsync(null).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(signedIn, login.ErrorMessage);
        Assert.Equal(me.Id.ToString(), login.ResolvedUserId);

        // What App.OpenMainWindowAsync does once the gate allows.
        var session = services.GetRequiredService<IUserSession>();
        session.CurrentUserId = login.ResolvedUserId!;
        session.CurrentUserDisplayName = login.ResolvedDisplayName!;
        var vm = services.GetRequiredService<MainWindowViewModel>();
        // The chat server lists everyone else in the directory and the user's groups.
        var chats = servers.Users.Users.Where(u => u.Id != me.Id).Select(u => u.DisplayName)
            .Concat(servers.Users.GroupsOf(me.Id).Select(g => g.Name)).OrderBy(n => n).ToList();
        var filled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Check(object? s, NotifyCollectionChangedEventArgs e)
        {
            if (chats.All(n => vm.ChatVm.FilteredChats.Any(c => c.DisplayName == n))) filled.TrySetResult();
        }
        vm.ChatVm.FilteredChats.CollectionChanged += Check;
        Check(null, null!);
        var main = new MainWindow { DataContext = vm };
        main.Show();

        await filled.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Dispatcher.UIThread.RunJobs();
        var chatList = main.FindControl<ListBox>("ChatList")!;
        var shown = chatList.Items.OfType<ChatUser>().Select(c => c.DisplayName).OrderBy(n => n).ToList();
        Assert.Equal(chats, shown);
        Assert.NotNull(chatList.ContainerFromIndex(0));

        // Ben, on a client of his own, calls; the ringing window closed from its title bar (as the
        // platform closes it) is a refusal that reaches him.
        services.GetRequiredService<IncomingCallOrchestrator>();
        var ben = servers.Users.Users.First(u => u.Id != me.Id);
        servers.Identity.SignInAs = ben;
        var browser = new LoopbackSystemBrowser("GarvaRio");
        var benAuth = new TelnotorAuthClient(new RnIdentityOptions { Authority = servers.IdentityAuthority }, new MemoryTokens(),
            browser, NullLogger<TelnotorAuthClient>.Instance, browser.RedirectUri);
        Assert.False((await benAuth.LoginAsync(CancellationToken.None)).IsError);
        var benChat = new SignalRChatService(new TelnotorAuthAccessTokenProvider(benAuth, null!));
        await benChat.ConnectAsync(ben.Id.ToString());
        var benCalls = new LiveKitCallService(benChat);
        var declined = new TaskCompletionSource<CallDeclineReason>(TaskCreationOptions.RunContinuationsAsynchronously);
        benCalls.CallDeclined += (_, _, reason) => declined.TrySetResult(reason);
        var ringing = new TaskCompletionSource<IncomingCallWindow>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var _ = Window.WindowOpenedEvent.AddClassHandler<IncomingCallWindow>((w, _) => ringing.TrySetResult(w));
        await benCalls.InviteAsync(me.Id.ToString(), isGroup: false, isVideo: false);
        // The platform's close request is internal to Avalonia, so it is read by reflection.
        var impl = (await ringing.Task.WaitAsync(TimeSpan.FromSeconds(30))).PlatformImpl!;
        var closing = (Func<WindowCloseReason, bool>)typeof(IWindowImpl)
            .GetProperty("Closing", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.GetValue(impl)!;
        if (!closing(WindowCloseReason.WindowClosing)) impl.Dispose();
        Assert.Equal(CallDeclineReason.Declined, await declined.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        await benChat.DisconnectAsync();

        main.Close();
        // The hub connections end before the stand-ins stop.
        await services.GetRequiredService<IChatService>().DisconnectAsync();
        await services.GetRequiredService<ICallService>().DisconnectAsync();
    }

    private sealed class MemoryTokens : ITokenStore
    {
        private TokenBundle? _tokens;
        public Task<TokenBundle?> LoadAsync(CancellationToken ct = default) => Task.FromResult(_tokens);
        public Task SaveAsync(TokenBundle tokens, CancellationToken ct = default) { _tokens = tokens; return Task.CompletedTask; }
        public Task ClearAsync(CancellationToken ct = default) { _tokens = null; return Task.CompletedTask; }
    }

    private static string Repo(params string[] parts)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var path = Path.Combine([dir.FullName, .. parts]);
            if (File.Exists(path)) return path;
        }
        throw new FileNotFoundException(Path.Combine(parts));
    }
}
