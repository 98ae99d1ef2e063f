namespace GarvaRio.Core.Calls;

/// <summary>
/// One person you can invite to a call, with the label shown for them.
/// </summary>
public sealed record InviteCandidate(string Id, string Name, bool Online, string Label);

/// <summary>
/// Builds the ordered list of people who can be invited to a call.
///
/// Sorting: online FIRST, then offline; each group A→Z by name (case-insensitive).
/// Each id appears once (first entry wins). When labels collide, a counter is
/// appended to make each label unique.
/// </summary>
public static class InviteCandidates
{
    /// <summary>
    /// Takes the (Id → name) pairs, the set of ids currently online and the ids to
    /// leave out; returns the ordered list with a "· offline" suffix appended to the
    /// label for offline rows.
    /// </summary>
    public static List<InviteCandidate> Build(
        IEnumerable<(string Id, string? Name)> everyone,
        IEnumerable<string> onlineIds,
        IEnumerable<string> excludeIds)
    {
        var online = new HashSet<string>(onlineIds, StringComparer.OrdinalIgnoreCase);
        // Empty exclude ids are dropped; blank candidate ids are filtered separately below.
        var exclude = new HashSet<string>(excludeIds.Where(i => !string.IsNullOrEmpty(i)), StringComparer.OrdinalIgnoreCase);

        var ordered = everyone
            .Where(p => !string.IsNullOrWhiteSpace(p.Id) && !exclude.Contains(p.Id))
            .GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .Select(p => (Id: p.Id, Name: string.IsNullOrWhiteSpace(p.Name) ? "Unknown" : p.Name!.Trim(), Online: online.Contains(p.Id)))
            .OrderByDescending(p => p.Online)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var used = new HashSet<string>(StringComparer.Ordinal);
        var items = new List<InviteCandidate>(ordered.Count);
        foreach (var entry in ordered)
        {
            string label = entry.Online ? entry.Name : $"{entry.Name} · offline";
            var dedup = 2;
            // Labels compare ordinally after the online and offline suffixes are applied, so "Ann"
            // online and "Ann · offline" never collide; a second offline Ann becomes "Ann (2) ·
            // offline".
            while (!used.Add(label))
            {
                label = entry.Online ? $"{entry.Name} ({dedup})" : $"{entry.Name} ({dedup}) · offline";
                dedup++;
            }
            items.Add(new InviteCandidate(entry.Id, entry.Name, entry.Online, label));
        }
        return items;
    }
}
