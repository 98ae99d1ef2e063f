/*
 * Supplies user-status colours and labels and a set of Avalonia value converters for bindings.
 * Each converter is a static FuncValueConverter wrapping a lambda, created once and holding no
 * state. Several pass message text through RtfPlainText before testing or showing it. The two date
 * converters treat their input as UTC and format it in local time with the current culture.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Telnotor.Common.enums;
using Material.Icons;
using GarvaRio.Core.Services;
using GarvaRio.Core.Theming;

namespace GarvaRio.Desktop.Views;

public static class Conv
{
    /// <summary>
    /// Allocates a new brush on each call. BeRightBack and OnAcall share the amber colour, and any
    /// status not listed gets grey.
    /// </summary>
    public static IBrush StatusColour(UserStatus s) => new SolidColorBrush(Color.Parse(s switch
    {
        UserStatus.Online      => "#34A853",
        UserStatus.Busy           => "#E53935",
        UserStatus.DoNotDisturb   => "#C62828",
        UserStatus.BeRightBack or
        UserStatus.OnAcall        => "#FBBC05",
        _                         => "#BDBDBD",
    }));

    /// <summary>
    /// Statuses not listed fall back to the enum member name, so Busy shows as "Busy".
    /// </summary>
    public static string StatusName(UserStatus s) => s switch
    {
        UserStatus.Online     => "Available",
        UserStatus.DoNotDisturb  => "Do Not Disturb",
        UserStatus.BeRightBack   => "Be Right Back",
        UserStatus.AppearOffline => "Appear Offline",
        _                        => s.ToString(),
    };

    public static readonly IValueConverter PlainText =
        new FuncValueConverter<string?, string>(RtfPlainText.ToPlainText);

    /// <summary>
    /// The whitespace check above ensures parts always has at least one entry. For example, "Ada
    /// Lovelace" gives "AL", "Mary Ann Smith" gives "MS" (first and last words), and "ada" gives
    /// "A". Only spaces separate words, so tabs stay inside a word.
    /// </summary>
    public static readonly IValueConverter Initials = new FuncValueConverter<string?, string>(name =>
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length != 1
            ? (parts[0][..1] + parts[^1][..1]).ToUpperInvariant()
            : parts[0][..1].ToUpperInvariant();
    });

    public static readonly IValueConverter StatusBrush =
        new FuncValueConverter<UserStatus, IBrush>(StatusColour);

    public static readonly IValueConverter StatusText =
        new FuncValueConverter<UserStatus, string>(StatusName);

    /// <summary>True → right-aligned (my message), false → left (theirs).</summary>
    public static readonly IValueConverter MineAlignment =
        new FuncValueConverter<bool, HorizontalAlignment>(mine =>
            mine ? HorizontalAlignment.Right : HorizontalAlignment.Left);

    public static readonly IValueConverter BubbleBrush =
        new FuncValueConverter<bool, IBrush>(mine => new SolidColorBrush(Color.Parse(mine ? "#1565C0" : "#F1F3F4")));

    public static readonly IValueConverter BubbleText =
        new FuncValueConverter<bool, IBrush>(mine => mine ? Brushes.White : new SolidColorBrush(Color.Parse("#202124")));

    /// <summary>
    /// Tests the text after RtfPlainText conversion, not the raw string, so raw input that converts
    /// to blank text counts as having no text.
    /// </summary>
    public static readonly IValueConverter HasText =
        new FuncValueConverter<string?, bool>(s =>
            !string.IsNullOrWhiteSpace(RtfPlainText.ToPlainText(s)));
    /// <summary>
    /// Falls back to a fixed label whenever the converted preview is null, empty or whitespace.
    /// </summary>
    public static readonly IValueConverter ReplyPreview =
        new FuncValueConverter<string?, string>(preview =>
        {
            var plain = RtfPlainText.ToPlainText(preview);
            return string.IsNullOrWhiteSpace(plain) ? "Original message" : plain;
        });
    /// <summary>
    /// Collapsed gives a fixed 160. Otherwise PositiveInfinity leaves the height unbounded.
    /// </summary>
    public static readonly IValueConverter CollapsedHeight =
        new FuncValueConverter<bool, double>(collapsed => collapsed ? 160 : double.PositiveInfinity);

    // ---- Read receipts ----
    public static readonly IValueConverter ReadTicks =
        new FuncValueConverter<bool, string>(read => read ? "✓✓" : "✓");
    /// <summary>
    /// The unread colour is looked up from the theme resources on every conversion, while the read
    /// colour is fixed.
    /// </summary>
    public static readonly IValueConverter ReadTickBrush =
        new FuncValueConverter<bool, IBrush>(read =>
            read ? new SolidColorBrush(Color.Parse("#81D4FA")) : ThemeExtensions.Brush("SentBubbleMetaBrush"));
    public static readonly IValueConverter ReadTickTip =
        new FuncValueConverter<bool, string>(read => read ? "Seen" : "Sent");

    // ---- Conversation-list unread badge ----
    public static readonly IValueConverter UnreadBadge =
        new FuncValueConverter<bool, IBrush>(muted => new SolidColorBrush(Color.Parse(muted ? "#7D8794" : "#FF7A1A")));

    // ---- Avatars: initials on a stable per-person colour ----
    public static readonly IValueConverter AvatarBrush =
        new FuncValueConverter<string?, IBrush>(name => new SolidColorBrush(Color.Parse(AvatarPalette.ColorFor(name))));

    // ---- Notification mute + voice/video playback ----
    public static readonly IValueConverter BellIcon =
        new FuncValueConverter<bool, MaterialIconKind>(muted =>
            muted ? MaterialIconKind.BellOffOutline : MaterialIconKind.BellOutline);
    public static readonly IValueConverter MuteTip =
        new FuncValueConverter<bool, string>(muted => muted ? "Muted — click to unmute" : "Mute notifications");
    public static readonly IValueConverter PlayPauseIcon =
        new FuncValueConverter<bool, MaterialIconKind>(playing =>
            playing ? MaterialIconKind.Pause : MaterialIconKind.Play);
    /// <summary>Music icon for audio, video-file icon otherwise.</summary>
    public static readonly IValueConverter AttachmentIcon =
        new FuncValueConverter<bool, MaterialIconKind>(audio =>
            audio ? MaterialIconKind.MusicNote : MaterialIconKind.FileVideo);
    /// <summary>True when the given path is an existing local file (null path → false).</summary>
    public static readonly IValueConverter LocalFileExists =
        new FuncValueConverter<string?, bool>(p => !string.IsNullOrEmpty(p) && System.IO.File.Exists(p));
    /// <summary>Bitmap decoded from a local path, or null when missing/unreadable.</summary>
    public static readonly IValueConverter LocalBitmap =
        new FuncValueConverter<string?, Bitmap?>(p =>
        {
            // Decodes a new Bitmap on every conversion. Any exception while reading or decoding
            // yields null, so a damaged file shows no image instead of throwing inside the
            // binding.
            try { return !string.IsNullOrEmpty(p) && System.IO.File.Exists(p) ? new Bitmap(p) : null; }
            catch { return null; }
        });

    /// <summary>
    /// For counts: 0 and negatives give false.
    /// </summary>
    public static readonly IValueConverter Positive =
        new FuncValueConverter<int, bool>(n => n > 0);
    /// <summary>
    /// True from 2 upward, so a count of exactly 1 gives false.
    /// </summary>
    public static readonly IValueConverter MoreThanOne =
        new FuncValueConverter<int, bool>(n => n > 1);

    /// <summary>
    /// UTC <see cref="DateTime"/> → local date and time ("Mon 1 Jun, 13:12").
    /// </summary>
    public static readonly IValueConverter LocalDateTime =
        new FuncValueConverter<DateTime?, string>(utc =>
        {
            if (utc is null) return string.Empty;
            // SpecifyKind marks the value as UTC, so ToLocalTime converts it even when its Kind
            // was Local.
            var local = DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc).ToLocalTime();
            return local.ToString("ddd d MMM, HH:mm", CultureInfo.CurrentCulture);
        });

    /// <summary>UTC <see cref="DateTime"/> → local clock time only ("13:12") when it is today, otherwise "01 Jun".</summary>
    public static readonly IValueConverter LocalTime =
        new FuncValueConverter<DateTime?, string>(utc =>
        {
            if (utc is null) return string.Empty;
            var local = DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc).ToLocalTime();
            // The day is compared after conversion to local time. A UTC timestamp from late the
            // previous day can therefore count as today and show only the clock time.
            return local.Date == DateTime.Today
                ? local.ToString("HH:mm", CultureInfo.CurrentCulture)
                : local.ToString("dd MMM", CultureInfo.CurrentCulture);
        });
}
