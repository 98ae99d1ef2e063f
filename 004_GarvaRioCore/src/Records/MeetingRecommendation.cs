/*
 * Suggests where a recorded call belongs from three sources: address and domain rules over
 * attendee emails, learned filing memory, and an optional model answer. Recommend runs the rules
 * first and then overlays the strongest memory hint, which must agree with the rules when they
 * found a workspace. BuildAiPrompt turns master data and call hints into a prompt for the server's
 * model. TryParseAi accepts the reply only when its ids name a filable workspace and, for the
 * folder, one inside that workspace. The methods only read the MasterDataDto they are given.
 */
using System.Text.Json;

namespace GarvaRio.Core.Records;

/// <summary>
/// Pure filing recommendation: recorder's domain + attendee evidence → a
/// workspace/folder to suggest, with a one-line reason. No I/O; the caller
/// may overlay an AI-suggested placement on top.
/// </summary>
public static class MeetingRecommendation
{
    /// <summary>
    /// MatchCount is 0 for model answers and the memory hit count for memory-only suggestions;
    /// otherwise it is the number of matched attendees.
    /// </summary>
    public sealed class Result
    {
        public Guid WorkspaceId { get; init; }
        public Guid? FolderId { get; init; }
        /// <summary>How many attendees matched the winning workspace.</summary>
        public int MatchCount { get; init; }
        public string Reason { get; init; } = string.Empty;
    }

    public static Result? Recommend(
        MasterDataDto data, IReadOnlyList<string> attendeeEmails, string? callerEmail,
        IReadOnlyList<MemoryHintDto>? memory = null)
    {
        // The rules run first because the memory pick depends on them. When they name a workspace,
        // only a memory entry for that workspace is taken, and with none the hint is null and the
        // rules stand alone. When they find nothing, the filable entry with the most hits, then
        // the latest use, is taken.
        var rules = RecommendByRules(data, attendeeEmails, callerEmail);

        // Learned filing memory: best (hits, recency) among workspaces you
        // can file into, preferring the rules' workspace when there is one.
        var hint = (memory ?? [])
            .Where(m => data.Workspace(m.WorkspaceId) is { CanFile: true })
            .OrderByDescending(m => m.Hits).ThenByDescending(m => m.LastUsedAt)
            .FirstOrDefault(m => rules == null || m.WorkspaceId == rules.WorkspaceId)
            ?? (rules != null ? null
                : (memory ?? [])
                    .Where(m => data.Workspace(m.WorkspaceId) is { CanFile: true })
                    .OrderByDescending(m => m.Hits).ThenByDescending(m => m.LastUsedAt)
                    .FirstOrDefault());

        // The filer's name is added to the reason only when memory recorded one.
        var by = string.IsNullOrWhiteSpace(hint?.FiledByName) ? string.Empty : " by " + hint!.FiledByName;
        // Rules and memory agree: the rules' workspace is kept, memory's folder wins over the
        // rules' Meeting/Call folder, and the memory sentence follows the rules' reason minus its
        // final period.
        if (rules != null && hint?.WorkspaceId == rules.WorkspaceId)
            return new Result
            {
                WorkspaceId = rules.WorkspaceId,
                FolderId = hint.FolderId ?? rules.FolderId,
                MatchCount = rules.MatchCount,
                Reason = rules.Reason.TrimEnd('.') + " · earlier meetings with these people were filed there" + by + "."
            };
        // Reached only when the rules found nothing, since a rules result leaves the hint either
        // matching (handled above) or null.
        if (hint != null)
            return new Result
            {
                WorkspaceId = hint.WorkspaceId,
                FolderId = hint.FolderId,
                MatchCount = hint.Hits,
                Reason = "Meetings with these people were filed to " + PathOr(data, hint) + by + "."
            };
        // Either the rules alone, or null when neither rules nor memory gave anything.
        return rules;
    }

    /// <summary>
    /// Falls back from the full path to the workspace name, then to a fixed phrase when the
    /// workspace is unknown too.
    /// </summary>
    private static string PathOr(MasterDataDto data, MemoryHintDto hint) =>
        data.PathOf(hint.WorkspaceId, hint.FolderId) is { Length: > 0 } path
            ? path
            : data.Workspace(hint.WorkspaceId)?.Name ?? "the same place";

    private static Result? RecommendByRules(
        MasterDataDto data, IReadOnlyList<string> attendeeEmails, string? callerEmail)
    {
        // With no workspaces or no attendees, no rule can match.
        if (data.Workspaces.Count == 0 || attendeeEmails.Count == 0) return null;
        var callerDomain = DomainOf(callerEmail);
        var byWs = new Dictionary<Guid, (WorkspaceDto Ws, int Hits, bool ByAddress, string Domain)>();
        foreach (var raw in attendeeEmails)
        {
            var email = raw.Trim().ToLowerInvariant();
            var domain = DomainOf(email);
            // Attendees on the caller's own domain are skipped, so colleagues never drive the
            // choice; an email without a usable domain is skipped too.
            if (domain == null || (callerDomain != null && domain == callerDomain)) continue;
            // Exact-address entries outrank domain entries.
            var ws = data.Workspaces
                .FirstOrDefault(w => w.CanFile && w.Addresses.Any(a => string.Equals(a, email, StringComparison.OrdinalIgnoreCase)))
                ?? data.Workspaces.FirstOrDefault(w => w.CanFile && w.Domains.Any(d => string.Equals(d, domain, StringComparison.OrdinalIgnoreCase)));
            // Within each pass the first filable workspace in list order wins; an attendee with no
            // match is not counted.
            if (ws == null) continue;
            // The first counted attendee's domain is kept for the reason text. ByAddress stays
            // true once any attendee matched this workspace by exact address.
            byWs[ws.Id] = byWs.TryGetValue(ws.Id, out var h)
                ? (h.Ws, h.Hits + 1, h.ByAddress || ws.Addresses.Any(a => string.Equals(a, email, StringComparison.OrdinalIgnoreCase)), h.Domain)
                : (ws, 1, ws.Addresses.Any(a => string.Equals(a, email, StringComparison.OrdinalIgnoreCase)), domain);
        }
        if (byWs.Count == 0) return null;

        var best = byWs.Values.OrderByDescending(h => h.Hits).ThenByDescending(h => h.ByAddress).First();
        // The first folder in that workspace whose name contains Meeting or Call, in any case, is
        // suggested; with none, the call is filed at workspace level.
        var folder = data.Folders
            .Where(f => f.WorkspaceId == best.Ws.Id)
            .FirstOrDefault(f => f.Name.Contains("Meeting", StringComparison.OrdinalIgnoreCase)
                              || f.Name.Contains("Call", StringComparison.OrdinalIgnoreCase));
        var who = best.Hits == 1 ? "One attendee is" : $"{best.Hits} attendees are";
        return new Result
        {
            WorkspaceId = best.Ws.Id,
            FolderId = folder?.Id,
            MatchCount = best.Hits,
            Reason = $"{who} {best.Domain} contact{(best.Hits == 1 ? "" : "s")} — {best.Ws.Name}"
                     + (folder == null ? "." : $" / {folder.Name}.")
        };
    }

    private static string? DomainOf(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        var at = email.LastIndexOf('@');
        return at > 0 && at < email.Length - 1 ? email[(at + 1)..].ToLowerInvariant() : null;
    }

    /// <summary>The routing prompt for the server's model — candidates from the
    /// generic records model, evidence from the call + MOM. Asks for JSON the
    /// caller re-validates against <see cref="TryParseAi"/>.</summary>
    public static string BuildAiPrompt(MasterDataDto data, FilingHintsDto hints)
    {
        // Caps of 150 workspaces, 40 folders each and 30 attendees bound the prompt's size.
        // TryParseAi checks the reply against all of the data, not just these candidates.
        var candidates = data.Workspaces.Where(w => w.CanFile).Take(150).Select(w => new
        {
            id = w.Id,
            name = w.Name,
            collection = data.Collection(w.CollectionId)?.Name,
            domains = w.Domains,
            folders = data.Folders.Where(f => f.WorkspaceId == w.Id).Take(40).Select(f => new { id = f.Id, path = f.Path })
        });
        const string Prompt = "You classify a recorded business meeting for filing into a company records vault.\n"
            + "Return ONLY JSON: {\"workspaceId\":guid,\"folderId\":guid|null,\"confidence\":\"High|Medium|Low\",\"reason\":\"one sentence naming the evidence\"}\n"
            + "Pick ids only from the candidates. folderId must belong to the workspace you pick, or be null to file at the workspace itself. If nothing fits, return {} and say why in reason.";
        // WorkspaceWord is lowercased and given a plural s, so the heading uses whatever word the
        // data has for a workspace.
        return Prompt
            + "\n\nCANDIDATES (" + data.WorkspaceWord.ToLowerInvariant() + "s you may file into, with their folders): "
            + JsonSerializer.Serialize(candidates)
            + "\n\nMEETING\nTitle: " + hints.Title + "\nAttendees: "
            + string.Join(", ", hints.AttendeeEmails.Take(30))
            + "\nMinutes (first 2000 chars):\n" + hints.MomExcerpt;
    }

    /// <summary>Parse and re-validate the model's answer against real ids — the
    /// model never gets to invent a workspace or folder. Null when nothing
    /// usable (the caller keeps the rules-based recommendation).</summary>
    public static Result? TryParseAi(string? raw, MasterDataDto data)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = raw.Trim();
        // When the reply wraps JSON in a Markdown code fence, the fence's contents are used.
        // Taking the span from the first '{' to the last '}' then drops any surrounding prose.
        var fence = System.Text.RegularExpressions.Regex.Match(text, "```(?:json)?\\s*([\\s\\S]*?)```");
        if (fence.Success) text = fence.Groups[1].Value.Trim();
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        // No braces, or a closing brace before the opening one, means there is no object to parse.
        if (start < 0 || end <= start) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(text[start..(end + 1)]);
            var root = doc.RootElement;
            // A missing, non-string or unparseable id becomes null instead of throwing.
            Guid? GuidOf(string name) => root.TryGetProperty(name, out var g)
                && g.ValueKind == System.Text.Json.JsonValueKind.String && Guid.TryParse(g.GetString(), out var id) ? id : null;
            var ws = data.Workspace(GuidOf("workspaceId"));
            if (ws == null || !ws.CanFile) return null; // never propose outside the allowed set
            var folder = data.Folder(GuidOf("folderId"));
            // A folder from another workspace is dropped rather than rejecting the answer, so the
            // call is filed at workspace level.
            if (folder != null && folder.WorkspaceId != ws.Id) folder = null;
            var reason = root.TryGetProperty("reason", out var r) && r.ValueKind == System.Text.Json.JsonValueKind.String ? r.GetString() : null;
            // A blank reason, or one over 300 characters, is replaced by a generic sentence naming
            // the workspace.
            if (string.IsNullOrWhiteSpace(reason) || reason.Length > 300) reason = "Looks like a " + ws.Name + " meeting.";
            // MatchCount 0 marks a model-based suggestion that has no attendee count behind it.
            return new Result { WorkspaceId = ws.Id, FolderId = folder?.Id, MatchCount = 0, Reason = reason! };
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
