/*
 * Applies a chat colour theme to the whole WPF application by replacing brushes in the application
 * resources and updating the MaterialDesign palette, then remembers the theme in memory and,
 * optionally, in preferences. The current theme is held in a static field shared by all instances.
 * Before any theme is applied, it is read from the saved theme id, or derived from the older
 * accent preference when no id is saved. ApplyTheme maps the simple light/dark choice onto the
 * built-in light or dark chat theme, and subscribers to the static ThemeApplied event are told
 * after every apply, on the UI thread.
 */
using Telnotor.Common.enums;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Theming;
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Media;

namespace GarvaRio.WPF.Services
{
    public class WpfThemeService : IThemeService
    {
        private const string ThemePreferenceKey = "chat_theme";
        private const string LegacyAccentPreferenceKey = "accent_theme";

        private static ChatTheme? _current;

        public static event Action<ChatTheme>? ThemeApplied;

        public void ApplyTheme(AppTheme theme)
        {
            ApplyChatTheme(theme == AppTheme.Light ? ChatThemes.Light : ChatThemes.Dark, persist: true);
        }

        public AppTheme GetCurrentTheme() => GetCurrentChatTheme().IsDark ? AppTheme.Dark : AppTheme.Light;

        public ChatTheme GetCurrentChatTheme()
        {
            // Reading preferences does not fill _current, so until ApplyChatTheme runs, each call
            // looks up the saved id again.
            if (_current != null) return _current;

            // An empty saved value counts as not set, which moves the lookup on to the legacy
            // accent key.
            var saved = WpfPreferences.Get(ThemePreferenceKey, "");
            if (saved.Length > 0) return ChatThemes.ById(saved);

            return ChatThemes.FromLegacy(WpfPreferences.Get(LegacyAccentPreferenceKey, ""), string.Empty);
        }

        public void ApplyChatTheme(ChatTheme theme, bool persist = true)
        {
            // Invoke runs the body synchronously on the UI thread, so a caller on a background
            // thread blocks until the resources have been swapped and ThemeApplied has fired.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var resources = Application.Current.Resources;

                // Each key gets a new frozen brush, so the change reaches elements by replacing
                // the resource entry rather than by editing an existing brush.
                resources["ThemePrimaryBrush"] = MakeBrush(theme.Primary);
                resources["ThemePrimaryHoverBrush"] = MakeBrush(theme.PrimaryHover);
                resources["ThemePrimaryPressedBrush"] = MakeBrush(theme.PrimaryPressed);
                resources["ThemeAccentBrush"] = MakeBrush(theme.Primary);
                resources["TextWhiteBrush"] = MakeBrush(theme.OnPrimary);
                resources["OnPrimaryBrush"] = MakeBrush(theme.OnPrimary);
                resources["PrimaryHueMidBrush"] = MakeBrush(theme.Primary);
                resources["PrimaryHueMidForegroundBrush"] = MakeBrush(theme.OnPrimary);
                resources["TextPrimaryBrush"] = MakeBrush(theme.TextPrimary);
                resources["TextSecondaryBrush"] = MakeBrush(theme.TextSecondary);
                resources["TextMutedBrush"] = MakeBrush(theme.TextMuted);
                resources["TextDisabledBrush"] = MakeBrush(theme.TextDisabled);
                // Readable link/accent text: the chosen accent when it is visible on this theme's
                // surfaces, otherwise the theme's own secondary text.
                resources["AccentTextBrush"] = MakeBrush(
                    ChatThemes.Contrast(theme.Primary, theme.Sidebar) >= 3.0 &&
                    ChatThemes.Contrast(theme.Primary, theme.ChatArea) >= 3.0
                        ? theme.Primary
                        : theme.TextSecondary);
                resources["AppBackgroundBrush"] = MakeBrush(theme.AppBackground);
                resources["BackgroundLightBrush"] = MakeBrush(theme.AppBackground);
                resources["HeaderBrush"] = MakeBrush(theme.Header);
                resources["SidebarBrush"] = MakeBrush(theme.Sidebar);
                resources["SurfaceBrush"] = MakeBrush(theme.Surface);
                resources["SearchBoxBrush"] = MakeBrush(theme.SearchBox);
                resources["HoverBackgroundBrush"] = MakeBrush(theme.Hover);
                resources["SelectedBackgroundBrush"] = MakeBrush(theme.Selected);
                resources["ControlBorderBrush"] = MakeBrush(theme.ControlBorder);
                resources["DividerBrush"] = MakeBrush(theme.Divider);
                resources["ChatAreaBrush"] = MakeBrush(theme.ChatArea);
                // The SystemColors keys override the default window and text brushes that standard
                // controls fall back to, so those controls follow the theme as well.
                resources[SystemColors.WindowBrushKey] = MakeBrush(theme.AppBackground);
                resources[SystemColors.WindowTextBrushKey] = MakeBrush(theme.TextPrimary);
                resources[SystemColors.ControlTextBrushKey] = MakeBrush(theme.TextPrimary);
                resources["SentBubbleBrush"] = MakeBrush(theme.SentBubble);
                // Same value as SentBubbleBrush, kept for XAML that still uses the older key.
                resources["SentBubbleTintBrush"] = MakeBrush(theme.SentBubble);
                resources["SentBubbleTextBrush"] = MakeBrush(theme.SentText);
                resources["SentBubbleMetaBrush"] = MakeBrush(theme.SentMeta);
                resources["ReceivedBubbleBrush"] = MakeBrush(theme.ReceivedBubble);
                resources["ReceivedBubbleTextBrush"] = MakeBrush(theme.ReceivedText);
                resources["ReceivedBubbleMetaBrush"] = MakeBrush(theme.ReceivedMeta);

                // MaterialDesignThemes brushes are resolved against its own theme, not this
                // project's resource dictionaries, so chrome accent follows the same change.
                try
                {
                    // A failure here is logged and skipped, so the resource brushes set above stay
                    // applied and _current is still updated.
                    var paletteHelper = new PaletteHelper();
                    var materialTheme = paletteHelper.GetTheme();
                    materialTheme.SetBaseTheme(theme.IsDark ? BaseTheme.Dark : BaseTheme.Light);
                    materialTheme.SetPrimaryColor(ToMediaColor(theme.Primary));
                    materialTheme.Background = ToMediaColor(theme.AppBackground);
                    materialTheme.Foreground = ToMediaColor(theme.TextPrimary);
                    materialTheme.ForegroundLight = ToMediaColor(theme.TextSecondary);
                    paletteHelper.SetTheme(materialTheme);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "Could not update the Material Design base theme for {Theme}", theme.Id);
                }

                // _current changes only after every brush is assigned; with persist false the
                // theme is shown and kept for this run only, and the next start reads the
                // previously saved id.
                _current = theme;
                if (persist) WpfPreferences.Set(ThemePreferenceKey, theme.Id);
                ThemeApplied?.Invoke(theme);
            });
        }

        /// <summary>
        /// Parses through the WPF ColorConverter, which accepts forms such as #RRGGBB, #AARRGGBB
        /// and named colours, and throws on text it cannot parse.
        /// </summary>
        internal static Color ToMediaColor(string hex) => (Color)ColorConverter.ConvertFromString(hex);

        /// <summary>
        /// Freezing makes the brush immutable and usable from any thread.
        /// </summary>
        internal static SolidColorBrush MakeBrush(string hex)
        {
            var brush = new SolidColorBrush(ToMediaColor(hex));
            brush.Freeze();
            return brush;
        }
    }
}
