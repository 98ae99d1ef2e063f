/*
 * Builds a settings window where a list of section titles on the left chooses which prebuilt panel
 * fills the scrolling pane on the right. Each panel is built once in the constructor from services
 * resolved through DesktopServices.Services. Most controls write their new value into a
 * preferences object on every check or selection change. Two parts load from the server after the
 * window opens: the plan card through PortalApiService and the read-receipts toggle through
 * IProfilePreferencesService. The _loading flag stops code-driven updates of that toggle from
 * being saved back. Sign-out and the help buttons close this window before they act.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Services;
using GarvaRio.Core.ViewModels;
using GarvaRio.Core.Voice;
using GarvaRio.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// Settings with a small list of sections on the left and one pane on the right. Every panel here writes
/// straight to the shared preferences and services the rest of the app already uses, so a choice made here
/// takes effect at once.
/// </summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Set first in the constructor, because every pane builder and both async loaders resolve
    /// their services from it.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ListBox _sectionList;
    private readonly ContentControl _pane;
    /// <summary>
    /// Maps each section title to its panel; the list shows these keys, and the selection handler
    /// looks panels up by the same titles.
    /// </summary>
    private readonly Dictionary<string, Control> _sections;
    /// <summary>
    /// These three blocks are fields because LoadPlanAsync fills them in after the window has
    /// opened.
    /// </summary>
    private readonly TextBlock _planName;
    private readonly TextBlock _planRenewal;
    private readonly TextBlock _billing;

    private static readonly IBrush PlanCard = new SolidColorBrush(Color.Parse("#3F51B5"));
    private static readonly IBrush PlanLabel = new SolidColorBrush(Color.Parse("#C5CAE9"));
    /// <summary>
    /// Each entry lines up by index with the items of the language ComboBox in VoicePane, so both
    /// must keep the same length and order.
    /// </summary>
    private static readonly string[] VoiceLanguageCodes = { "auto", VoiceLanguage.English, VoiceLanguage.Hindi, VoiceLanguage.Marathi };
    private readonly CheckBox _readReceipts;
    private readonly TextBlock _readReceiptsStatus;
    /// <summary>
    /// True while code, not the user, is setting the read-receipts checkbox; SaveReadReceiptsAsync
    /// returns early while it is set.
    /// </summary>
    private bool _loading;

    public SettingsWindow()
    {
        // Must come before the pane builders below, which all read _services.
        _services = DesktopServices.Services;

        _sectionList = new ListBox { Width = 200, Background = Brushes.Transparent };
        // The style targets only the items of this list: wider padding and 13-point text.
        _sectionList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters = { new Setter(PaddingProperty, new Thickness(16, 9)), new Setter(FontSizeProperty, 13d) },
        });

        _pane = new ContentControl { Margin = new Thickness(28, 20) };
        _sections = new Dictionary<string, Control>();

        Title = "Settings";
        Width = 760;
        Height = 560;
        MinWidth = 640;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // "Account & plan" comes first because it is the first thing people look for ("what am I paying for?").
        _planName = new TextBlock { Text = "Loading…", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Brushes.White, Margin = new Thickness(0, 4, 0, 0) };
        _planRenewal = new TextBlock { FontSize = 12, Foreground = PlanLabel, Margin = new Thickness(0, 2, 0, 0) };
        _billing = new TextBlock { FontSize = 12, Foreground = Brushes.White, Margin = new Thickness(0, 12, 0, 0), IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        _sections["Account & plan"] = Section("Account & plan", new Border
        {
            Background = PlanCard,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 14),
            Margin = new Thickness(0, 6, 0, 0),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "CURRENT PLAN", Foreground = PlanLabel, FontSize = 10.5, FontWeight = FontWeight.Bold },
                    _planName,
                    _planRenewal,
                    _billing,
                },
            },
        });
        _sections["Desktop notifications"] = Section("Desktop notifications", NotificationsPane());
        // Starts disabled until a server value arrives; ApplyReadReceipts enables it only when
        // that value is known.
        _readReceipts = new CheckBox { Content = "Send read receipts", IsEnabled = false };
        _readReceiptsStatus = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#D32F2F")) };
        // Set before the change handler is attached, so any change to the box before the first
        // load completes is ignored; ApplyReadReceipts clears it.
        _loading = true;
        _sections["Privacy"] = Section("Privacy",
            _readReceipts,
            Hint("When this is off you also can't see when others have read your messages."),
            _readReceiptsStatus);
        // This handler also fires when ApplyReadReceipts sets IsChecked; the _loading check inside
        // the save filters those changes out.
        _readReceipts.IsCheckedChanged += async (_, _) => await SaveReadReceiptsAsync();

        _sections["Voice assistant"] = Section("Voice assistant", VoicePane());
        _sections["Appearance"] = Section("Appearance", ThemePicker());
        _sections["Security"] = Section("Security", SecurityPane());
        _sections["General"] = Section("General", GeneralPane());
        _sections["Help & feedback"] = Section("Help & feedback", HelpPane());

        // The title snapshot is taken after every section above has been registered.
        _sectionList.ItemsSource = _sections.Keys.ToList();
        _sectionList.SelectionChanged += (_, _) =>
        {
            // A cleared selection gives a null SelectedItem, which leaves the pane that is already
            // shown in place.
            if (_sectionList.SelectedItem is string key) _pane.Content = _sections[key];
        };
        // Selecting index 0 raises SelectionChanged, so the first section is showing when the
        // window opens.
        _sectionList.SelectedIndex = 0;

        var signOut = new Button
        {
            Content = "Sign out",
            Margin = new Thickness(14, 8, 14, 14),
            Height = 34,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            BorderBrush = WpfMenu.Danger,
            BorderThickness = new Thickness(1),
            Foreground = WpfMenu.Danger,
        };
        // The view model is resolved while the window is still open, and the logout command runs
        // only after Close.
        signOut.Click += (_, _) =>
        {
            var viewModel = _services.GetRequiredService<ChatViewModel>();
            Close();
            viewModel.LogoutCommand.Execute(null);
        };

        var leftColumn = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Background = ThemeExtensions.Brush("SurfaceBrush"),
            Children = { _sectionList, signOut },
        };
        // Sign-out sits in the Auto row, below the list, which takes all the remaining height.
        Grid.SetRow(signOut, 1);

        // Left column 200 wide to match the list, a one-unit divider, then the pane takes the
        // rest.
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("200,1,*") };
        root.Children.Add(leftColumn);
        var divider = new Avalonia.Controls.Border { Background = ThemeExtensions.Brush("DividerBrush") };
        Grid.SetColumn(divider, 1);
        root.Children.Add(divider);
        // Only the right pane scrolls; the section list and the sign-out button stay in place.
        var scroll = new ScrollViewer { Content = _pane };
        Grid.SetColumn(scroll, 2);
        root.Children.Add(scroll);

        Content = root;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // The two loads run one after the other, so the read-receipts toggle waits until the plan
        // request has finished.
        Opened += async (_, _) => { await LoadPlanAsync(); await LoadReadReceiptsAsync(); };
    }

    /// <summary>
    /// Each failure stops with a message in the plan name and leaves the renewal and billing lines
    /// empty or hidden.
    /// </summary>
    private async Task LoadPlanAsync()
    {
        var portal = _services.GetService<PortalApiService>();
        if (portal is null) { _planName.Text = "Not available"; return; }

        var subscription = await portal.GetMySubscriptionAsync();
        if (subscription is null) { _planName.Text = "Can't reach the server"; return; }

        _planName.Text = subscription.PlanName;
        // A TenantState of "Trial" gives "Trial ends" followed by the local date in MMM d, yyyy
        // form; any other state gives "Renews"; no date gives an empty line.
        _planRenewal.Text = subscription.RenewalDate is { } renewal
            ? $"{(subscription.TenantState == "Trial" ? "Trial ends" : "Renews")} {renewal.LocalDateTime:MMM d, yyyy}"
            : string.Empty;

        // Billing is requested only after the subscription call has succeeded; a null summary
        // leaves the billing block hidden.
        var billing = await portal.GetMyBillingSummaryAsync();
        if (billing is null) return;
        // Each line from the formatter becomes its own line of text.
        _billing.Text = string.Join(System.Environment.NewLine, BillingSummaryFormatter.Lines(billing));
        _billing.IsVisible = true;
    }

    /// <summary>Reads the organisation-level read-receipts setting and shows it.</summary>
    private async Task LoadReadReceiptsAsync()
    {
        var preferences = _services.GetService<IProfilePreferencesService>();
        // With no preferences service the value passed is null, which gives the same disabled
        // state and message as a failed request.
        ApplyReadReceipts(preferences is null ? null : await preferences.GetReadReceiptsAsync());
    }

    /// <summary>
    /// Null means the value is unknown, so the box is disabled and unchecked with a red status; a
    /// value enables it and clears the status. _loading brackets the IsChecked write so the change
    /// handler does not save it.
    /// </summary>
    private void ApplyReadReceipts(bool? value)
    {
        _loading = true;
        _readReceipts.IsEnabled = value.HasValue;
        _readReceipts.IsChecked = value ?? false;
        _readReceiptsStatus.Text = value.HasValue ? string.Empty : "Can't reach the server — this setting can't be changed right now.";
        _loading = false;
    }

    /// <summary>Saves the toggle and shows what the server actually recorded.</summary>
    private async Task SaveReadReceiptsAsync()
    {
        // Changes made by ApplyReadReceipts arrive here and stop at this check.
        if (_loading) return;
        var preferences = _services.GetService<IProfilePreferencesService>();
        if (preferences is null) return;

        // Disabled during the round trip so the box cannot be toggled again mid-save;
        // ApplyReadReceipts decides whether it comes back on.
        _readReceipts.IsEnabled = false;
        var saved = await preferences.SetReadReceiptsAsync(_readReceipts.IsChecked == true);
        // If the save returns null, the stored value is read back instead. For example, the user
        // ticks the box, the save returns null and the read returns false: the box ends unchecked.
        // If both return null, the box is disabled.
        saved ??= await preferences.GetReadReceiptsAsync();
        ApplyReadReceipts(saved);
    }

    /// <summary>
    /// Shows every registered theme, marking the one in use so it is obvious what would be switched away from.
    /// The choice is applied straight away and saved.
    /// </summary>
    private Control ThemePicker()
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "THEME", FontSize = 11, FontWeight = FontWeight.SemiBold, Opacity = 0.6 });

        var swatches = new WrapPanel();
        var name = new TextBlock { FontSize = 13, Opacity = 0.8 };

        // Rebuilds every swatch from scratch and reads the current theme again each time, so
        // selection marks follow the latest choice.
        void Render()
        {
            // If the registered theme service is not an AvaloniaThemeService, the picker keeps no
            // swatches and the name stays blank.
            var themes = _services.GetRequiredService<IThemeService>() as AvaloniaThemeService;
            if (themes is null) return;

            var current = themes.Current;
            swatches.Children.Clear();
            foreach (var theme in GarvaRio.Core.Theming.ChatThemes.All)
            {
                // Theme ids are compared ignoring case.
                var selected = string.Equals(theme.Id, current.Id, StringComparison.OrdinalIgnoreCase);
                var swatch = new Grid
                {
                    Width = 44,
                    Height = 44,
                    Margin = new Thickness(4),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Children =
                    {
                        new Avalonia.Controls.Shapes.Ellipse
                        {
                            // The outer ring marks the current theme with its primary colour at
                            // thickness 3; the others get a thin grey ring.
                            Fill = Brush(theme.ChatArea),
                            Stroke = Brush(selected ? theme.Primary : "#B0B7C3"),
                            StrokeThickness = selected ? 3 : 1,
                        },
                        // Two small bubbles in the theme's own bubble colours.
                        new Avalonia.Controls.Shapes.Ellipse
                        {
                            Width = 14, Height = 9,
                            Fill = Brush(theme.ReceivedBubble),
                            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                            Margin = new Thickness(9, 13, 0, 0),
                        },
                        new Avalonia.Controls.Shapes.Ellipse
                        {
                            Width = 16, Height = 10,
                            Fill = Brush(theme.SentBubble),
                            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                            Margin = new Thickness(0, 0, 8, 12),
                        },
                    },
                };
                ToolTip.SetTip(swatch, theme.DisplayName);
                // Each handler captures its own loop theme, so a click applies the swatch that was
                // clicked.
                swatch.PointerReleased += (_, _) =>
                {
                    themes.ApplyChatTheme(theme, true);

                    // The picker itself is themed, so it should show the change straight away.
                    Render();
                };
                swatches.Children.Add(swatch);
            }

            // Shows the theme read at the start of this Render.
            name.Text = current.DisplayName;
        }

        Render();

        panel.Children.Add(swatches);
        panel.Children.Add(name);
        panel.Children.Add(Hint("Applies to the whole app straight away and is remembered on this Mac."));
        return panel;
    }

    private Control NotificationsPane()
    {
        // The message-text box is enabled only while desktop notifications are on, both at build
        // time and on every change below.
        var prefs = _services.GetRequiredService<IDesktopPreferences>();

        var toast = new CheckBox { Content = "Show a notification for new messages", IsChecked = prefs.DesktopNotifications };
        var text = new CheckBox { Content = "Show the message text in the notification", IsChecked = prefs.ShowMessageText, Margin = new Thickness(22, 0, 0, 0), IsEnabled = prefs.DesktopNotifications };
        var bounce = new CheckBox { Content = "Bounce the Dock icon", IsChecked = prefs.FlashTaskbar };
        // Team inbox: a mail given to me, an @mention, a reminder.
        var teamPrefs = _services.GetRequiredService<ITeamInboxPreferences>();
        var team = new CheckBox
        {
            Content = "Team inbox (shared mailboxes): a mail given to me, @mentions, reminders",
            IsChecked = teamPrefs.TeamInboxNotifications,
        };
        // The team-inbox flag is stored in its own preferences service, separate from the other
        // three boxes.
        team.IsCheckedChanged += (_, _) => teamPrefs.TeamInboxNotifications = team.IsChecked == true;

        toast.IsCheckedChanged += (_, _) =>
        {
            prefs.DesktopNotifications = toast.IsChecked == true;
            // Turning notifications off only disables the message-text box; its stored
            // ShowMessageText value is kept.
            text.IsEnabled = toast.IsChecked == true;
        };
        text.IsCheckedChanged += (_, _) => prefs.ShowMessageText = text.IsChecked == true;
        bounce.IsCheckedChanged += (_, _) => prefs.FlashTaskbar = bounce.IsChecked == true;

        return new StackPanel
        {
            Spacing = 10,
            Children =
            {
                Hint("These apply to this Mac only. Phone notifications are set in the phone app."),
                toast,
                text,
                team,
                bounce,
                Hint("If notifications don't appear, allow them in System Settings → Notifications → GarvaRio Desktop."),
            },
        };
    }

    /// <summary>
    /// Each box writes its preference as soon as it changes; the login box is stored as
    /// StartWithWindows.
    /// </summary>
    private Control GeneralPane()
    {
        var prefs = _services.GetRequiredService<IDesktopPreferences>();

        // Closing the window normally quits the app, which means a message arriving overnight gets no notification
        // at all. Keeping it running in the menu bar is what most desktop chat apps do.
        var menuBar = new CheckBox { Content = "Keep running in the menu bar when I close the window", IsChecked = prefs.KeepRunningInTray };
        var login = new CheckBox { Content = "Start GarvaRio when I log in to this Mac", IsChecked = prefs.StartWithWindows };

        menuBar.IsCheckedChanged += (_, _) => prefs.KeepRunningInTray = menuBar.IsChecked == true;
        login.IsCheckedChanged += (_, _) => prefs.StartWithWindows = login.IsChecked == true;

        return new StackPanel
        {
            Spacing = 10,
            Children =
            {
                menuBar,
                Hint("Calls and messages keep arriving. Turn this off and closing the window quits the app."),
                login,
            },
        };
    }

    /// <summary>
    /// "Enable voice commands" is the master switch (⇧⌘A). Below it are the recognition language, spoken replies
    /// and the hands-free wake word, which is only offered when its model ships with this build.
    /// </summary>
    private Control VoicePane()
    {
        var prefs = _services.GetRequiredService<GarvaRio.Core.Voice.IVoicePreferences>();

        var enabled = new CheckBox { Content = "Enable voice commands (⇧⌘A)", IsChecked = prefs.VoiceEnabled };
        // IndexOf gives -1 for a stored code not in VoiceLanguageCodes, and Math.Max turns that
        // into 0, "Automatic". A stored Hindi code gives index 2.
        var language = new ComboBox
        {
            ItemsSource = new[] { "Automatic", "English", "हिन्दी (Hindi)", "मराठी (Marathi)" },
            SelectedIndex = Math.Max(0, Array.IndexOf(VoiceLanguageCodes, prefs.Language)),
            Width = 220,
        };
        var spoken = new CheckBox { Content = "Spoken responses", IsChecked = prefs.SpokenResponses };
        var wakeModel = GarvaRio.Core.Voice.WakeWordMonitor.IsModelBundled;
        // Without the bundled model the box is disabled and shown unchecked, whatever
        // WakeWordEnabled holds; the stored value itself is not changed.
        var wake = new CheckBox { Content = "Listen for \"Hey Astra\" (hands-free)", IsEnabled = wakeModel, IsChecked = wakeModel && prefs.WakeWordEnabled };

        enabled.IsCheckedChanged += (_, _) => prefs.VoiceEnabled = enabled.IsChecked == true;
        language.SelectionChanged += (_, _) =>
        {
            // Skips the -1 index of a cleared selection, which would fall outside the code array.
            if (language.SelectedIndex >= 0) prefs.Language = VoiceLanguageCodes[language.SelectedIndex];
        };
        spoken.IsCheckedChanged += (_, _) => prefs.SpokenResponses = spoken.IsChecked == true;
        wake.IsCheckedChanged += (_, _) => prefs.WakeWordEnabled = wake.IsChecked == true;

        return new StackPanel
        {
            Spacing = 10,
            Children =
            {
                enabled,
                new TextBlock { Text = "Recognition language", Margin = new Thickness(0, 6, 0, 0) },
                language,
                spoken,
                wake,
                Hint(wakeModel
                    ? "Detection runs entirely on this Mac — nothing is sent anywhere until after you say the wake word. Paused during calls."
                    : "Not yet available in this build."),
            },
        };
    }

    /// <summary>Opens the app lock (PIN) settings.</summary>
    private Control SecurityPane()
    {
        var configure = new Button { Content = "App lock (PIN)…", HorizontalAlignment = HorizontalAlignment.Left };
        // Each click creates a new app-lock window and shows it as a modal dialog owned by this
        // one.
        configure.Click += async (_, _) =>
            await new AppLockSettingsWindow(_services.GetRequiredService<GarvaRio.Core.Security.AppLockService>()).ShowDialog(this);

        return new StackPanel
        {
            Spacing = 10,
            Children =
            {
                Hint("Ask for a PIN when GarvaRio starts and after 5 minutes idle." + (MacNative.TouchIdAvailable ? " Touch ID can unlock it." : string.Empty)),
                configure,
            },
        };
    }

    /// <summary>One panel of settings, with its heading and a little space between controls.</summary>
    private static Control Section(string title, params Control[] children)
    {
        // The heading goes first, then the children in the order they were passed.
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Links to the report forms. Each closes this window first and opens the form over its owner.
    /// </summary>
    private Control HelpPane()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(Hint("Tell TelnoTor about a problem, an idea or a change you need. You get a number (MX-…) and can follow the replies in My reports."));

        // Owner is read before Close so the form can open over it; it is null if this window's
        // owner is not a Window.
        Button Item(string text, Action<Window?> open)
        {
            var button = new Button { Content = text, Padding = new Thickness(16, 6), HorizontalAlignment = HorizontalAlignment.Left };
            button.Click += (_, _) =>
            {
                var owner = Owner as Window;
                Close();
                open(owner);
            };
            return button;
        }

        // The first three buttons pass a kind string to SupportUi.OpenReport; the last opens the
        // list of existing reports.
        panel.Children.Add(Item("Report a problem…", o => SupportUi.OpenReport("problem", o)));
        panel.Children.Add(Item("Suggest an idea…", o => SupportUi.OpenReport("suggestion", o)));
        panel.Children.Add(Item("Request a change…", o => SupportUi.OpenReport("change", o)));
        panel.Children.Add(Item("My reports…", o => SupportUi.OpenMyReports(o)));

        return panel;
    }

    /// <summary>
    /// Small, faded, wrapping text used for notes under the controls.
    /// </summary>
    private static TextBlock Hint(string text) =>
        new() { Text = text, FontSize = 12, Opacity = 0.65, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    /// <summary>A tinted panel holding a short note.</summary>
    private static Control ComingToMac(string text) => new Avalonia.Controls.Border
    {
        Background = ThemeExtensions.Brush("SelectedBackgroundBrush"),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(14, 10),
        Child = new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
    };

    /// <summary>
    /// Creates a new brush on every call; Color.Parse throws if the string is not a colour it can
    /// read.
    /// </summary>
    internal static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));
}
