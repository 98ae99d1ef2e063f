// Stand-in for MaterialDesignThemes.Wpf.BaseTheme (package MaterialDesignThemes, not served here).
namespace MaterialDesignThemes.Wpf;

/// <summary>Light or dark base of a <see cref="Theme"/>.</summary>
public enum BaseTheme
{
    Light,
    Dark
}
