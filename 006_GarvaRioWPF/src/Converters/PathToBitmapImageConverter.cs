using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace GarvaRio.WPF.Converters;

public class PathToBitmapImageConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Returning null leaves the Image blank. A relative path throws in the Uri constructor and
        // ends up in the catch.
        if (value is not string path || string.IsNullOrEmpty(path))
            return null!;

        try
        {
            // DecodePixelWidth 256 keeps the decoded image small. CacheOption OnLoad + Freeze and
            // bypassing the URI cache: the file is read once, not kept locked, and a replaced file
            // is picked up on the next load.
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriCachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.DecodePixelWidth = 256;
            bitmap.EndInit();
            // Freezing lets the image be shared across threads and stops further change tracking.
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null!;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
