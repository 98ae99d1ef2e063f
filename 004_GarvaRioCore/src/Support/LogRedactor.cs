using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GarvaRio.Core.Support;

/// <summary>
/// Keeps an upload inside the support data boundary: logs are
/// contractually "debug logs, no PII", so the guarantee must exist in the
/// sender as well as in whatever servers eventually read the file.
///
/// Credentials are replaced with <see cref="Mask"/>, and whole lines carrying
/// message <b>content</b> — bodies, previews, snippets — are dropped.
/// </summary>
public static class LogRedactor
{
    public const string Mask = "***";
    private const RegexOptions Opt = RegexOptions.Compiled | RegexOptions.CultureInvariant;

    private static readonly string[] Keys =
    {
        "authorization", "password", "passwd", "refreshtoken", "token", "apikey", "secret", "pin",
    };

    private static readonly string[] CamelEndings =
    {
        "Authorization", "Password", "Token", "ApiKey", "Secret", "Pin",
    };

    private static readonly string[] BodyJsonKeys =
    {
        "body", "bodytext", "htmlbody", "textbody", "plainbody", "preview", "snippet", "messagetext", "mailbody",
    };

    /// <summary>A sensitive key: assignment shape, JSON pair shape, or a key name.</summary>
    public static bool IsSensitiveKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;

        string normalized = Normalize(key);
        // Matching ignores case and separators, so "Refresh-Token" normalizes to "refreshtoken"
        // and matches.
        foreach (string known in Keys)
            if (normalized == known) return true;

        // Separated keys (client_secret, smtp-password, refresh_token): the last
        // part, or the last two parts joined, must be a known key.
        string[] parts = key.Split('_', '-', '.');
        // For "refresh_token", the last two parts joined give "refreshtoken". For "smtp-password",
        // the last part alone matches.
        if (parts.Length > 1)
        {
            string last = parts[^1].ToLowerInvariant();
            string lastTwo = (parts[^2] + parts[^1]).ToLowerInvariant();
            foreach (string known in Keys)
                if (last == known || lastTwo == known) return true;
        }

        // A camelCase ending counts only after a lowercase letter or digit: "accessToken" and
        // "user2Pin" match, but "APIToken" does not match by this rule.
        foreach (string ending in CamelEndings)
            if (key.Length > ending.Length && key.EndsWith(ending, StringComparison.Ordinal))
                if (char.IsLower(key[key.Length - ending.Length - 1]) || char.IsDigit(key[key.Length - ending.Length - 1]))
                    return true;

        return false;
    }

    private static string Normalize(string key)
    {
        var sb = new StringBuilder(key.Length);
        foreach (char c in key)
            if (c != '_' && c != '-' && c != '.') sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    // --- content-bearing lines --------------------------------------------

    /// <summary>
    /// A bracketed marker such as <c>[Body]</c> that tags message content.
    /// Other diagnostics (<c>[Body=0]</c>) are left alone.
    /// </summary>
    private static readonly Regex BodyMarker =
        new(@"\[(?:Body|Preview|MailBody|MessageBody|MessageText|Snippet)\]", RegexOptions.IgnoreCase | Opt);

    /// <summary>True when a line carries message content and must not be sent.</summary>
    public static bool IsContentLine(string line)
    {
        if (string.IsNullOrEmpty(line)) return false;
        if (BodyMarker.IsMatch(line)) return true;

        // A body-like key drops the line only when its value is a non-empty string. Values such as
        // null, "" or 42 leave the line in.
        foreach (Match pair in JsonPair.Matches(line))
        {
            // Keys are normalized first, so "html_body" and "HtmlBody" both match "htmlbody".
            if (Array.IndexOf(BodyJsonKeys, Normalize(pair.Groups["key"].Value)) < 0) continue;

            string value = pair.Groups["val"].Value;
            if (value != "null" && value != "\"\"" && value.StartsWith('"'))
                return true;
        }
        return false;
    }

    // --- credential redaction ---------------------------------------------

    private static readonly Regex JsonPair = new(
        @"""(?<key>[A-Za-z0-9_.\-]+)""(?<sep>\s*:\s*)(?<val>""(?:[^""\\]|\\.)*""|[^,}\]\s]+)",
        Opt);

    private static readonly Regex AuthHeader = new(
        @"(?<key>(?<![A-Za-z0-9])(?:Proxy-)?Authorization)(?<sep>\s*[:=]\s*)(?<q>[""']?)(?<val>(?:[A-Za-z]+\s+)?[^\s""',;&]+)",
        RegexOptions.IgnoreCase | Opt);

    private static readonly Regex KeyEquals = new(
        @"(?<key>(?<![A-Za-z0-9_.\-])[A-Za-z0-9_.\-]+)(?<sep>\s*=\s*)(?<q>[""']?)(?<val>[^\s""'&,;)}\]]+)",
        Opt);

    private static readonly Regex KeyColon = new(
        @"(?<key>(?<![A-Za-z0-9_.\-""])[A-Za-z0-9_.\-]+)(?<sep>:[ \t]*)(?<q>[""']?)(?<val>[^\s""'&,;)}\]]+)",
        Opt);

    private static readonly Regex BearerAnywhere = new(
        @"(?<![A-Za-z0-9])(?<key>Bearer)(?<sep>\s+)(?<val>[A-Za-z0-9\-._~+/]+=*)",
        RegexOptions.IgnoreCase | Opt);

    /// <summary>
    /// Mask sensitive values inside one line, leaving everything else intact.
    /// Lines that carry message content are dropped by <see cref="FilterLine"/>.
    /// </summary>
    public static string RedactLine(string line)
    {
        if (string.IsNullOrEmpty(line)) return line ?? string.Empty;

        // JSON pairs go first, so quoted keys keep their quotes around the mask. KeyColon's
        // lookbehind rejects a key that starts right after a quote, so "password": is not handled
        // again.
        line = JsonPair.Replace(line, m =>
            IsSensitiveKey(m.Groups["key"].Value)
                ? $"\"{m.Groups["key"].Value}\"{m.Groups["sep"].Value}\"{Mask}\""
                : m.Value);

        // The optional scheme word is part of the value, so "Authorization: Bearer abc" becomes
        // "Authorization: ***". Values that are already masked are left untouched.
        line = AuthHeader.Replace(line, m =>
            m.Groups["val"].Value == Mask ? m.Value
                : $"{m.Groups["key"].Value}{m.Groups["sep"].Value}{m.Groups["q"].Value}{Mask}");

        line = KeyEquals.Replace(line, m => MaskIfSensitive(m));
        line = KeyColon.Replace(line, m => MaskIfSensitive(m));

        // Catches tokens with no recognizable key in front. After AuthHeader, an Authorization
        // line has no scheme word left to match.
        line = BearerAnywhere.Replace(line, m => m.Groups["key"].Value + m.Groups["sep"].Value + Mask);

        return line;
    }

    private static string MaskIfSensitive(Match m)
    {
        string value = m.Groups["val"].Value;
        // Skipping values that already start with the mask keeps repeated redaction stable.
        if (value.Length == 0 || value.StartsWith(Mask, StringComparison.Ordinal) || !IsSensitiveKey(m.Groups["key"].Value))
            return m.Value;
        return m.Groups["key"].Value + m.Groups["sep"].Value + m.Groups["q"].Value + Mask;
    }

    // --- whole documents ---------------------------------------------------

    /// <summary>Null means the line is dropped; otherwise the redacted line (no trailing newline).</summary>
    public static string FilterLine(string line)
        => IsContentLine(line) ? null : RedactLine(line);

    /// <summary>Filter a whole log document. An empty result is still a valid upload.</summary>
    public static string Redact(string text)
    {
        // Line endings come out as '\n', and every kept line ends with one, including the last
        // line.
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        var sb = new StringBuilder(text.Length);
        using var reader = new StringReader(text);
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            string kept = FilterLine(line);
            if (kept != null) sb.Append(kept).Append('\n');
        }
        return sb.ToString();
    }
}
