// Stand-in for MaterialDesignThemes.Wpf.PaletteHelper (package MaterialDesignThemes, not served here):
// reads the Material brushes of the application's resources into a Theme and writes a Theme back.
using System.Windows;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

/// <summary>Gets and sets the Material colours (PrimaryHueMid*, MaterialDesignPaper/Body/BodyLight brushes).</summary>
public class PaletteHelper
{
    private const string PrimaryKey = "PrimaryHueMidBrush";
    private const string PrimaryForegroundKey = "PrimaryHueMidForegroundBrush";
    private const string PaperKey = "MaterialDesignPaper";
    private const string BodyKey = "MaterialDesignBody";
    private const string BodyLightKey = "MaterialDesignBodyLight";

    public Theme GetTheme()
    {
        var resources = Resources();
        return new Theme
        {
            PrimaryMid = ColorOf(resources, PrimaryKey),
            PrimaryMidForeground = ColorOf(resources, PrimaryForegroundKey),
            Background = ColorOf(resources, PaperKey),
            Foreground = ColorOf(resources, BodyKey),
            ForegroundLight = ColorOf(resources, BodyLightKey)
        };
    }

    /// <summary>
    /// Writes only these five brushes; the package's SetTheme also replaces the light and dark
    /// primary brushes and the secondary brushes.
    /// </summary>
    public void SetTheme(Theme theme)
    {
        var resources = Resources();
        resources[PrimaryKey] = Frozen(theme.PrimaryMid);
        resources[PrimaryForegroundKey] = Frozen(theme.PrimaryMidForeground);
        resources[PaperKey] = Frozen(theme.Background);
        resources[BodyKey] = Frozen(theme.Foreground);
        resources[BodyLightKey] = Frozen(theme.ForegroundLight);
    }

    private static ResourceDictionary Resources() =>
        Application.Current?.Resources ?? throw new InvalidOperationException("There is no application to theme.");

    private static Color ColorOf(ResourceDictionary resources, string key) =>
        resources[key] is SolidColorBrush brush ? brush.Color : Colors.Transparent;

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
