/*
 * Code-behind for the markup-defined call history window: the markup supplies CallList and
 * StatusText and wires its buttons to the click handlers here. Services come from the static
 * AppServices provider, and Loaded triggers ReloadAsync. Each row's buttons carry their
 * CallHistoryEntry in Tag, which the handlers read back.
 */
using System.Windows;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.ViewModels;
using GarvaRio.WPF.Services;
using Microsoft.Extensions.DependencyInjection;
using Telnotor.Common.Models;

namespace GarvaRio.WPF.Views;

/// <summary>
/// The signed-in person's calls, newest first, from <see cref="ICallHistoryService"/>. A row calls
/// the person or group back, and a call that came from a scheduled meeting opens that meeting's
/// intelligence; the header opens the cross-meeting search.
/// </summary>
public partial class CallHistoryWindow : Window
{
    private readonly ICallHistoryService _history;
    private readonly IUserSession _user;
    private readonly ILiveKitCallService _calls;
    private readonly ILiveKitCallLauncher _launcher;

    public CallHistoryWindow()
    {
        // InitializeComponent must run first, so that CallList and StatusText exist before
        // anything touches them.
        InitializeComponent();
        _history = AppServices.Services.GetRequiredService<ICallHistoryService>();
        _user = AppServices.Services.GetRequiredService<IUserSession>();
        _calls = AppServices.Services.GetRequiredService<ILiveKitCallService>();
        _launcher = AppServices.Services.GetRequiredService<ILiveKitCallLauncher>();
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Dropping the item source removes the old rows, so a failed load leaves only the error
        // text.
        CallList.ItemsSource = null;
        StatusText.Text = "Loading call history…";
        StatusText.Visibility = Visibility.Visible;
        try
        {
            var history = await _history.GetCallHistoryAsync(_user.CurrentUserId ?? string.Empty);
            var entries = history.OrderByDescending(e => e.StartedAtUtc).ToList();
            // The sorted list itself becomes the item source.
            CallList.ItemsSource = entries;
            StatusText.Text = "No calls yet.";
            StatusText.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // StatusText is still visible from the loading step, so only its text needs to change.
            StatusText.Text = "Could not load call history: " + ex.Message;
        }
    }

    /// <summary>
    /// WPF click handlers must return void, so this handler is async void; ReloadAsync catches its
    /// own errors, so none escape here.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private void SearchMeetings_Click(object sender, RoutedEventArgs e) =>
        new MeetingSearchWindow { Owner = this }.Show();

    private void MeetingSummary_Click(object sender, RoutedEventArgs e)
    {
        // The pattern matches only when Tag holds an entry whose MeetingId is non-null, and it
        // unwraps that id at the same time; any other click is ignored.
        if ((sender as FrameworkElement)?.Tag is CallHistoryEntry { MeetingId: { } meetingId })
            new MeetingIntelligenceWindow(meetingId.ToString()) { Owner = this }.Show();
    }

    /// <summary>Rings the same person or group again, with voice only.</summary>
    private async void CallBack_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from elements without an entry in Tag, or entries with a blank target, do
        // nothing.
        if ((sender as FrameworkElement)?.Tag is not CallHistoryEntry entry || string.IsNullOrWhiteSpace(entry.TargetId)) return;
        try
        {
            var session = await _calls.InviteAsync(entry.TargetId, entry.IsGroupCall, false);
            if (session is null)
            {
                // Error dialogs are modal and owned by this window, so the user must dismiss them
                // before going on.
                new RichDialogWindow("Call", "Unable to start the call.", DialogType.Error) { Owner = this }.ShowDialog();
                return;
            }
            _launcher.Launch(session);
        }
        catch (Exception ex)
        {
            new RichDialogWindow("Call", "Could not start the call: " + ex.Message, DialogType.Error) { Owner = this }.ShowDialog();
        }
    }
}
