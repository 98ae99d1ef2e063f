namespace GarvaRio.Core.Theming;

/// <summary>
/// One complete chat theme: surface colours plus the sent/received bubble
/// colours. A theme is a flat, data-only record of hex strings (#RRGGBB) so
/// the hosts can push it into their resource dictionary without this assembly
/// referencing any UI type.
/// </summary>
public sealed record ChatTheme(
    string Id,
    string DisplayName,
    bool IsDark,
    string Primary,
    string PrimaryHover,
    string PrimaryPressed,
    string OnPrimary,
    string TextPrimary,
    string TextSecondary,
    string TextMuted,
    string TextDisabled,
    string AppBackground,
    string Header,
    string Sidebar,
    string Surface,
    string SearchBox,
    string Hover,
    string Selected,
    string ControlBorder,
    string Divider,
    string ChatArea,
    string SentBubble,
    string SentText,
    string SentMeta,
    string ReceivedBubble,
    string ReceivedText,
    string ReceivedMeta);
