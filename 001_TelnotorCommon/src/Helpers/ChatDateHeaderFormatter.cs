using System;

namespace Telnotor.Common.Helpers;

/// <summary>
/// Converts UTC timestamps to localized date headers used as
/// message boundary markers.
/// </summary>
public static class ChatDateHeaderFormatter
{
    /// <summary>
    /// The timestamp is treated as UTC whatever its Kind, then compared by local calendar day.
    /// </summary>
    public static string Format(DateTime utcTimestamp)
    {
        DateTime localDate = DateTime.SpecifyKind(utcTimestamp, DateTimeKind.Utc).ToLocalTime().Date;

        // Future dates give negative days and fall to the full date, as do days 7 and later.
        var diffDays = (DateTime.Now.Date - localDate).Days;
        return diffDays switch
        {
            0 => "Today",
            1 => "Yesterday",
            > 1 and < 7 => localDate.ToString("dddd"),
            _ => localDate.ToString("MMMM d, yyyy")
        };
    }
}
