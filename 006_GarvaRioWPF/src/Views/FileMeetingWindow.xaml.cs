using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Records;
using GarvaRio.Core.Services;
using GarvaRio.Core.ViewModels;
using GarvaRio.WPF.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace GarvaRio.WPF.Views;

/// <summary>
/// Shows and drives the filing of a meeting's files, or of a chat that has no meeting
/// yet. Filing status changes arrive over the chat hub while the window is open.
/// </summary>
public partial class FileMeetingWindow : Window
{
    private readonly FileMeetingViewModel _vm;

    /// <summary>
    /// Both public constructors differ only in which initializer runs after load.
    /// </summary>
    public FileMeetingWindow(Guid meetingId, string meetingTitle) : this(vm => vm.InitializeAsync(meetingId, meetingTitle))
    {
    }

    public FileMeetingWindow(string conversationId, string title) : this(vm => vm.InitializeForChatAsync(conversationId, title))
    {
        Title = "File this chat";
    }

    private FileMeetingWindow(Func<FileMeetingViewModel, Task> initialize)
    {
        InitializeComponent();

        _vm = AppServices.Services.GetRequiredService<FileMeetingViewModel>();
        DataContext = _vm;
        // The async lambda is event-driven, so an exception thrown by initialization is not
        // observed by this constructor.
        Loaded += async (_, _) => await initialize(_vm);

        // Filing status changes are pushed over the chat hub; a reconnect re-syncs
        // whatever was missed.
        if (AppServices.Services.GetService<IChatService>() is SignalRChatService hub)
        {
            Action<FilingStatusChangedDto> onPush = _ => _vm.OnFilingStatusChanged();
            // The refresh task is discarded, so a failed re-sync goes unobserved.
            Action onReconnected = () => _ = _vm.RefreshStatusAsync();
            hub.FilingStatusChanged += onPush;
            hub.Reconnected += onReconnected;
            // Unsubscribing on close stops the long-lived hub from keeping this window and its
            // view model alive.
            Closed += (_, _) =>
            {
                hub.FilingStatusChanged -= onPush;
                hub.Reconnected -= onReconnected;
                _vm.Stop();
            };
        }
        else
        {
            Closed += (_, _) => _vm.Stop();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
