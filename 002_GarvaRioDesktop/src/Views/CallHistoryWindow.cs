/*
 * Shows the current user's call history in a window built entirely in code. The constructor pulls
 * four services from the desktop provider, builds a header and a scrolling area, and runs
 * ReloadAsync when the window opens; the refresh button reruns it. ReloadAsync fetches and sorts
 * the entries and turns each into a row through Row, whose call-back button hands its entry to
 * CallBackAsync. A status line shares the scroll area with the rows and shows loading, empty or
 * error text.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using GarvaRio.Core.Interfaces;
using GarvaRio.Desktop.Services;
using Telnotor.Common.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.Desktop.Views;

public sealed class CallHistoryWindow : Window
{
    private readonly ICallHistoryService _history;
    private readonly IUserSession _user;
    private readonly ILiveKitCallService _calls;
    private readonly ILiveKitCallLauncher _launcher;

    /// <summary>
    /// _list holds one bordered row per entry and is emptied on every reload; _status sits above it
    /// in the same scroll panel.
    /// </summary>
    private readonly StackPanel _list;
    private readonly TextBlock _status;

    public CallHistoryWindow()
    {
        // Services come from a static provider, so DesktopServices.Services must be built before
        // this window is constructed; GetRequiredService throws if any of the four is
        // unregistered.
        var services = DesktopServices.Services;
        _history = services.GetRequiredService<ICallHistoryService>();
        _user = services.GetRequiredService<IUserSession>();
        _calls = services.GetRequiredService<ILiveKitCallService>();
        _launcher = services.GetRequiredService<ILiveKitCallLauncher>();

        Title = "Call history";
        Width = 560;
        Height = 680;
        MinWidth = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _list = new StackPanel { Spacing = 0 };
        _status = new TextBlock
        {
            Opacity = 0.6,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 40)
        };

        var refreshButton = new Button
        {
            Content = new MaterialIcon { Kind = MaterialIconKind.Refresh, Width = 18, Height = 18 },
            Padding = new Thickness(8)
        };
        ToolTip.SetTip(refreshButton, "Refresh");
        refreshButton.Click += async (_, _) => await ReloadAsync();

        var searchMeetingsButton = new Button
        {
            Content = "🔍 Search meetings",
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The search window is owned by this window but is not modal, so call history stays usable
        // while it is open.
        searchMeetingsButton.Click += (_, _) => new MeetingSearchWindow().Show(this);

        // The title fills the stretching first column, which keeps the two buttons pinned to the
        // right edge.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(20, 16, 16, 8)
        };
        headerGrid.Children.Add(new TextBlock
        {
            Text = "Calls",
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(searchMeetingsButton, 1);
        headerGrid.Children.Add(searchMeetingsButton);
        Grid.SetColumn(refreshButton, 2);
        headerGrid.Children.Add(refreshButton);

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        layout.Children.Add(headerGrid);
        // Status text and rows stack in one panel, so the loading, empty or error message appears
        // where the rows would be.
        var scroll = new ScrollViewer { Content = new StackPanel { Children = { _status, _list } } };
        Grid.SetRow(scroll, 1);
        layout.Children.Add(scroll);
        Content = layout;

        // Loading waits until the window has opened instead of running in the constructor;
        // ReloadAsync catches its own exceptions, so this async handler does not fault.
        Opened += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Clearing first means a failed reload leaves no stale rows behind the error text.
        _list.Children.Clear();
        _status.Text = "Loading call history…";
        _status.IsVisible = true;

        try
        {
            // A missing user id is sent as an empty string instead of null.
            var history = await _history.GetCallHistoryAsync(_user.CurrentUserId ?? string.Empty);
            // Entries are ordered newest first by start time and materialised once, so the empty
            // check below counts the same entries that were rendered.
            var entries = history.OrderByDescending(e => e.StartedAtUtc).ToList();
            foreach (var entry in entries)
            {
                _list.Children.Add(Row(entry));
            }
            // The empty-state text is always set, but it is shown only when no entries came back.
            _status.Text = "No calls yet.";
            _status.IsVisible = entries.Count == 0;
        }
        catch (Exception ex)
        {
            // _status is still visible from the loading step, so only its text changes here.
            _status.Text = "Could not load call history: " + ex.Message;
        }
    }

    private Control Row(CallHistoryEntry e)
    {
        // A missed call tints both the name and the direction icon red; otherwise the name uses
        // the theme's primary text brush and the icon is green.
        var missed = e.ShowAsMissed;
        var accent = missed ? new SolidColorBrush(Color.Parse("#D32F2F")) : ThemeExtensions.Brush("TextPrimaryBrush");
        var avatar = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(20),
            Background = ThemeExtensions.Brush("ThemePrimaryBrush"),
            Child = new TextBlock
            {
                Text = e.Initials,
                Foreground = ThemeExtensions.Brush("OnPrimaryBrush"),
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        // Outgoing takes precedence over missed: an outgoing call shows CallMade even when
        // ShowAsMissed is true, although the icon is still red then.
        var icon = new MaterialIcon
        {
            Kind = e.IsOutgoing ? MaterialIconKind.CallMade : missed ? MaterialIconKind.CallMissed : MaterialIconKind.CallReceived,
            Width = 14,
            Height = 14,
            Foreground = missed ? accent : new SolidColorBrush(Color.Parse("#2E7D32"))
        };
        // Calls from today show only the time, and older ones add the day and month, both in the
        // current culture; for example 14:05 versus 03 Mar, 14:05.
        var local = e.StartedAtUtc.ToLocalTime();
        var time = local.Date == DateTime.Today
            ? local.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture)
            : local.ToString("dd MMM, HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        // Duration is appended only when positive. Under an hour it reads m:ss, so 125 s gives
        // 2:05. From an hour up it reads h:mm:ss, with whole hours taken from TotalHours, so 3725
        // s gives 1:02:05 and a call over a day still counts hours past 24.
        var detail = e.StatusText + " · " + time +
                     (e.DurationSeconds > 0 ? (e.DurationSeconds >= 3600 ? $" · {(int)TimeSpan.FromSeconds(e.DurationSeconds).TotalHours}:{TimeSpan.FromSeconds(e.DurationSeconds):mm\\:ss}" : $" · {TimeSpan.FromSeconds(e.DurationSeconds):m\\:ss}") : "");
        var info = new StackPanel
        {
            Margin = new Thickness(12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        new TextBlock { Text = e.DisplayName, FontWeight = FontWeight.SemiBold, Foreground = accent },
                        new MaterialIcon
                        {
                            Kind = e.IsVideo ? MaterialIconKind.Video : MaterialIconKind.Microphone,
                            Width = 14,
                            Height = 14,
                            Opacity = 0.5
                        }
                    }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Children = { icon, new TextBlock { Text = detail, FontSize = 12, Opacity = 0.65 } }
                }
            }
        };
        var callBack = new Button
        {
            Content = new MaterialIcon { Kind = MaterialIconKind.PhoneOutgoing, Width = 18, Height = 18, Foreground = ThemeExtensions.Brush("AccentTextBrush") },
            Background = Brushes.Transparent,
            Padding = new Thickness(8),
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(callBack, "Call back");
        callBack.Click += async (_, _) => await CallBackAsync(e);

        // MeetingId is nullable; the local copy is checked below and then unwrapped with .Value
        // inside the click lambda.
        var meetingId = e.MeetingId;
        // Columns hold the avatar, the info, the optional meeting button and the call-back button.
        // The third column is Auto, so without a meeting button it takes no width and call back
        // stays at the right edge.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(20, 8, 12, 8),
            Children = { avatar }
        };
        Grid.SetColumn(info, 1);
        row.Children.Add(info);
        if (meetingId is not null)
        {
            var summary = new Button
            {
                Content = new MaterialIcon { Kind = MaterialIconKind.FileDocumentOutline, Width = 20, Height = 20, Foreground = ThemeExtensions.Brush("ThemePrimaryBrush") },
                Background = Brushes.Transparent,
                Padding = new Thickness(8),
                VerticalAlignment = VerticalAlignment.Center
            };
            ToolTip.SetTip(summary, "Meeting Intelligence");
            // The meeting window receives the id in its string form and is shown modeless, owned
            // by this window.
            summary.Click += (_, _) => new MeetingIntelligenceWindow(meetingId.Value.ToString()).Show(this);
            Grid.SetColumn(summary, 2);
            row.Children.Add(summary);
        }
        Grid.SetColumn(callBack, 3);
        row.Children.Add(callBack);
        // A border with only a bottom edge draws a divider under each row.
        return new Border { BorderBrush = ThemeExtensions.Brush("DividerBrush"), BorderThickness = new Thickness(0, 0, 0, 1), Child = row };
    }

    private async Task CallBackAsync(CallHistoryEntry entry)
    {
        // Entries without a target cannot be called back, so the click does nothing.
        if (string.IsNullOrWhiteSpace(entry.TargetId)) return;
        try
        {
            // The second argument chooses between a group and a single person. A null session
            // means no call was produced, so the user is told and nothing is launched.
            var session = await _calls.InviteAsync(entry.TargetId, entry.IsGroupCall, false);
            if (session is null)
            {
                await MessageDialog.ShowAsync("Call", "Unable to start the call.");
                return;
            }
            _launcher.Launch(session);
        }
        catch (Exception ex)
        {
            // Failures from the invite or the launcher end in a dialog instead of escaping the
            // click handler.
            await MessageDialog.ShowAsync("Call", "Could not start the call: " + ex.Message);
        }
    }
}
