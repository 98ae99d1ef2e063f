// Stand-in for Material.Avalonia's Material.Styles.Themes.Base.BaseThemeMode (the package is not served here).
namespace Material.Styles.Themes.Base;

/// <summary>The light or dark base palette of <see cref="MaterialTheme"/>; Inherit follows the application's variant.</summary>
public enum BaseThemeMode
{
    Inherit,
    Light,
    Dark,
}
