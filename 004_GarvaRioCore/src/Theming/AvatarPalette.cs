namespace GarvaRio.Core.Theming;

/// <summary>
/// Deterministic avatar colours for the chat sidebar. FNV-1a over the
/// case-insensitive name picks one palette entry, so a peer keeps the same
/// colour on every launch and every platform. <c>GetHashCode</c> is avoided --
/// it is not stable across processes under default .NET settings.
/// </summary>
public static class AvatarPalette
{
    public static readonly string[] Colors =
    [
        "#3D6FB8", "#7A4FC0", "#1F7F73", "#B5611E", "#A83C6A", "#55657A"
    ];

    public static string ColorFor(string name)
    {
        // Trimming and invariant lower-casing give differently cased or padded names one colour;
        // null hashes like the empty name.
        var key = (name ?? string.Empty).Trim().ToLowerInvariant();
        var hash = 2166136261u;
        foreach (var c in key)
        {
            hash ^= c;
            hash *= 16777619u;
        }
        // Reordering or resizing Colors changes every peer's colour.
        return Colors[hash % (uint)Colors.Length];
    }
}
