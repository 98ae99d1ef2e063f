// Stands in for the records vault behind the chat server's filing routes and the portal's records
// routes. Records management is not rebuilt: the master data (collections, workspaces, folders,
// document types) is read from the data file stubs/records.json, and what is filed is kept in memory as
// a filing row and a vault record (a title and where it is filed), with the links made to records.
// Shared by RecordsApi (chat host) and PortalServer.Records.cs (portal host).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarvaRio.Stubs.Servers;

/// <summary>The records stand-in's master data and vault. Every member takes the one lock.</summary>
public sealed class RecordsStore
{
    public sealed record Collection(Guid Id, string Name, int SortOrder);

    public sealed record Workspace(Guid Id, string Name, Guid? CollectionId, bool CanFile, bool IsFavourite, int AccessType, int Status,
        List<string> Addresses, List<string> Domains);

    public sealed record Folder(Guid Id, Guid WorkspaceId, Guid? ParentId, string Name, string Path);

    public sealed record DocumentType(Guid Id, string Name);

    /// <summary>The master data as the client's filing sheet reads it (MasterDataDto).</summary>
    public sealed record MasterData(string Vocabulary, int UnfileWindowHours, List<Collection> Collections, List<Workspace> Workspaces,
        List<Folder> Folders, List<DocumentType> DocumentTypes)
    {
        public string Etag { get; set; } = string.Empty;
        public List<int> MyGroups { get; init; } = new();
        public List<object> RecentLocations { get; init; } = new();
    }

    /// <summary>One filing of a call or a chat window, in the shape of the client's MeetingFilingDto.</summary>
    public sealed record Filing(Guid Id, Guid RecordingId, Guid WorkspaceId, Guid? FolderId, string Sensitivity, string Status,
        string? Error, Guid? RecordId, string? Path, DateTime CreatedUtc, DateTime? CompletedUtc)
    {
        [JsonIgnore] public Guid FiledBy { get; init; }
        [JsonIgnore] public Guid? MeetingId { get; init; }
        [JsonIgnore] public string? ConversationId { get; init; }
    }

    /// <summary>A record in the vault: what was filed, where, and the calls and chats linked to it.</summary>
    public sealed record VaultRecord(Guid Id, string Title, string Path, Guid WorkspaceId, Guid? FolderId)
    {
        public List<(Guid? MeetingId, string? ConversationId)> Links { get; } = new();
    }

    private readonly object _gate = new();
    private readonly List<Filing> _filings = new();
    private readonly List<VaultRecord> _records = new();

    public RecordsStore(string recordsFile)
    {
        var text = File.ReadAllText(recordsFile);
        Master = JsonSerializer.Deserialize<MasterData>(text, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException($"{recordsFile} holds no master data.");
        Master.Etag = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)))[..16].ToLowerInvariant();
    }

    public MasterData Master { get; }

    /// <summary>"Collection / Workspace / Folder / Sub-folder", as the client's MasterDataDto.PathOf writes it.</summary>
    public string PathOf(Workspace workspace, Folder? folder)
    {
        var parts = new List<string>();
        if (Master.Collections.FirstOrDefault(c => c.Id == workspace.CollectionId) is { } collection) parts.Add(collection.Name);
        parts.Add(workspace.Name);
        if (folder is not null) parts.AddRange(folder.Path.Split('/', StringSplitOptions.RemoveEmptyEntries));
        return string.Join(" / ", parts);
    }

    /// <summary>Files <paramref name="title"/> into the vault at once: the record and its successful filing row.</summary>
    public Filing FileInto(Guid filedBy, Guid? meetingId, string? conversationId, string title, Workspace workspace, Folder? folder,
        string sensitivity)
    {
        var path = PathOf(workspace, folder);
        var now = DateTime.UtcNow;
        var record = new VaultRecord(Guid.NewGuid(), title, path, workspace.Id, folder?.Id);
        var filing = new Filing(Guid.NewGuid(), meetingId ?? Guid.Empty, workspace.Id, folder?.Id, sensitivity, "Success", null,
            record.Id, path, now, now) { FiledBy = filedBy, MeetingId = meetingId, ConversationId = conversationId };
        lock (_gate)
        {
            _records.Add(record);
            _filings.Add(filing);
        }
        return filing;
    }

    /// <summary>The filings of a call or of a chat, newest first.</summary>
    public List<Filing> FilingsOf(Guid? meetingId, string? conversationId)
    {
        lock (_gate)
            return _filings.Where(f => meetingId is not null ? f.MeetingId == meetingId : f.ConversationId == conversationId)
                .OrderByDescending(f => f.CreatedUtc).ToList();
    }

    /// <summary>Where the user filed lately (each place once, the latest first), as the sheet's "Recent Lookups".</summary>
    public List<object> RecentLookups(Guid userId)
    {
        lock (_gate)
            return _filings.Where(f => f.FiledBy == userId).OrderByDescending(f => f.CreatedUtc)
                .DistinctBy(f => (f.WorkspaceId, f.FolderId)).Take(5)
                .Select(f => (object)new { workspaceId = f.WorkspaceId, folderId = f.FolderId, path = f.Path, lastUsedAt = new DateTimeOffset(f.CreatedUtc) })
                .ToList();
    }

    /// <summary>The records whose title or place holds <paramref name="query"/>, newest first.</summary>
    public List<VaultRecord> Search(string query)
    {
        lock (_gate)
            return _records.Where(r => r.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                                       || r.Path.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Reverse().ToList();
    }

    /// <summary>Links a call or a chat to the record; false when there is no such record.</summary>
    public bool Link(Guid recordId, Guid? meetingId, string? conversationId)
    {
        lock (_gate)
        {
            if (_records.FirstOrDefault(r => r.Id == recordId) is not { } record) return false;
            if (!record.Links.Contains((meetingId, conversationId))) record.Links.Add((meetingId, conversationId));
            return true;
        }
    }
}
