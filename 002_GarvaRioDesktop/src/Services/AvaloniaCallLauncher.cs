using Avalonia.Controls;
using Avalonia.Threading;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Services;
using GarvaRio.Desktop.Views;
using Telnotor.Common.Models;

namespace GarvaRio.Desktop.Services;

/// <summary>
/// Opens the call window for an accepted, outgoing or joined call (<see cref="CallWindow"/>), or the
/// echo window for a self-test (<see cref="SelfTestCallWindow"/>). Both open modeless on the UI
/// thread, over the main window while it is visible.
/// </summary>
public sealed class AvaloniaCallLauncher : ILiveKitCallLauncher
{
    private readonly IChatService _chat;
    private readonly IUserSession _user;
    private readonly ILiveKitCallService _calls;
    private readonly FeatureAccessService _features;

    public AvaloniaCallLauncher(IChatService chat, IUserSession user, ILiveKitCallService calls,
        FeatureAccessService features)
    {
        _chat = chat;
        _user = user;
        _calls = calls;
        _features = features;
    }

    public void Launch(LiveKitSessionResponse session) =>
        Dispatcher.UIThread.Post(() => Open(new CallWindow(session, _chat, _user, _calls, _features)));

    public void LaunchSelfTest(LiveKitSelfTestResponse session) =>
        Dispatcher.UIThread.Post(() => Open(new SelfTestCallWindow(session)));

    private static void Open(Window window)
    {
        var owner = MacPaths.MainWindow;
        if (owner is { IsVisible: true }) window.Show(owner);
        else window.Show();
        window.Activate();
    }
}
