/*
 * Maps a bool to a brush: true takes its color from the converter parameter, either a hex string
 * or a Brush, and anything else gets a fixed gray.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace GarvaRio.WPF.Converters;

public class BooleanToBrushConverter : IValueConverter
{
    // Returns the default inactive bubble brush (#5F6368)
    private readonly SolidColorBrush _defaultInactiveBrush = new((Color)ColorConverter.ConvertFromString("#5F6368"));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A hex string parameter yields a new brush on each call, and a string that fails to parse
        // gives black instead of throwing.
        if (value is bool val && val && parameter is string hexColor)
        {
            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hexColor));
            }
            catch
            {
                return Brushes.Black;
            }
        }
        // Allow passing standard brushes directly if desired
        if (value is bool valBool && valBool && parameter is Brush standardBrush)
        {
            return standardBrush;
        }

        return _defaultInactiveBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotImplementedException();
}
