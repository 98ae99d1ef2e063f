using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace GarvaRio.Core.Formatting
{
    /// <summary>A formatted run parsed from RTF: bold/italic/underline + \cf/\highlight color.
    /// Unparseable RTF degrades to its visible text.</summary>
    public sealed record RichRun(string Text, bool Bold, bool Italic, bool Underline, string? Color, string? Highlight);

    public static class RichText
    {
        /// <summary>True when the content is RTF and should be rendered rich (not as a plain bubble).</summary>
        public static bool IsRtf(string? content) =>
            content is not null && content.TrimStart().StartsWith("{\\rtf", StringComparison.Ordinal);

        public static List<RichRun> Parse(string? content)
        {
            var runs = new List<RichRun>();
            if (string.IsNullOrEmpty(content)) return runs;
            if (!IsRtf(content)) { runs.Add(new RichRun(content, false, false, false, null, null)); return runs; }

            var rtf = content.TrimStart();
            List<string?> colors = ColorTable(rtf);   // \cf/\highlight reference entries by index (0 = auto)
            var sb = new StringBuilder();
            bool bold = false, italic = false, underline = false;
            int? cf = null, hl = null;
            // Holds the formatting in force when each group opens; '}' restores it, so formatting
            // set inside a group ends with that group.
            var stack = new Stack<(bool B, bool I, bool U, int? Cf, int? Hl)>();
            var skip = new Stack<bool>();   // true while inside a non-text destination group {\*\..} or {\fonttbl..}
            int i = 0, n = rtf.Length, uc = 1;

            static string? Color(int? index, List<string?> colors) => index is > 0 and var k && k < colors.Count ? colors[k] : null;
            void Flush()
            {
                if (sb.Length > 0) { runs.Add(new RichRun(sb.ToString(), bold, italic, underline, Color(cf, colors), Color(hl, colors))); sb.Clear(); }
            }

            while (i < n)
            {
                char ch = rtf[i];
                if (ch == '{')
                {
                    i++;
                    int k = i; while (k < n && rtf[k] == ' ') k++;   // `{ \pard … }` has a leading space before the control word
                    // A group nested in a skipped group is skipped too, whatever its first control
                    // word.
                    bool isSkip = skip.Count > 0 && skip.Peek();
                    // A group is skipped when it opens with \* or with a control word listed in
                    // SkippedGroups.
                    if (!isSkip && k < n && rtf[k] == '\\') { k++; if (k < n && rtf[k] == '*') isSkip = true; else { int ws = k; while (k < n && char.IsLetter(rtf[k])) k++; if (SkippedGroups.Contains(rtf[ws..k])) isSkip = true; } }
                    skip.Push(isSkip);
                    stack.Push((bold, italic, underline, cf, hl));
                    continue;
                }
                // A '}' with no matching '{' is tolerated by the count checks. The run is flushed
                // only when the restored formatting differs, so neighbouring text with the same
                // formatting stays one run.
                if (ch == '}') { i++; if (skip.Count > 0) skip.Pop(); if (stack.Count > 0) { var p = stack.Pop(); if (p != (bold, italic, underline, cf, hl)) { Flush(); (bold, italic, underline, cf, hl) = p; } } continue; }
                if (ch != '\\')
                {
                    if ((skip.Count == 0 || !skip.Peek()) && ch != '\r' && ch != '\n') sb.Append(ch);   // raw CR/LF in the RTF source is not content
                    i++; continue;
                }
                // control: \ followed by…
                i++;
                if (i >= n) break;
                char e = rtf[i];
                bool keep = skip.Count == 0 || !skip.Peek();
                // In a skipped group the placeholder is appended and removed again, leaving the
                // buffer unchanged.
                if (e is '\\' or '{' or '}') { sb.Append(keep ? e : '\0'); sb.Length -= keep ? 0 : 1; i++; continue; }
                if (e == '\'') { // \'hh — ANSI char
                    i++;
                    // The hex byte maps through Latin-1, e.g. \'e9 gives é. Two characters are
                    // skipped even when they are not valid hex.
                    if (i + 1 < n && int.TryParse(rtf.AsSpan(i, 2), System.Globalization.NumberStyles.HexNumber, null, out var b) && keep) sb.Append(Encoding.Latin1.GetString(new[] { (byte)b }));
                    i += 2; continue;
                }
                if (e is '\n' or '\r') { if (keep) { Flush(); sb.Append('\n'); } i++; continue; }     // hard line break (\<newline>)
                if (e is '*' or '-' or '_') { i++; continue; }            // \* optional dest; \- / \_ optional hyphens/breaks
                if (e == '~') { if (keep) sb.Append('\u00A0'); i++; continue; }   // non-breaking space
                // control word
                int start = i; while (i < n && char.IsLetter(rtf[i])) i++;
                string word = rtf[start..i];
                int numStart = i; if (i < n && rtf[i] == '-') i++;
                while (i < n && char.IsDigit(rtf[i])) i++;
                // A minus sign with no digits after it is not a parameter.
                bool hasNum = i > numStart && !(rtf[numStart] == '-' && i == numStart + 1);
                int num = hasNum ? int.Parse(rtf.AsSpan(numStart, i - numStart), System.Globalization.CultureInfo.InvariantCulture) : 0;
                if (i < n && rtf[i] == ' ') i++;
                switch (word)
                {
                    case "uc": if (hasNum) uc = Math.Max(0, num); break;
                    case "u": if (hasNum) { if (keep) sb.Append((char)(num < 0 ? num + 65536 : num)); int skipN = 0; while (skipN < uc && i < n && rtf[i] != '{' && rtf[i] != '}') { if (rtf[i] == '\\') { i++; i += (i < n && rtf[i] == '\'') ? 3 : 1; } else i++; skipN++; } } break;
                    case "par": case "line": if (keep) { Flush(); sb.Append('\n'); } break;
                    case "tab": if (keep) sb.Append('\t'); break;
                    case "ul": case "ulnone": case "b": case "i": case "cf": case "cb": case "highlight": case "plain":
                        // Flush first so buffered text keeps the old formatting. A bare word or a
                        // nonzero parameter turns formatting on: \b and \b1 are on, \b0 is off.
                        if (keep) { Flush(); bool on = !hasNum || num != 0;
                            switch (word) { case "b": bold = on; break; case "i": italic = on; break;
                                case "ul": underline = on; break; case "ulnone": underline = false; break;
                                // \cf0 stores index 0, which Color resolves to null (automatic).
                                case "cf": cf = hasNum ? num : null; break; case "cb": case "highlight": hl = hasNum ? num : null; break;
                                case "plain": bold = italic = underline = false; hl = cf = null; break; } }
                        break;
                }
            }
            // After the final flush, runs made only of newlines are dropped, then the last
            // remaining run loses its trailing newlines.
            Flush();
            while (runs.Count > 0 && runs[^1].Text.Trim('\n').Length == 0 && runs[^1].Text.Contains('\n')) runs.RemoveAt(runs.Count - 1);   // trailing paragraph marks
            if (runs.Count > 0) runs[^1] = runs[^1] with { Text = runs[^1].Text.TrimEnd('\n') };
            return runs;
        }

        /// <summary>True when any run carries formatting (i.e. the message is meaningfully rich, not plain RTF text).</summary>
        public static bool HasFormatting(IEnumerable<RichRun> runs) =>
            runs.Any(r => r.Bold || r.Italic || r.Underline || r.Color is not null || r.Highlight is not null);

        /// <summary>Render formatted runs to HTML (bold/italic/underline/color/highlight spans, newlines → &lt;br&gt;) —
        /// the copy/forward payload so rich formatting survives outside the app. Plain text is returned
        /// encoded as-is when there is no formatting.</summary>
        public static string ToHtml(string? content)
        {
            var sb = new StringBuilder();
            foreach (var run in Parse(content))
            {
                // Encoding comes before the <br> insertion so the tags themselves are not escaped.
                var text = WebUtility.HtmlEncode(run.Text).Replace("\n", "<br>");
                if (run.Bold) text = "<b>" + text + "</b>";
                if (run.Italic) text = "<i>" + text + "</i>";
                if (run.Underline) text = "<u>" + text + "</u>";
                if (run.Color is not null || run.Highlight is not null)
                {
                    // Colors come only from ColorTable as '#' plus hex digits, so the style values
                    // need no escaping.
                    var style = (run.Color is null ? "" : $"color:{run.Color};") + (run.Highlight is null ? "" : $"background-color:{run.Highlight};");
                    text = $"<span style=\"{style}\">{text}</span>";
                }
                sb.Append(text);
            }
            return sb.ToString();
        }

        private static readonly HashSet<string> SkippedGroups = new(StringComparer.Ordinal)
        {
            "fonttbl", "colortbl", "stylesheet", "listtable", "listoverridetable", "rsidtbl", "revtbl",
            "info", "themedata", "colorschememapping", "pict", "object", "generator"
        };

        /// <summary>Parse the &lt;colortbl&gt; (entries separated by ';') into "#RRGGBB" entries (null = auto),
        /// indexed as \cf/\highlight reference them. No colortbl, or one without entries, yields [null].</summary>
        private static List<string?> ColorTable(string rtf)
        {
            var colors = new List<string?>();
            // Only the first colortbl is read, up to its first '}'. Singleline lets the entries
            // span line breaks.
            var m = Regex.Match(rtf, @"\{\\colortbl(.*?)\}", RegexOptions.Singleline);
            if (!m.Success) return new List<string?> { null };
            var parts = m.Groups[1].Value.Split(';');
            foreach (var part in parts.Take(parts.Length - 1)) // last element after the trailing ';' is empty
            {
                var r = Regex.Match(part, @"\\red(\d+)");
                var g = Regex.Match(part, @"\\green(\d+)");
                var b = Regex.Match(part, @"\\blue(\d+)");
                // An entry missing red, green or blue becomes null.
                // "{\colortbl;\red255\green0\blue0;}" yields [null, "#FF0000"], so \cf1 is red.
                colors.Add(r.Success && g.Success && b.Success
                    ? $"#{int.Parse(r.Groups[1].Value):X2}{int.Parse(g.Groups[1].Value):X2}{int.Parse(b.Groups[1].Value):X2}"
                    : null);
            }
            if (colors.Count == 0) colors.Add(null);   // index 0 = automatic in RTF
            return colors;
        }
    }
}
