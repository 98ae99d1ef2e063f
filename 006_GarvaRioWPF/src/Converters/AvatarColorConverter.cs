namespace GarvaRio.WPF.Converters;

using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

/// <summary>
/// Picks a deterministic avatar color from a string name (sender name, conversation name).
/// Stable across sessions — the same name always gets the same color (FNV-1a hash, not GetHashCode).
/// </summary>
public class AvatarColorConverter : IValueConverter
{
    private static readonly string[] AvatarColors =
    [
        "#3F6FA6", "#B0506A", "#2E8B84", "#C0673A", "#6F5AA8", "#3E8FB0",
        "#4F8F4F", "#B8862B", "#4A5FA5", "#2F94A6", "#7A9A3E", "#7B5E50",
    ];

    private static SolidColorBrush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// FNV-1a over UTF-16 chars. .NET randomises String.GetHashCode per process, so it must never
    /// drive visible state like a color.
    /// </summary>
    internal static int StableIndex(string name, int length)
    {
        // The FNV-1a offset basis is 2166136261 and the prime is 16777619. Unchecked
        // multiplication wraps at 32 bits by design.
        uint hash = 2166136261;
        foreach (char c in name)
            unchecked { hash = (hash ^ c) * 16777619; }
        // The unsigned modulo keeps the index in the range 0 to length-1. A length of 0 would
        // throw.
        return (int)(hash % (uint)length);
    }

    private static readonly SolidColorBrush[] Brushes =
        AvatarColors.Select(Frozen).ToArray();

    private static readonly SolidColorBrush Default = Brushes[0];

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or empty names always get the first palette color.
        if (value is string name && !string.IsNullOrEmpty(name))
            return Brushes[StableIndex(name, Brushes.Length)];
        return Default;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
