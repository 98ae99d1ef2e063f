using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Security;
using GarvaRio.Core.Services;
using GarvaRio.Core.ViewModels;
using GarvaRio.Core.Voice;
using GarvaRio.WPF.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.WPF.Views;

/// <summary>
/// Settings, one nav entry at a time: left list picks a section, right pane
/// shows it. The list order matches the section index order exactly.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Taken from the static provider rather than injected, so the window can be created with a
    /// parameterless constructor.
    /// </summary>
    private readonly IServiceProvider _services = AppServices.Services;
    private readonly WpfThemeService _themeService = new();
    private readonly IDesktopPreferences _desktop;
    private readonly StackPanel[] _sections;

    public SettingsWindow()
    {
        InitializeComponent();
        VersionText.Text = "GarvaRio · " + AppVersion.DisplayLabel;
        _desktop = _services.GetRequiredService<IDesktopPreferences>();

        // Index order must stay in lock-step with SectionList.Items in
        // the XAML; SectionList_SelectionChanged indexes into this array
        // by ListBox.SelectedIndex.
        _sections = new[]
        {
            PlanSection,
            NotificationsSection,
            PrivacySection,
            VoiceSection,
            AppearanceSection,
            SecuritySection,
            GeneralSection,
            HelpSection,
        };

        LoadDesktopPreferences();
        LoadVoicePreferences();
        ThemeSwatchBuilder.Build(ThemeSwatchPanel, ThemeNameText, _themeService);
        // Cleared only after the initial IsChecked and SelectedIndex assignments. Those fire the
        // Changed handlers, which would otherwise write the loaded values straight back to the
        // stores.
        _loading = false;
        // Set after _sections exists, because this fires SectionList_SelectionChanged, which
        // indexes into the array.
        SectionList.SelectedIndex = 0;
        Loaded += async (_, _) =>
        {
            // Run one after the other on the UI thread. A slow plan request therefore delays the
            // read receipts box, which stays enabled and unchecked until it loads.
            await LoadPlanAsync();
            await LoadReadReceiptsAsync();
        };
    }

    private void SectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire during InitializeComponent, before the array is built.
        if (_sections == null) return;
        for (int i = 0; i < _sections.Length; i++)
        {
            // With SelectedIndex at -1, no section matches and every section collapses.
            _sections[i].Visibility = i == SectionList.SelectedIndex
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the window from any section.
        if (e.Key == Key.Escape) Close();
    }

    private async Task LoadPlanAsync()
    {
        // Optional service. With no registration the plan shows "Not available" instead of
        // throwing.
        var portalApi = _services.GetService<PortalApiService>();
        if (portalApi == null)
        {
            PlanNameText.Text = "Not available";
            return;
        }

        PortalSubscriptionStatus? status = await portalApi.GetMySubscriptionAsync();
        // Null is treated as the server being unreachable.
        if (status == null)
        {
            PlanNameText.Text = "Can't reach the server";
            return;
        }

        PlanNameText.Text = status.PlanName;
            // Only dated states (trial or a recurring plan) show a date — a
            // non-recurring subscription has no renewal to speak of.
            PlanRenewalText.Text = status.RenewalDate is { } renewal
                ? $"{(status.TenantState == "Trial" ? "Trial ends" : "Renews")} {renewal.LocalDateTime:MMM d, yyyy}"
                : string.Empty;

        PortalBillingSummary? summary = await portalApi.GetMyBillingSummaryAsync();
        // Billing is optional. If it can't be fetched the block stays collapsed and the plan lines
        // remain.
        if (summary == null) return;
        BillingText.Text = string.Join(
            Environment.NewLine, BillingSummaryFormatter.Lines(summary));
        BillingText.Visibility = Visibility.Visible;
    }

    private void LoadDesktopPreferences()
    {
        ToastCheck.IsChecked = _desktop.DesktopNotifications;
        TextCheck.IsChecked = _desktop.ShowMessageText;
        FlashCheck.IsChecked = _desktop.FlashTaskbar;
        TeamInboxCheck.IsChecked = _services.GetRequiredService<ITeamInboxPreferences>().TeamInboxNotifications;
        TrayCheck.IsChecked = _desktop.KeepRunningInTray;
        StartupCheck.IsChecked = _desktop.StartWithWindows;
        MirrorCheck.IsChecked = _desktop.MirrorMyVideo;
        // The text option only means anything while notifications are on.
        TextCheck.IsEnabled = _desktop.DesktopNotifications;
    }

    private void DesktopPref_Changed(object sender, RoutedEventArgs e)
    {
        // Every checkbox change writes all preferences, not just the one that changed. Any store
        // that acts on assignment will see repeated writes of unchanged values.
        if (_loading) return;
        _desktop.DesktopNotifications = ToastCheck.IsChecked ?? false;
        _desktop.ShowMessageText = TextCheck.IsChecked ?? false;
        _desktop.FlashTaskbar = FlashCheck.IsChecked ?? false;
        _services.GetRequiredService<ITeamInboxPreferences>().TeamInboxNotifications = TeamInboxCheck.IsChecked ?? false;
        _desktop.KeepRunningInTray = TrayCheck.IsChecked ?? false;
        _desktop.StartWithWindows = StartupCheck.IsChecked ?? false;
        _desktop.MirrorMyVideo = MirrorCheck.IsChecked ?? false;
        // Keeps the text option greyed out while notifications are off. Its stored value is still
        // written as whatever the box shows.
        TextCheck.IsEnabled = ToastCheck.IsChecked ?? false;
    }

    // --- Read receipts (server-backed, not a local preference) -------------

    private async Task LoadReadReceiptsAsync()
    {
        // Actually fetch the setting, not a cached copy: this is the only
        // screen that can change it, so nothing else has a fresh value to give.
        var prefs = _services.GetService<IProfilePreferencesService>();
        // A missing service and a failed fetch both arrive as null, so the box is disabled either
        // way.
        bool? enabled = prefs is null ? null : await prefs.GetReadReceiptsAsync();
        ApplyReadReceipts(enabled);
    }

    private void ApplyReadReceipts(bool? value)
    {
        // Setting IsChecked below raises ReadReceipts_Changed. The flag stops that from saving the
        // value back.
        _loading = true;
        ReadReceiptsCheck.IsEnabled = value.HasValue;
        ReadReceiptsCheck.IsChecked = value ?? false;
        ReadReceiptsStatus.Text = value.HasValue
            ? ""
            : "Can't reach the server — this setting can't be changed right now.";
        _loading = false;
    }

    private async void ReadReceipts_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var prefs = _services.GetService<IProfilePreferencesService>();
        if (prefs is null) return;

        // Disable while the call is in flight so a second click can't race an
        // old response back onto a newer setting.
        ReadReceiptsCheck.IsEnabled = false;
        // The checkbox has no IsThreeState, so null is not expected here. It is mapped to false to
        // be safe.
        bool wanted = ReadReceiptsCheck.IsChecked ?? false;
        // If this comes back null the save didn't land and nothing changed on
        // the server — re-read it so the box shows what's actually there,
        // rather than leaving it checked on a setting that never saved.
        bool? result = await prefs.SetReadReceiptsAsync(wanted) ?? await prefs.GetReadReceiptsAsync();
        // Re-enables the box only when a value is known. If both calls return null it stays
        // disabled with the server message shown.
        ApplyReadReceipts(result);
    }

    // --- App lock -----------------------------------------------------------

    private void AppLock_Click(object sender, RoutedEventArgs e)
    {
        new AppLockSettingsWindow(_services.GetRequiredService<AppLockService>())
        {
            Owner = this,
        }.ShowDialog();
    }

    private void OpenReport(string type)
    {
        var owner = Owner;
        // Closes first, then opens the report once the close has been processed. The new window's
        // owner is this window's owner, because this window is gone.
        Close();
        Dispatcher.BeginInvoke(new Action(() => SupportUi.OpenReport(type, owner)));
    }

    private void ReportProblem_Click(object sender, RoutedEventArgs e) => OpenReport("problem");
    private void SuggestIdea_Click(object sender, RoutedEventArgs e) => OpenReport("suggestion");
    private void RequestChange_Click(object sender, RoutedEventArgs e) => OpenReport("change");

    private void MyReports_Click(object sender, RoutedEventArgs e)
    {
        var owner = Owner;
        Close();
        Dispatcher.BeginInvoke(new Action(() => SupportUi.OpenMyReports(owner)));
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        var chatViewModel = _services.GetRequiredService<ChatViewModel>();
        // Closed before logout, so this window isn't left open over whatever the logout command
        // shows.
        Close();
        chatViewModel.LogoutCommand.Execute(null);
    }

    // --- Voice & Assistant --------------------------------------------------

    // Order must match the combo's items: Auto-detect, English, Hindi, Marathi.
    private static readonly string[] VoiceLanguageCodes = { "auto", VoiceLanguage.English, VoiceLanguage.Hindi, VoiceLanguage.Marathi };
    private bool _loading = true;

    private void LoadVoicePreferences()
    {
        var voice = _services.GetService<IVoicePreferences>();
        if (voice == null)
        {
            // Section renders disabled rather than disappearing if the service
            // isn't registered in this build.
            VoiceSection.IsEnabled = false;
            return;
        }

        VoiceEnabledCheck.IsChecked = voice.VoiceEnabled;
        VoiceSpokenCheck.IsChecked = voice.SpokenResponses;
        // An unknown stored code falls back to Auto-detect, index 0. That value is not written
        // back until the user changes a voice setting.
        int langIndex = Array.IndexOf(VoiceLanguageCodes, voice.Language);
        VoiceLanguageCombo.SelectedIndex = langIndex >= 0 ? langIndex : 0;

        // Wake-word detection is only offered when its model ships with this build.
        bool wakeReady = WakeWordMonitor.IsModelBundled;
        VoiceWakeCheck.IsEnabled = wakeReady;
        // Without a bundled model the box shows unchecked. Any later voice change then saves
        // WakeWordEnabled as false.
        VoiceWakeCheck.IsChecked = wakeReady && voice.WakeWordEnabled;
        VoiceWakeHint.Text = wakeReady
            ? "Detection runs entirely on this device — nothing is sent anywhere until after you say the wake word. Paused during calls."
            : "Not yet available in this build.";
    }

    private void VoicePref_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var voice = _services.GetService<IVoicePreferences>();
        if (voice == null) return;
        voice.VoiceEnabled = VoiceEnabledCheck.IsChecked ?? false;
        voice.SpokenResponses = VoiceSpokenCheck.IsChecked ?? false;
        voice.WakeWordEnabled = VoiceWakeCheck.IsChecked ?? false;
        int idx = VoiceLanguageCombo.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected. In that case the stored language is left
        // unchanged.
        if (idx >= 0 && idx < VoiceLanguageCodes.Length)
            voice.Language = VoiceLanguageCodes[idx];
    }
}
