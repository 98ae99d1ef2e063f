using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// Resolves the application's current theme resources for controls that are built in code.
/// </summary>
public static class ThemeExtensions
{
    /// <summary>Resolves a <see cref="IBrush"/> theme resource by key, falling back to gray.</summary>
    public static IBrush Brush(string resourceKey)
    {
        // The resource is resolved once for the current variant, so the returned brush does not
        // follow a later theme switch.
        if (Application.Current?.TryGetResource(resourceKey, Application.Current.ActualThemeVariant, out object? value) == true
            && value is IBrush brush)
        {
            return brush;
        }
        // Gray is returned whenever there is no application, no matching key, or the resource is
        // not a brush.
        return Brushes.Gray;
    }

    /// <summary>Applies a control theme by resource key, resolved for the active theme variant.</summary>
    public static T WithControlTheme<T>(this T control, string themeKey) where T : Control
    {
        // If the key is missing or is not a ControlTheme, the control keeps its existing theme and
        // is returned unchanged.
        if (Application.Current?.TryGetResource(themeKey, Application.Current.ActualThemeVariant, out object? value) == true
            && value is ControlTheme theme)
        {
            control.Theme = theme;
        }
        return control;
    }

    /// <summary>
    /// Binds <paramref name="property"/> to a resource by key that re-resolves
    /// whenever the theme variant changes.
    /// </summary>
    public static T Themed<T>(this T control, AvaloniaProperty property, string resourceKey) where T : Control
    {
        // This binding follows the control's resource lookup, so the value updates when the theme
        // variant or the resource changes, unlike a one-time lookup with Brush.
        control.Bind(property, control.GetResourceObservable(resourceKey));
        return control;
    }
}
