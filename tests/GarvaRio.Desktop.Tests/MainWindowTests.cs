using System.Collections.Specialized;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.ViewModels;
using GarvaRio.Desktop.Services;
using GarvaRio.Desktop.Views;
using GarvaRio.Stubs.Servers;
using Microsoft.Extensions.DependencyInjection;
using Telnotor.Common.Models;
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
    public async Task AfterSignIn_TheMainWindowListsTheChatsOfTheChatServer()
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
        main.Close();
        // The hub connections end before the stand-ins stop.
        await services.GetRequiredService<IChatService>().DisconnectAsync();
        await services.GetRequiredService<ICallService>().DisconnectAsync();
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
