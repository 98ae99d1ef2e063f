/*
 * Picks a pale background brush for a sender name by hashing it into a fixed eight-color palette;
 * null, non-string or empty input gets the first palette color.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace GarvaRio.WPF.Converters;

public class SenderToColorConverter : IValueConverter
{
    private static readonly string[] ColorPalette =
    {
        "#E3F2FD", // Light Blue
        "#F3E5F5", // Light Purple
        "#E8F5E8", // Light Green
        "#FFF3E0", // Light Orange
        "#FCE4EC", // Light Pink
        "#E0F2F1", // Light Teal
        "#FFF8E1", // Light Yellow
        "#EFEBE9"  // Light Brown
    };

    private static SolidColorBrush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Brushes are built and frozen once, so every binding shares the same immutable instances.
    /// </summary>
    private static readonly SolidColorBrush[] Brushes = Array.ConvertAll(ColorPalette, Frozen);
    private static readonly SolidColorBrush Default = Brushes[0];

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string sender && !string.IsNullOrEmpty(sender))
        {
            var hash = Math.Abs(sender.GetHashCode());
            // The non-negative hash modulo 8 gives an index from 0 to 7; for example, a hash of 19
            // selects index 3.
            var index = hash % Brushes.Length;
            return Brushes[index];
        }

        return Default;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
