using System;
using System.Globalization;

namespace GarvaRio.Core.Updates;

/// <summary>
/// Dotted release versions. Anything that does not parse to all-numeric fields is treated as
/// "unknown", never as newer — a hostile manifest must not be able to trigger an update by lying
/// about this.
/// </summary>
public static class ReleaseVersion
{
    /// <summary>Parses "major.minor[.patch]" with an optional leading 'v' and ignores a -prerelease/+build suffix.</summary>
    public static bool TryParse(string? text, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(text)) return false;

        var s = text.Trim();
        if (s.StartsWith('v') || s.StartsWith('V')) s = s[1..];
        var cut = s.IndexOfAny(new[] { '+', '-', ' ' });
        // The suffix is dropped, so "1.2.3-beta" compares equal to "1.2.3".
        if (cut >= 0) s = s[..cut];

        var parts = s.Split('.');
        if (parts.Length is < 1 or > 4) return false;

        var fields = new int[4];
        for (var i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None rejects signs, spaces and empty parts such as "1..2". Values
            // beyond int also fail.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out fields[i]))
                return false;
        }
        version = new Version(fields[0], fields[1], fields[2], fields[3]);
        return true;
    }

    /// <summary>-1/0/1 comparison; null when either side does not parse.</summary>
    public static int? Compare(string? a, string? b)
    {
        if (!TryParse(a, out var va) || !TryParse(b, out var vb)) return null;
        return Math.Sign(va.CompareTo(vb));
    }
}
