/*
 * Shows an element only when the bound MessageType equals the type given as converter parameter,
 * either as a string from XAML or as an enum value; every other case collapses it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Telnotor.Common.enums;

namespace GarvaRio.WPF.Converters;

public class MessageTypeToVisibilityConverter : IValueConverter
{
    public static MessageTypeToVisibilityConverter Instance { get; } = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Enum.TryParse matches names case-sensitively and also accepts numeric strings, so "2" is
        // compared with enum value 2; a string that fails to parse falls through to Collapsed.
        if (value is MessageType messageType)
        {
            // If parameter is a string (from XAML), parse it
            if (parameter is string paramString && Enum.TryParse(paramString, out MessageType parsedType))
            {
                return messageType == parsedType ? Visibility.Visible : Visibility.Collapsed;
            }

            // If parameter is already a MessageType
            if (parameter is MessageType targetTypeEnum)
            {
                return messageType == targetTypeEnum ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
