using Telnotor.Common.Models;

namespace GarvaRio.Core.ViewModels;

/// <summary>
/// One remote-participant avatar on the mobile call page: a tile with the participant's
/// initials and name.
/// </summary>
public sealed class ActiveCallAvatar
{
    public string UserId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>Up to two letters for the avatar circle: the first letter of the first and last
    /// name words ("John Jack" → "JJ"), or one letter for a single-word name.</summary>
    public string Initials { get; init; } = string.Empty;

    public static ActiveCallAvatar From(ActiveCallParticipant p) =>
        new() { UserId = p.UserId, DisplayName = p.DisplayName, Initials = InitialsOf(p.DisplayName) };

    public static string InitialsOf(string name)
    {
        // A null name counts as empty, and only spaces split words, so an empty or all-space name
        // gives "?". Middle words are ignored: "van der berg" → "VB".
        var words = (name ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length switch
        {
            0 => "?",
            1 => words[0][..1].ToUpperInvariant(),
            _ => (words[0][..1] + words[^1][..1]).ToUpperInvariant(),
        };
    }
}
