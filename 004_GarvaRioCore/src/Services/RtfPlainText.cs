using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GarvaRio.Core.Services;

/// <summary>RTF → plain text for thread lists and local notifications.</summary>
public static class RtfPlainText
{
    /// <summary>
    /// Converts wire RTF to plain text. Collapses all whitespace to single spaces
    /// (right for thread-list previews, where RTF line breaks come from word-wrap).
    /// </summary>
    public static string ToPlainText(string? content)
        => ToPlainText(content, false);

    /// <summary>
    /// Converts wire RTF to plain text. With <paramref name="keepLineBreaks"/>,
    /// <c>\par</c>/<c>\line</c> become newlines instead of spaces — wraps like
    /// <c>{\b Subject:} …\par\par…</c> stay readable.
    /// </summary>
    public static string ToPlainText(string? content, bool keepLineBreaks)
    {
        if (string.IsNullOrEmpty(content))
            return "";

        // Input lacking the {\rtf header is treated as already plain and returned after TrimStart
        // only, so "  hi" comes back as "hi".
        content = content.TrimStart();
        if (!content.StartsWith("{\\rtf", StringComparison.Ordinal))
            return content;

        var sb = new StringBuilder();
        int i = 0;
        int n = content.Length;
        // One entry per open group, true when its text must be hidden. An empty stack, meaning
        // outside any group, counts as visible.
        var destinationStack = new Stack<bool>();
        int skipCount = 1;

        while (i < n)
        {
            char c = content[i];
            if (c == '{')
            {
                i++;
                // j is a look-ahead only: i stays just past the brace, so the group's first
                // control word is still processed normally by the main loop.
                int j = i;
                while (j < n && content[j] == ' ')
                    j++;

                // A group nested in a hidden group inherits hiddenness, so sub-groups of a font
                // table stay hidden without their keyword being checked.
                bool newDestination = destinationStack.Count > 0 && destinationStack.Peek();
                if (!newDestination && j < n && content[j] == '\\')
                {
                    j++;
                    // Every {\* group is hidden, whatever keyword follows.
                    if (j < n && content[j] == '*')
                    {
                        newDestination = true;
                    }
                    else
                    {
                        int ws = j;
                        while (j < n && char.IsLetter(content[j]))
                            j++;
                        var kw = content.Substring(ws, j - ws);
                        if (kw is "fonttbl" or "rsidtbl" or "colortbl" or "stylesheet"
                            or "listtable" or "themedata" or "listoverridetable"
                            or "revtbl" or "info" or "colorschememapping")
                        {
                            newDestination = true;
                        }
                    }
                }
                destinationStack.Push(newDestination);
                continue;
            }

            if (c == '}')
            {
                // An unmatched closing brace is ignored rather than raising an error.
                if (destinationStack.Count > 0)
                    destinationStack.Pop();
                i++;
                continue;
            }

            if (c == '\\')
            {
                i++;
                if (i >= n)
                    break;

                char ctrl = content[i];
                bool visible = destinationStack.Count == 0 || !destinationStack.Peek();

                if (ctrl == '\\')
                {
                    if (visible)
                        sb.Append('\\');
                    i++;
                    continue;
                }

                if (ctrl == '{')
                {
                    if (visible)
                        sb.Append('{');
                    i++;
                    continue;
                }

                if (ctrl == '}')
                {
                    if (visible)
                        sb.Append('}');
                    i++;
                    continue;
                }

                // \'hh carries one byte in hex; for example, \'e9 gives 233, which is cast
                // straight to char. If the two characters are not hex, nothing is appended, but
                // both are still skipped.
                if (ctrl == '\'')
                {
                    i++;
                    if (i + 1 < n && int.TryParse(content.Substring(i, 2),
                            NumberStyles.HexNumber, null, out int b))
                    {
                        if (visible)
                            sb.Append((char)b);
                    }

                    i += 2;
                    continue;
                }

                // These escapes produce no text.
                if (ctrl == '\r' || ctrl == '\n' || ctrl == '*' || ctrl == '-')
                {
                    i++;
                    continue;
                }

                if (ctrl == '~')
                {
                    if (visible)
                        sb.Append('\u00A0');
                    i++;
                    continue;
                }

                int wordStart = i;
                while (i < n && char.IsLetter(content[i]))
                    i++;
                var word = content.Substring(wordStart, i - wordStart);

                int numStart = i;
                bool negative = false;
                if (i < n && content[i] == '-')
                {
                    negative = true;
                    i++;
                }

                while (i < n && char.IsDigit(content[i]))
                    i++;

                // A lone minus with no digits is not a parameter: for "\li-", i ends at numStart +
                // 1, so hasParam is false.
                bool hasParam = i > numStart && !(negative && i == numStart + 1);
                var parameter = hasParam ? content.Substring(numStart, i - numStart) : "";

                // One space after a control word is its delimiter, not text.
                if (i < n && content[i] == ' ')
                    i++;

                if (word == "uc" && hasParam && int.TryParse(parameter, out int u))
                {
                    // Negative counts are clamped to 0, which turns fallback skipping off.
                    skipCount = Math.Max(0, u);
                    continue;
                }

                if (word == "u" && hasParam && int.TryParse(parameter, out int cp))
                {
                    int code = cp < 0 ? cp + 65536 : cp;
                    if (visible)
                        sb.Append((char)code);

                    for (int k = 0; k < skipCount; k++)
                    {
                        if (i >= n || content[i] == '{' || content[i] == '}')
                            break;

                        if (content[i] == '\\')
                        {
                            i++;
                            if (i < n && content[i] == '\'' && i + 2 < n)
                                i += 3;
                            else if (i < n)
                                i++;
                        }
                        else
                        {
                            i++;
                        }
                    }

                    continue;
                }

                // Any other control word, such as \b or \fs24, is consumed with no output.
                if (visible && (word == "par" || word == "line"))
                    sb.Append(keepLineBreaks ? '\n' : ' ');
                else if (visible && word == "tab")
                    sb.Append(' ');

                continue;
            }

            // Raw line breaks in the source are not text in RTF.
            if ((destinationStack.Count == 0 || !destinationStack.Peek()) && c != '\r' && c != '\n')
                sb.Append(c);

            i++;
        }

        // Preview mode collapses every whitespace run, newlines included, to one space, so
        // "a\par\par b" becomes "a b".
        if (!keepLineBreaks)
            return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();

        // Line-break mode removes carriage returns and collapses runs of spaces and tabs while
        // keeping \n. For example, "{\b Subject:} x\par\par y" yields "Subject: x\n\ny".
        return Regex.Replace(sb.ToString().Replace("\r", ""), @"[ \t]+", " ").Trim();
    }
}
