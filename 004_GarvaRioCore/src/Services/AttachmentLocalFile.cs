using Telnotor.Common.Helpers;

namespace GarvaRio.Core.Services;

/// <summary>
/// Where Chat keeps a downloaded attachment on this device: one folder per attachment id under a
/// root folder, with the sanitised display name inside it.
///
/// <para>
/// The name sanitiser must not change, because an attachment saved under one rule is looked up
/// under it.
/// </para>
/// </summary>
public static class AttachmentLocalFile
{
    // Short on purpose: the id folder is what makes the path unique, and long paths are
    // where MAX_PATH bites on Windows.
    private const int MaxNameLength = 100;

    /// <summary>
    /// The local path for an attachment, or <c>null</c> for an optimistic or local-only id - those
    /// have nothing on the server to download and never gain a path.
    /// </summary>
    public static string? PathFor(string rootFolder, string? attachmentId, string displayName)
    {
        // Checked first, so the null-forgiving uses below only ever see ids that IsServerId
        // accepted.
        if (!AttachmentPath.IsServerId(attachmentId)) return null;
        // Keyed by id alone (not file name): two attachments may legitimately share a name.
        var dir = Path.Combine(rootFolder, Path.GetFileNameWithoutExtension(attachmentId!));
        // When the display name sanitises to nothing, the id itself becomes the file name.
        return Path.Combine(dir, SafeFileName(displayName, attachmentId!));
    }

    /// <summary>
    /// Guarantees a usable name. The path parts of an incoming server name are not to be trusted
    /// - <c>Path.Combine</c> with one discards every segment before it.
    ///
    /// Backslashes are handled explicitly rather than relying on <see cref="Path.GetFileName"/>:
    /// that is a no-op on Unix, and a name sent from a Windows client would otherwise survive
    /// intact on a Mac as an apparently flat name with separators inside it.
    /// </summary>
    public static string SafeFileName(string displayName, string fallback)
    {
        // A null display name is treated as empty and ends in the fallback.
        var name = displayName ?? string.Empty;
        int sep = name.LastIndexOfAny(new[] { '/', '\\' });
        // Keeps only the part after the last separator of either kind: "a\\b/c.txt" becomes
        // "c.txt".
        if (sep >= 0) name = name[(sep + 1)..];
        // The Windows-reserved characters are added on every platform, so a name sanitises the
        // same everywhere.
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars()) { '<', '>', ':', '"', '|', '?', '*' };
        // Trailing spaces and dots are stripped, since Windows does not keep them at the end of
        // file names.
        name = new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        // A name made only of underscores and dots, such as "..", counts as empty.
        if (name.Length == 0 || name.Trim(new[] { '_', '.' }).Length == 0) name = fallback;
        if (name.Length > MaxNameLength)
        {
            var ext = Path.GetExtension(name);
            // An extension longer than 11 characters, dot included, is not kept through the cut.
            // Example: a 130-character name ending ".pdf" keeps its first 96 characters plus
            // ".pdf", which is 100.
            if (ext.Length > 11) ext = string.Empty;
            name = name[..(MaxNameLength - ext.Length)] + ext;
        }
        return name;
    }
}
