/*
 * Maps a UserStatus value to one of five shared, frozen SolidColorBrush instances for WPF data
 * binding. Frozen builds each brush once during static initialization, so Convert hands back the
 * same objects on every call instead of allocating. Several statuses share a brush, and any input
 * that is not a UserStatus gets Grey.
 */
using System;
using System.Windows;

namespace GarvaRio.WPF.Converters
{
    public class UserStatusToColorConverter : System.Windows.Data.IValueConverter
    {
        private static readonly System.Windows.Media.SolidColorBrush Green = Frozen(0x34, 0xA8, 0x53);
        private static readonly System.Windows.Media.SolidColorBrush Red = Frozen(0xE5, 0x39, 0x35);
        private static readonly System.Windows.Media.SolidColorBrush DarkRed = Frozen(0xC6, 0x28, 0x28);
        private static readonly System.Windows.Media.SolidColorBrush Amber = Frozen(0xFB, 0xBC, 0x05);
        private static readonly System.Windows.Media.SolidColorBrush Grey = Frozen(0xBD, 0xBD, 0xBD);

        /// <summary>
        /// Freezing makes the brush read-only, which lets one static instance serve any number of
        /// bindings and threads.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Frozen(byte r, byte g, byte b)
        {
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        public object Convert(object? value, Type targetType, object? parameter,
            System.Globalization.CultureInfo? culture)
        {
            // Null and values of any other type return Grey instead of throwing.
            if (value is not Telnotor.Common.enums.UserStatus status)
                return Grey;

            // The discard arm also returns Grey for numeric values with no named member, such as
            // (UserStatus)99.
            return status switch
            {
                Telnotor.Common.enums.UserStatus.Online => Green,
                Telnotor.Common.enums.UserStatus.Busy => Red,
                Telnotor.Common.enums.UserStatus.DoNotDisturb => DarkRed,
                Telnotor.Common.enums.UserStatus.BeRightBack => Amber,
                Telnotor.Common.enums.UserStatus.Away => Amber,
                Telnotor.Common.enums.UserStatus.AppearOffline => Grey,
                Telnotor.Common.enums.UserStatus.Offline => Grey,
                _ => Grey
            };
        }

        /// <summary>
        /// Always throws, so this converter only works in OneWay or OneTime bindings.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter,
            System.Globalization.CultureInfo? culture)
        {
            throw new NotSupportedException();
        }
    }
}
