/*
 * Turns an HTML fragment into a complete RTF document. Convert splits the input into tags and
 * text, then walks the pieces while tracking the current bold, italic, underline, text color and
 * highlight. ApplyStyles writes only the RTF control words whose value changed. Colors are
 * collected in a list during the walk, and their order gives their color-table index, so the table
 * is written after the body is built. Tags outside the handled cases add nothing, but the text
 * inside them is kept.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace GarvaRio.Core.Formatting;

/// <summary>
/// Converts HTML into RTF.
/// Supports bold, italic, underline, text and highlight colors.
/// </summary>
public static class HtmlToRtfConverter
{
    public static string Convert(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        var colors = new List<string>();
        var rtfContent = new StringBuilder();
        // The capture group makes Split keep each tag as its own element: "a<b>c</b>" gives "a",
        // "<b>", "c", "</b>" and a trailing empty string, which the loop skips.
        var parts = Regex.Split(html, @"(<[^>]+>)");

        bool currentBold = false;
        bool currentItalic = false;
        bool currentUnderline = false;
        string? currentColor = null;
        string? currentHighlight = null;

        // Saves the pending color and highlight in force before each opening span or font, so the
        // matching closing tag can restore the outer ones.
        var styleStack = new Stack<(string? color, string? highlight)>();

        // The pending values hold the colors the open spans ask for, while the current values hold
        // what has already been written. Bold, italic and underline calls pass the pending values
        // too, so any span color stays in force.
        string? pendingColor = null;
        string? pendingHighlight = null;

        foreach (var part in parts)
        {
            if (string.IsNullOrEmpty(part)) continue;

            if (part[0] == '<')
            {
                // Trimming brackets and slashes gives the bare name for "</b>" and "<br/>" alike,
                // so whether a tag is closing is told by its "</" prefix instead.
                var tagParts = part.Trim('<', '>', '/').Split(new[] { ' ' }, 2);
                var tagName = tagParts[0].ToLowerInvariant();
                bool isClosing = part.StartsWith("</", StringComparison.Ordinal);

                switch (tagName)
                {
                    case "strong":
                    case "b":
                        ApplyStyles(rtfContent, !isClosing, currentItalic, currentUnderline, pendingColor, pendingHighlight,
                            ref currentBold, ref currentItalic, ref currentUnderline, ref currentColor, ref currentHighlight, colors);
                        break;
                    case "em":
                    case "i":
                        ApplyStyles(rtfContent, currentBold, !isClosing, currentUnderline, pendingColor, pendingHighlight,
                            ref currentBold, ref currentItalic, ref currentUnderline, ref currentColor, ref currentHighlight, colors);
                        break;
                    case "u":
                        ApplyStyles(rtfContent, currentBold, currentItalic, !isClosing, pendingColor, pendingHighlight,
                            ref currentBold, ref currentItalic, ref currentUnderline, ref currentColor, ref currentHighlight, colors);
                        break;
                    case "span":
                    case "font":
                        if (!isClosing)
                        {
                            styleStack.Push((pendingColor, pendingHighlight));
                            // The lookbehind keeps background-color from matching as a text color,
                            // and accepting '=' also catches a font tag's color attribute.
                            var colorMatch = Regex.Match(part, @"(?<!background-)color\s*[:=]\s*[""']?(#[0-9a-fA-F]{3,6}|rgb\([^)]+\))");
                            var bgMatch = Regex.Match(part, @"background-color:\s*(#[0-9a-fA-F]{3,6}|rgb\([^)]+\))");
                            if (colorMatch.Success) pendingColor = NormalizeColor(colorMatch.Groups[1].Value);
                            if (bgMatch.Success) pendingHighlight = NormalizeColor(bgMatch.Groups[1].Value);
                            ApplyStyles(rtfContent, currentBold, currentItalic, currentUnderline, pendingColor, pendingHighlight,
                                ref currentBold, ref currentItalic, ref currentUnderline, ref currentColor, ref currentHighlight, colors);
                        }
                        else
                        {
                            // A closing span or font with nothing pushed is ignored.
                            if (styleStack.Count > 0)
                            {
                                (pendingColor, pendingHighlight) = styleStack.Pop();
                                ApplyStyles(rtfContent, currentBold, currentItalic, currentUnderline, pendingColor, pendingHighlight,
                                    ref currentBold, ref currentItalic, ref currentUnderline, ref currentColor, ref currentHighlight, colors);
                            }
                        }
                        break;
                    case "div":
                    case "p":
                        // Only a closing div or p ends an RTF paragraph, so an opening one adds no
                        // break.
                        if (isClosing) rtfContent.Append(@"\par ");
                        break;
                    case "br":
                        rtfContent.Append(@"\line ");
                        break;
                }
            }
            else
            {
                // Entities are decoded only in text parts, after splitting, so "&lt;b&gt;" stays
                // literal text.
                var text = WebUtility.HtmlDecode(part);
                AppendEscapedText(rtfContent, text);
            }
        }

        // The leading semicolon leaves entry 0 empty, so index 0 means the default color and the
        // first collected color is index 1, as in "{\colortbl;\red255\green0\blue0;}".
        var rtfColorTbl = new StringBuilder("{\\colortbl;");
        foreach (var color in colors)
        {
            var (r, g, b) = ParseHex(color);
            rtfColorTbl.Append($"\\red{r}\\green{g}\\blue{b};");
        }
        rtfColorTbl.Append('}');

        // \fs24 gives the size in half-points, so body text is 12 point in the single font f0.
        return $@"{{\rtf1\ansi\ansicpg1252\deff0{{\fonttbl{{\f0 Segoe UI;}}}}{rtfColorTbl}\viewkind4\uc1\pard\f0\fs24 {rtfContent}}}";
    }

    private static void AppendEscapedText(StringBuilder sb, string text)
    {
        foreach (char c in text)
        {
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case '{': sb.Append("\\{"); break;
                case '}': sb.Append("\\}"); break;
                case '\n': sb.Append("\\line "); break;
                default:
                    if (c < 128) sb.Append(c);
                    else sb.Append($"\\u{(short)c}\\'3f");
                    break;
            }
        }
    }

    /// <summary>
    /// Brings colors to one uppercase #RRGGBB form so GetColorIndex treats equal colors as
    /// duplicates: "#f0a" becomes "#FF00AA" and "rgb(255, 0, 10)" becomes "#FF000A", while other
    /// strings are only uppercased.
    /// </summary>
    private static string NormalizeColor(string css)
    {
        if (css.StartsWith('#'))
        {
            var hex = css.Length == 4
                ? string.Concat(css[1], css[1], css[2], css[2], css[3], css[3])
                : css.Substring(1);
            return "#" + hex.ToUpperInvariant();
        }

        var m = Regex.Match(css, @"rgb\((\d+),\s*(\d+),\s*(\d+)\)");
        if (m.Success)
        {
            int r = int.Parse(m.Groups[1].Value);
            int g = int.Parse(m.Groups[2].Value);
            int b = int.Parse(m.Groups[3].Value);
            return $"#{r:X2}{g:X2}{b:X2}";
        }
        return css.ToUpperInvariant();
    }

    private static (int r, int g, int b) ParseHex(string hex)
    {
        hex = hex.TrimStart('#');
        // Anything that is not six characters after the hash is written into the table as black.
        if (hex.Length != 6) return (0, 0, 0);
        return (
            System.Convert.ToInt32(hex[..2], 16),
            System.Convert.ToInt32(hex.Substring(2, 2), 16),
            System.Convert.ToInt32(hex.Substring(4, 2), 16)
        );
    }

    /// <summary>
    /// Returns the 1-based table index and adds the color on first sight, so the first distinct
    /// color gets 1 and a repeat of it gets 1 again.
    /// </summary>
    private static int GetColorIndex(string hex, List<string> colors)
    {
        var key = hex.ToUpperInvariant();
        int i = colors.IndexOf(key);
        if (i >= 0) return i + 1;
        colors.Add(key);
        return colors.Count;
    }

    /// <summary>
    /// Compares each wanted style with the current one through the ref parameters and writes a
    /// control word only on change, so a repeated opening tag adds nothing; a null color or
    /// highlight writes index 0.
    /// </summary>
    private static void ApplyStyles(StringBuilder sb, bool newBold, bool newItalic, bool newUnderline, string? newColor, string? newHighlight,
        ref bool curBold, ref bool curItalic, ref bool curUnderline, ref string? curColor, ref string? curHighlight, List<string> colors)
    {
        if (newBold != curBold)
        {
            sb.Append(newBold ? @"\b " : @"\b0 ");
            curBold = newBold;
        }
        if (newItalic != curItalic)
        {
            sb.Append(newItalic ? @"\i " : @"\i0 ");
            curItalic = newItalic;
        }
        if (newUnderline != curUnderline)
        {
            sb.Append(newUnderline ? @"\ul " : @"\ulnone ");
            curUnderline = newUnderline;
        }
        if (newColor != curColor)
        {
            int cfIndex = newColor == null ? 0 : GetColorIndex(newColor, colors);
            sb.Append($"\\cf{cfIndex} ");
            curColor = newColor;
        }
        if (newHighlight != curHighlight)
        {
            int hlIndex = newHighlight == null ? 0 : GetColorIndex(newHighlight, colors);
            sb.Append($"\\highlight{hlIndex} ");
            curHighlight = newHighlight;
        }
    }
}
