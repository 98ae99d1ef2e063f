using System.Text.RegularExpressions;

namespace Telnotor.Common.Helpers;

/// <summary>
/// Distinguishes server-store attachment ids (bare <c>guid[.ext]</c>,
/// as returned by <c>POST /api/file/upload</c>) from email-message
/// attachment ids (<c>MessageId:PartIndex</c>).
/// </summary>
public static partial class AttachmentPath
{
    /// <summary>
    /// Matches a hyphenated 8-4-4-4-12 hex GUID with an optional extension of 1 to 10 letters or
    /// digits, anchored at both ends.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}(\.[A-Za-z0-9]{1,10})?$")]
    private static partial Regex ServerIdPattern();

    /// <summary>
    /// Null and empty return false; an id like "MessageId:PartIndex" fails because of the colon.
    /// </summary>
    public static bool IsServerId(string? name)
        => !string.IsNullOrEmpty(name) && ServerIdPattern().IsMatch(name);

    /// <summary>
    /// URL to download a server-store attachment, or <c>null</c> when the
    /// name is not a server id.
    /// </summary>
    public static string? Download(string? name)
        => IsServerId(name) ? $"api/file/download/{Uri.EscapeDataString(name!)}" : null;
}
