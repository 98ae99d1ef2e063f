// Stand-in for MaterialDesignThemes.Wpf.PackIconKind (package MaterialDesignThemes, not served here):
// only the icon names GarvaRio.WPF uses.
namespace MaterialDesignThemes.Wpf;

/// <summary>The icons a <see cref="PackIcon"/> can draw.</summary>
public enum PackIconKind
{
    Check,
    AlertCircleOutline,
    InformationOutline,
    Poll,
    CalendarStar,
    History,
    Calendar,
    Pound,
    Cog,
    Palette,
    BookmarkOutline,
    Magnify,
    CalendarPlus,
    BellOff,
    FormatColorText,
    FormatColorHighlight,
    Plus,
    At,
    EmoticonOutline,
    AccountPlus
}
