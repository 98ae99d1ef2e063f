// Contrast-safe per-sender name color. The base color comes from AvatarColorConverter; when it
// lands too close to the theme's chat area background, it is blended step by step toward white
// (dark backgrounds) or black (light backgrounds) until it reaches the minimum contrast.
namespace GarvaRio.WPF.Converters;

using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using GarvaRio.Core.Theming;

public class SenderNameColorConverter : IMultiValueConverter
{
    private static readonly AvatarColorConverter Avatar = new();
    private const double MinimumContrast = 3.5;

    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Uses the avatar palette so a sender's name matches their avatar color.
        if (Avatar.Convert(values.Length > 0 ? values[0] : null, targetType, parameter, culture)
            is not SolidColorBrush baseBrush)
            return DependencyProperty.UnsetValue;

        // If no chat area brush is found, or it is not a solid color, the contrast check is
        // skipped and the base color is used.
        if (Application.Current?.Resources["ChatAreaBrush"] is not SolidColorBrush area)
            return baseBrush;

        var areaHex = Hex(area.Color);
        var baseColor = baseBrush.Color;
        if (ChatThemes.Contrast(Hex(baseColor), areaHex) >= MinimumContrast)
            return baseBrush;

        // Dark backgrounds (luminance below 0.4) blend toward white, light ones toward black.
        var target = ChatThemes.Luminance(areaHex) < 0.4 ? Colors.White : Colors.Black;
        // Tries 10% steps and returns the first blend that passes. Example: weight 0.3 on R 63
        // toward 255 gives 63+57.6, truncated to 120.
        for (var step = 1; step <= 10; step++)
        {
            var blended = Blend(baseColor, target, step / 10.0);
            if (ChatThemes.Contrast(Hex(blended), areaHex) >= MinimumContrast)
            {
                var brush = new SolidColorBrush(blended);
                brush.Freeze();
                return brush;
            }
        }

        // A full blend at step 10 already equals the target color, so this is only reached when
        // even pure white or black misses 3.5. Unlike the blends, this brush is not frozen.
        return new SolidColorBrush(target);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    private static Color Blend(Color from, Color to, double weight) => Color.FromRgb(
        (byte)(from.R + ((to.R - from.R) * weight)),
        (byte)(from.G + ((to.G - from.G) * weight)),
        (byte)(from.B + ((to.B - from.B) * weight)));
}
