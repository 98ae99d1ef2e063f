/*
 * Holds five fixed chat themes, lists them in picker order through All, and resolves a theme from
 * a stored id or from two older setting strings. Unknown ids resolve to Default. Luminance
 * converts a #RRGGBB string to WCAG relative luminance, and Contrast compares two such values as a
 * ratio.
 */
namespace GarvaRio.Core.Theming;

/// <summary>
/// The built-in theme registry. Order is the order the picker shows.
/// </summary>
public static class ChatThemes
{
    /// <summary>
    /// Named arguments bind each hex string to its record parameter by name, so reordering
    /// ChatTheme's positional parameters leaves every theme's values in the right slots.
    /// </summary>
    public static readonly ChatTheme Light = new(
        Id: "Light", DisplayName: "Light", IsDark: false,
        Primary: "#2B6CB0", PrimaryHover: "#245A93", PrimaryPressed: "#1E4C7D",
        OnPrimary: "#FFFFFF", TextPrimary: "#1F2933", TextSecondary: "#52606D",
        TextMuted: "#7B8794", TextDisabled: "#A6B0BB",
        AppBackground: "#FFFFFF", Header: "#FFFFFF", Sidebar: "#F5F7FA",
        Surface: "#FFFFFF", SearchBox: "#EEF1F5", Hover: "#EBEFF4",
        Selected: "#E1EAF5", ControlBorder: "#CBD2D9", Divider: "#E4E7EB",
        ChatArea: "#EDF0F4", SentBubble: "#3D6CA6", SentText: "#FFFFFF",
        SentMeta: "#D3E0F0", ReceivedBubble: "#FFFFFF", ReceivedText: "#1F2933",
        ReceivedMeta: "#66727F");

    public static readonly ChatTheme Dark = new(
        Id: "Dark", DisplayName: "Dark", IsDark: true,
        Primary: "#6CA6E8", PrimaryHover: "#86B8F0", PrimaryPressed: "#5592D6",
        OnPrimary: "#0F1720", TextPrimary: "#E4E8EE", TextSecondary: "#A0AAB8",
        TextMuted: "#7D8794", TextDisabled: "#59626E",
        AppBackground: "#15181D", Header: "#1B1F26", Sidebar: "#1A1E24",
        Surface: "#21262E", SearchBox: "#262C35", Hover: "#262C35",
        Selected: "#2A3B52", ControlBorder: "#3A424D", Divider: "#2A3038",
        ChatArea: "#101317", SentBubble: "#2563C4", SentText: "#FFFFFF",
        SentMeta: "#D5E3F7", ReceivedBubble: "#21262E", ReceivedText: "#E4E8EE",
        ReceivedMeta: "#9AA4B2");

    public static readonly ChatTheme Ocean = new(
        Id: "Ocean", DisplayName: "Ocean", IsDark: true,
        Primary: "#2A78B0", PrimaryHover: "#216596", PrimaryPressed: "#1B5580",
        OnPrimary: "#FFFFFF", TextPrimary: "#E2EAF2", TextSecondary: "#98ACC0",
        TextMuted: "#7C90A4", TextDisabled: "#566A7E",
        AppBackground: "#0C1824", Header: "#10202F", Sidebar: "#0F1D2B",
        Surface: "#152A3D", SearchBox: "#1A3247", Hover: "#1A3247",
        Selected: "#1F4466", ControlBorder: "#2D4A63", Divider: "#1D3448",
        ChatArea: "#0A1520", SentBubble: "#1F5F8F", SentText: "#FFFFFF",
        SentMeta: "#BFD8EC", ReceivedBubble: "#152A3D", ReceivedText: "#E2EAF2",
        ReceivedMeta: "#98ACC0");

    public static readonly ChatTheme Forest = new(
        Id: "Forest", DisplayName: "Forest", IsDark: false,
        Primary: "#2F7D5B", PrimaryHover: "#266649", PrimaryPressed: "#1F5239",
        OnPrimary: "#FFFFFF", TextPrimary: "#1E2B24", TextSecondary: "#4B6355",
        TextMuted: "#6E8578", TextDisabled: "#A3B5AA",
        AppBackground: "#F6F9F6", Header: "#FFFFFF", Sidebar: "#ECF2ED",
        Surface: "#FFFFFF", SearchBox: "#E6EEE8", Hover: "#DFEAE2",
        Selected: "#D3E5D9", ControlBorder: "#C5D6CB", Divider: "#DAE5DD",
        ChatArea: "#E7EEE8", SentBubble: "#3C7A5C", SentText: "#FFFFFF",
        SentMeta: "#D0E6D9", ReceivedBubble: "#FFFFFF", ReceivedText: "#1E2B24",
        ReceivedMeta: "#587062");

    public static readonly ChatTheme Sunset = new(
        Id: "Sunset", DisplayName: "Sunset", IsDark: true,
        Primary: "#AD582A", PrimaryHover: "#964B23", PrimaryPressed: "#7F3F1D",
        OnPrimary: "#FFFFFF", TextPrimary: "#EDE7EA", TextSecondary: "#B3A6AE",
        TextMuted: "#8E8189", TextDisabled: "#665B62",
        AppBackground: "#171316", Header: "#1E181C", Sidebar: "#1C171B",
        Surface: "#262027", SearchBox: "#2D262E", Hover: "#2D262E",
        Selected: "#40293A", ControlBorder: "#443A45", Divider: "#2E2730",
        ChatArea: "#120E11", SentBubble: "#8A4460", SentText: "#FFFFFF",
        SentMeta: "#F0D3DF", ReceivedBubble: "#262027", ReceivedText: "#EDE7EA",
        ReceivedMeta: "#B3A6AE");

    // Order is the order the picker shows.
    public static readonly IReadOnlyList<ChatTheme> All = [Light, Dark, Ocean, Forest, Sunset];

    /// <summary>
    /// ById falls back to this value, but FromLegacy returns Light directly, so changing Default
    /// does not change FromLegacy's last case.
    /// </summary>
    public static ChatTheme Default => Light;

    /// <summary>
    /// The match ignores case, so "dark" resolves to Dark. A null or unrecognised id matches no Id
    /// and yields Default.
    /// </summary>
    public static ChatTheme ById(string id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))
        ?? Default;

    /// <summary>
    /// Maps the two settings the app used to have onto a theme, for a user
    /// whose settings file predates themes. A dark app theme lands on Dark,
    /// an Emerald accent on Forest; everything else on Light.
    /// </summary>
    public static ChatTheme FromLegacy(string accent, string appTheme)
    {
        // Only the Emerald accent carried into a theme: Forest is Emerald-green.
        if (string.Equals(appTheme, "Dark", StringComparison.OrdinalIgnoreCase)) return Dark;
        // The appTheme check runs first, so a Dark app theme with an Emerald accent maps to Dark,
        // not Forest.
        if (string.Equals(accent, "Emerald", StringComparison.OrdinalIgnoreCase)) return Forest;
        // Any other pair, including null or empty strings, maps to Light.
        return Light;
    }

    /// <summary>
    /// WCAG relative luminance of a #RRGGBB colour, 0 (black) .. 1 (white).
    /// </summary>
    public static double Luminance(string hex)
    {
        // Linearises one 0–255 sRGB channel. For example, 128 gives v ≈ 0.502, which is above the
        // threshold, so the result is ((0.502 + 0.055) / 1.055)^2.4 ≈ 0.216.
        static double Channel(int c)
        {
            double v = c / 255.0;
            // Values at or below 0.03928 use the linear segment of the curve, and larger values
            // use the power curve.
            return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }
        // TrimStart removes every leading '#', so "##FFFFFF" parses like "#FFFFFF".
        var h = hex.TrimStart('#');
        // The slices need at least six characters after trimming; a shorter string throws, and so
        // does a non-hex digit. Characters past the sixth are ignored, so an eight-digit value is
        // read only for its first three pairs.
        int r = Convert.ToInt32(h[..2], 16), g = Convert.ToInt32(h[2..4], 16), b = Convert.ToInt32(h[4..6], 16);
        // The weights sum to 1, so pure white gives 1 and pure black gives 0.
        return 0.2126 * Channel(r) + 0.7152 * Channel(g) + 0.0722 * Channel(b);
    }

    /// <summary>WCAG contrast ratio between two #RRGGBB colours, 1 .. 21.</summary>
    public static double Contrast(string foreground, string background)
    {
        double a = Luminance(foreground), b = Luminance(background);
        // The brighter colour goes on top, which keeps the ratio at 1 or above whichever argument
        // is the text colour.
        var (hi, lo) = a >= b ? (a, b) : (b, a);
        // The 0.05 offset keeps the divisor above zero for black. White on black gives (1 + 0.05)
        // / (0 + 0.05) = 21, and equal colours give 1.
        return (hi + 0.05) / (lo + 0.05);
    }
}
