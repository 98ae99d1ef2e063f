// Stand-in for MaterialDesignThemes.Wpf.ThemeExtensions (package MaterialDesignThemes, not served here):
// set a Theme's base (light/dark surface and text colours) and its primary colour.
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

/// <summary>Changes to a <see cref="Theme"/> before <see cref="PaletteHelper.SetTheme"/> applies it.</summary>
public static class ThemeExtensions
{
    public static void SetBaseTheme(this Theme theme, BaseTheme baseTheme)
    {
        var dark = baseTheme == BaseTheme.Dark;
        theme.Background = dark ? Color.FromRgb(0x30, 0x30, 0x30) : Color.FromRgb(0xFA, 0xFA, 0xFA);
        theme.Foreground = dark ? Colors.White : Color.FromArgb(0xDD, 0, 0, 0);
        theme.ForegroundLight = dark ? Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x89, 0, 0, 0);
    }

    public static void SetPrimaryColor(this Theme theme, Color color)
    {
        theme.PrimaryMid = color;
        // Light text on a dark primary, dark text on a light one.
        var luminance = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255;
        theme.PrimaryMidForeground = luminance > 0.6 ? Color.FromArgb(0xDD, 0, 0, 0) : Colors.White;
    }
}
