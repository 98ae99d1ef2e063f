using System;
using System.Globalization;
using System.Windows.Data;

namespace GarvaRio.WPF.Converters;

public class InitialConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string name || string.IsNullOrWhiteSpace(name))
            return "?";

        // Use the first letter, so a quoted label does not show a bare quote as its initial.
        var firstLetter = name.FirstOrDefault(char.IsLetter);
        // Example: "\"bob\"" gives "B". Current-culture ToUpper applies.
        if (firstLetter != default) return firstLetter.ToString().ToUpper();

        // Only reached when the name has no letter at all, such as "'42", which gives "4".
        var trimmed = name.TrimStart('"', '\'', ' ');
        return trimmed.Length > 0 ? trimmed[0].ToString().ToUpper() : "?";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
