/*
 * Turns a UserStatus into its display label for WPF data binding. Null, non-UserStatus input and
 * enum values without a named member all read as "Offline".
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GarvaRio.WPF.Converters
{
    public class UserStatusToTextConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            if (value is not Telnotor.Common.enums.UserStatus status)
                return "Offline";

            // Online is labeled "Available"; the other labels are the member names split into
            // words.
            return status switch
            {
                Telnotor.Common.enums.UserStatus.Online => "Available",
                Telnotor.Common.enums.UserStatus.Busy => "Busy",
                Telnotor.Common.enums.UserStatus.DoNotDisturb => "Do Not Disturb",
                Telnotor.Common.enums.UserStatus.BeRightBack => "Be Right Back",
                Telnotor.Common.enums.UserStatus.Away => "Away",
                Telnotor.Common.enums.UserStatus.AppearOffline => "Appear Offline",
                Telnotor.Common.enums.UserStatus.Offline => "Offline",
                _ => "Offline"
            };
        }

        /// <summary>
        /// Always throws, so this converter only works in one-way bindings.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotSupportedException();
        }
    }
}
