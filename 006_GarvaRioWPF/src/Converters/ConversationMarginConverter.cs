using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GarvaRio.WPF.Converters;

/// <summary>
/// Keeps the conversation header (avatar, title, search, connector bar) below the two
/// floating top bars while a conversation is open, and reserves the optional bottom bar
/// (attachment chip / reply quote) height in the list bottom margin.
/// Values: [0] IsConversationOpen, [1] bottom bar ActualHeight, [2] bottom bar Visible.
/// </summary>
public class ConversationMarginConverter : IMultiValueConverter
{
    /// <summary>
    /// The height reserved for the two floating top bars while a conversation is open.
    /// </summary>
    public const double PinnedBarSpace = 70;
    public const double BarGap = 8;

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var open = values.Length > 0 && values[0] is true;
        // ActualHeight can be NaN before layout. It is treated as 0, so no bottom space is
        // reserved.
        var barHeight = values.Length > 1 && values[1] is double h && !double.IsNaN(h) ? h : 0.0;
        var barVisible = values.Length > 2 && values[2] is true;

        // Example: open, bar visible, 42 high gives a Thickness of 0,70,0,50.
        return new Thickness(0, open ? PinnedBarSpace : 0, 0,
            barVisible && barHeight > 0 ? barHeight + BarGap : 0);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
