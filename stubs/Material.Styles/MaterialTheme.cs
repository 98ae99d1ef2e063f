// Stand-in for Material.Avalonia's Material.Styles.Themes.MaterialTheme (the package is not served here).
// It hands the control templates on to Avalonia.Themes.Fluent and adds what the app looks up by name:
// the Material palette brushes and the MaterialFlatButton / MaterialOutlineButton control themes.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Material.Colors;
using Material.Styles.Themes.Base;

namespace Material.Styles.Themes;

/// <summary>
/// The application theme: Fluent's templates, Material's palette brushes
/// (<c>MaterialPrimaryMidBrush</c> … <c>MaterialDividerBrush</c>) and the Material button themes.
/// </summary>
public class MaterialTheme : Avalonia.Styling.Styles
{
    private BaseThemeMode _baseTheme = BaseThemeMode.Inherit;
    private PrimaryColor _primaryColor = PrimaryColor.Blue;
    private SecondaryColor _secondaryColor = SecondaryColor.LightBlue;

    public MaterialTheme()
    {
        var fluent = new FluentTheme();
        Add(fluent);
        fluent.TryGetResource(typeof(Button), ThemeVariant.Default, out var button);
        var buttonTheme = button as ControlTheme;

        // A text-only button in the primary colour.
        Resources["MaterialFlatButton"] = new ControlTheme(typeof(Button))
        {
            BasedOn = buttonTheme,
            Setters =
            {
                new Setter(Button.BackgroundProperty, Brushes.Transparent),
                new Setter(Button.BorderThicknessProperty, new Thickness(0)),
                new Setter(Button.ForegroundProperty, new DynamicResourceExtension("MaterialPrimaryMidBrush")),
            },
        };
        // A transparent button outlined in the primary colour.
        Resources["MaterialOutlineButton"] = new ControlTheme(typeof(Button))
        {
            BasedOn = buttonTheme,
            Setters =
            {
                new Setter(Button.BackgroundProperty, Brushes.Transparent),
                new Setter(Button.BorderThicknessProperty, new Thickness(1)),
                new Setter(Button.BorderBrushProperty, new DynamicResourceExtension("MaterialPrimaryMidBrush")),
                new Setter(Button.ForegroundProperty, new DynamicResourceExtension("MaterialPrimaryMidBrush")),
            },
        };
        ApplyPalette();
    }

    /// <summary>Light or dark paper and body colours; Inherit takes the light ones.</summary>
    public BaseThemeMode BaseTheme
    {
        get => _baseTheme;
        set { _baseTheme = value; ApplyPalette(); }
    }

    public PrimaryColor PrimaryColor
    {
        get => _primaryColor;
        set { _primaryColor = value; ApplyPalette(); }
    }

    public SecondaryColor SecondaryColor
    {
        get => _secondaryColor;
        set { _secondaryColor = value; ApplyPalette(); }
    }

    // The Material Design palette: light, mid and dark shades of each colour.
    private static (string Light, string Mid, string Dark) Shades(PrimaryColor color) => color switch
    {
        _ => ("#64B5F6", "#2196F3", "#1976D2"),
    };

    private static string Mid(SecondaryColor color) => color switch
    {
        _ => "#03A9F4",
    };

    private void ApplyPalette()
    {
        static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));
        var dark = _baseTheme == BaseThemeMode.Dark;
        var (light, mid, deep) = Shades(_primaryColor);
        Resources["MaterialPrimaryLightBrush"] = B(light);
        Resources["MaterialPrimaryMidBrush"] = B(mid);
        Resources["MaterialPrimaryDarkBrush"] = B(deep);
        Resources["MaterialPrimaryMidForegroundBrush"] = B("#FFFFFF");
        Resources["MaterialSecondaryMidBrush"] = B(Mid(_secondaryColor));
        Resources["MaterialPaperBrush"] = B(dark ? "#303030" : "#FFFFFF");
        Resources["MaterialBodyBrush"] = B(dark ? "#FFFFFF" : "#DE000000");
        Resources["MaterialBodyLightBrush"] = B(dark ? "#B3FFFFFF" : "#89000000");
        Resources["MaterialDividerBrush"] = B(dark ? "#1FFFFFFF" : "#1F000000");
    }
}
