/*
 * Negates a bool in both directions, so it also works in two-way bindings; a value that is not a
 * bool passes through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GarvaRio.WPF.Converters;

public class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not bool boolValue) return value;
        return !boolValue;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not bool boolValue) return value;
        return !boolValue;
    }
}
