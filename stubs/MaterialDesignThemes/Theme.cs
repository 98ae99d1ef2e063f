// Stand-in for MaterialDesignThemes.Wpf.Theme (package MaterialDesignThemes, not served here): the colours
// PaletteHelper reads from and writes to the application's resources.
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

/// <summary>The Material colours of the running application.</summary>
public class Theme
{
    public Color PrimaryMid { get; set; }

    public Color PrimaryMidForeground { get; set; }

    public Color Background { get; set; }

    public Color Foreground { get; set; }

    public Color ForegroundLight { get; set; }
}
