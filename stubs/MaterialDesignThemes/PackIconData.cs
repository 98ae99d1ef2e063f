// Stand-in for the icon data of MaterialDesignThemes (package not served here): plain path data on a
// 24x24 grid, drawn for this stand-in, for exactly the PackIconKind values the app uses.
namespace MaterialDesignThemes.Wpf;

/// <summary>Path markup (24x24) of each <see cref="PackIconKind"/>.</summary>
internal static class PackIconData
{
    private const string Ring = "M12,2A10,10 0 1,0 12,22A10,10 0 1,0 12,2Z M12,4A8,8 0 1,1 12,20A8,8 0 1,1 12,4Z ";
    private const string CalendarFrame =
        "M5,4H19A2,2 0 0,1 21,6V20A2,2 0 0,1 19,22H5A2,2 0 0,1 3,20V6A2,2 0 0,1 5,4Z M5,9V20H19V9Z M7,2H9V4H7Z M15,2H17V4H15Z ";

    internal static readonly IReadOnlyDictionary<PackIconKind, string> Paths = new Dictionary<PackIconKind, string>
    {
        [PackIconKind.Check] = "M9,16.2L4.8,12L3.4,13.4L9,19L21,7L19.6,5.6Z",
        [PackIconKind.AlertCircleOutline] = "F0 " + Ring + "M11,7H13V13H11Z M11,15H13V17H11Z",
        [PackIconKind.InformationOutline] = "F0 " + Ring + "M11,11H13V17H11Z M11,7H13V9H11Z",
        [PackIconKind.Poll] = "M3,19H21V21H3Z M5,10H8V17H5Z M10.5,5H13.5V17H10.5Z M16,13H19V17H16Z",
        [PackIconKind.Calendar] = "F0 " + CalendarFrame + "M7,11H12V16H7Z",
        [PackIconKind.CalendarStar] = "F0 " + CalendarFrame +
            "M12,10.5L13.2,13.1L16,13.4L13.9,15.3L14.5,18.1L12,16.7L9.5,18.1L10.1,15.3L8,13.4L10.8,13.1Z",
        [PackIconKind.CalendarPlus] = "F0 " + CalendarFrame + "M11,11H13V14H16V16H13V19H11V16H8V14H11Z",
        [PackIconKind.History] =
            "F0 M13,3A9,9 0 1,1 4.6,15.2L6.5,14.5A7,7 0 1,0 6,11H9L5,15L1,11H4A9,9 0 0,1 13,3Z M12,8H13.5V12.2L17,14.3L16.2,15.5L12,13Z",
        [PackIconKind.Pound] =
            "F0 M10,3L9,8H5V10H8.6L7.8,14H4V16H7.4L6.4,21H8.4L9.4,16H13.4L12.4,21H14.4L15.4,16H19V14H15.8L16.6,10H20V8H17L18,3H16L15,8H11L12,3Z M10.6,10H14.6L13.8,14H9.8Z",
        [PackIconKind.Cog] =
            "F0 M19.8,10.3 L22.4,10.6 L22.4,13.4 L19.8,13.7 L18.8,16.3 L20.3,18.4 L18.4,20.3 L16.3,18.8 L13.7,19.8 L13.4,22.4 L10.6,22.4 L10.3,19.8 L7.7,18.8 L5.6,20.3 L3.7,18.4 L5.2,16.3 L4.2,13.7 L1.6,13.4 L1.6,10.6 L4.2,10.3 L5.2,7.7 L3.7,5.6 L5.6,3.7 L7.7,5.2 L10.3,4.2 L10.6,1.6 L13.4,1.6 L13.7,4.2 L16.3,5.2 L18.4,3.7 L20.3,5.6 L18.8,7.7Z M9,12A3,3 0 1,0 15,12A3,3 0 1,0 9,12Z",
        [PackIconKind.Palette] =
            "F0 M12,2A10,10 0 1,0 12,22C13,22 13.5,21.3 13.5,20.5C13.5,19.5 12.8,19 12.8,18C12.8,17 13.5,16.5 14.5,16.5H16A6,6 0 0,0 22,10.5C22,5.8 17.5,2 12,2Z " +
            "M5,11.5A1.5,1.5 0 1,0 8,11.5A1.5,1.5 0 1,0 5,11.5Z M8,7.5A1.5,1.5 0 1,0 11,7.5A1.5,1.5 0 1,0 8,7.5Z " +
            "M13,7.5A1.5,1.5 0 1,0 16,7.5A1.5,1.5 0 1,0 13,7.5Z M16,11.5A1.5,1.5 0 1,0 19,11.5A1.5,1.5 0 1,0 16,11.5Z",
        [PackIconKind.BookmarkOutline] = "F0 M7,3H17A2,2 0 0,1 19,5V21L12,18L5,21V5A2,2 0 0,1 7,3Z M7,5V18L12,15.8L17,18V5Z",
        [PackIconKind.Magnify] =
            "F1 M9.5,3A6.5,6.5 0 1,1 9.5,16A6.5,6.5 0 1,1 9.5,3Z M9.5,5A4.5,4.5 0 1,0 9.5,14A4.5,4.5 0 1,0 9.5,5Z M13.6,12.2L20.5,19.1L19.1,20.5L12.2,13.6Z",
        [PackIconKind.BellOff] =
            "F1 M12,22A2,2 0 0,0 14,20H10A2,2 0 0,0 12,22Z M18,16V11C18,7.9 16.4,5.4 13.5,4.7V4A1.5,1.5 0 0,0 10.5,4V4.7C7.6,5.4 6,7.9 6,11V16L4,18V19H20V18Z M3.3,2.9L21.1,20.7L19.7,22.1L1.9,4.3Z",
        [PackIconKind.FormatColorText] = "F0 M10.6,3H13.4L19,17H16.7L15.5,13.8H8.5L7.3,17H5Z M9.3,11.8H14.7L12,4.7Z M3,19H21V23H3Z",
        [PackIconKind.FormatColorHighlight] =
            "M16.6,2.3L21.7,7.4L12.4,16.7L7.3,11.6Z M6.6,12.3L11.7,17.4L10,19.1H5.3L4.1,17.9V14.8Z M3,20H21V23H3Z",
        [PackIconKind.Plus] = "M19,13H13V19H11V13H5V11H11V5H13V11H19Z",
        [PackIconKind.At] =
            "F0 M12,2A10,10 0 1,0 17,20.7L16,19A8,8 0 1,1 20,12V13A1.5,1.5 0 0,1 17,13V12A5,5 0 1,0 15.5,15.5A3.5,3.5 0 0,0 22,13V12A10,10 0 0,0 12,2Z M12,9A3,3 0 1,1 12,15A3,3 0 1,1 12,9Z",
        [PackIconKind.EmoticonOutline] = "F0 " + Ring +
            "M7.5,9.5A1.5,1.5 0 1,0 10.5,9.5A1.5,1.5 0 1,0 7.5,9.5Z M13.5,9.5A1.5,1.5 0 1,0 16.5,9.5A1.5,1.5 0 1,0 13.5,9.5Z M7,14H17A5,5 0 0,1 7,14Z",
        [PackIconKind.AccountPlus] =
            "M15,12A4,4 0 1,0 15,4A4,4 0 1,0 15,12Z M15,14C12.3,14 7,15.3 7,18V20H23V18C23,15.3 17.7,14 15,14Z M6,10V7H4V10H1V12H4V15H6V12H9V10Z",
    };
}
