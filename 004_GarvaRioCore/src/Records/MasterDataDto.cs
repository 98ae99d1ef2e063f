/*
 * Defines the JSON shapes for filing records. MasterDataDto is a snapshot of collections,
 * workspaces, folders, document types and recent locations, with lookups by id and a readable path
 * built from a workspace, its collection and an optional folder. MeetingFilingDto tracks one
 * recording's filing job and turns its status string into display text. FilingHintsDto and
 * MemoryHintDto carry meeting details and remembered filing choices. FilingTreeNode is a plain
 * recursive tree node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace GarvaRio.Core.Records
{
    public sealed class MasterDataDto
    {
        /// <summary>
        /// Etag and the list properties start non-null, so a payload that omits them yields an
        /// empty string or empty list rather than null.
        /// </summary>
        [JsonPropertyName("etag")]
        public string Etag { get; set; } = string.Empty;

        [JsonPropertyName("vocabulary")]
        public string Vocabulary { get; set; } = "Workspace";

        /// <summary>
        /// Falls back to "Workspace" when Vocabulary is null, empty or whitespace, so a payload
        /// with "vocabulary": "" still shows "Workspace".
        /// </summary>
        [JsonIgnore]
        public string WorkspaceWord => !string.IsNullOrWhiteSpace(Vocabulary) ? Vocabulary : "Workspace";

        /// <summary>
        /// Defaults to 24 when the payload omits the field.
        /// </summary>
        [JsonPropertyName("unfileWindowHours")]
        public int UnfileWindowHours { get; set; } = 24;

        [JsonPropertyName("myGroups")]
        public List<RecordsGroupKind> MyGroups { get; set; } = new();

        [JsonPropertyName("collections")]
        public List<CollectionDto> Collections { get; set; } = new();

        [JsonPropertyName("workspaces")]
        public List<WorkspaceDto> Workspaces { get; set; } = new();

        [JsonPropertyName("folders")]
        public List<FolderDto> Folders { get; set; } = new();

        [JsonPropertyName("documentTypes")]
        public List<DocumentTypeDto> DocumentTypes { get; set; } = new();

        [JsonPropertyName("recentLocations")]
        public List<RecentLocationDto> RecentLocations { get; set; } = new();

        /// <summary>
        /// Each lookup returns null for a null id or when nothing matches. If ids repeat, the first
        /// entry in list order wins.
        /// </summary>
        public WorkspaceDto? Workspace(Guid? id) => id is null ? null : Workspaces.FirstOrDefault(w => w.Id == id.Value);
        public FolderDto? Folder(Guid? id) => id is null ? null : Folders.FirstOrDefault(f => f.Id == id.Value);
        public CollectionDto? Collection(Guid? id) => id is null ? null : Collections.FirstOrDefault(c => c.Id == id.Value);

        /// <summary>
        /// Returns an empty string when the workspace is not found. A missing collection or an
        /// unknown folderId is simply left out. For example, collection "Legal", workspace
        /// "Contracts" and folder path "/a/b/" give "Legal / Contracts / a / b".
        /// </summary>
        public string PathOf(Guid? workspaceId, Guid? folderId = null)
        {
            var ws = Workspace(workspaceId);
            if (ws is null) return string.Empty;
            var col  = Collection(ws.CollectionId);
            var segs = new List<string>();
            if (col is not null) segs.Add(col.Name);
            segs.Add(ws.Name);
            var f = Folder(folderId);
            // RemoveEmptyEntries drops leading, trailing and doubled slashes, so they add no empty
            // segments between the " / " separators.
            if (f is not null) segs.AddRange(f.Path.Split('/', StringSplitOptions.RemoveEmptyEntries));
            return string.Join(" / ", segs);
        }
    }

    /// <summary>
    /// Path is stored as received rather than rebuilt with PathOf, and FolderId may be null.
    /// </summary>
    public sealed class RecentLocationDto
    {
        [JsonPropertyName("workspaceId")]
        public Guid WorkspaceId { get; set; }

        [JsonPropertyName("folderId")]
        public Guid? FolderId { get; set; }

        [JsonPropertyName("path")]
        public string Path { get; set; } = string.Empty;

        [JsonPropertyName("lastUsedAt")]
        public DateTimeOffset LastUsedAt { get; set; }
    }

    /// <summary>
    /// Has no JsonPropertyName attributes, so serialized names follow the property names and the
    /// serializer options. Children nests nodes to any depth.
    /// </summary>
    public sealed class FilingTreeNode
    {
        public Guid? Id { get; set; }
        public Guid? WorkspaceId { get; set; }
        public string Kind { get; set; } = "Area";
        public string Name { get; set; } = string.Empty;
        public string? Path { get; set; }
        public bool CanFile { get; set; }
        public int Count { get; set; }
        public List<FilingTreeNode> Children { get; set; } = new();
    }

    public sealed class MeetingFilingDto
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("recordingId")]
        public Guid RecordingId { get; set; }

        [JsonPropertyName("workspaceId")]
        public Guid WorkspaceId { get; set; }

        [JsonPropertyName("folderId")]
        public Guid? FolderId { get; set; }

        [JsonPropertyName("sensitivity")]
        public string Sensitivity { get; set; } = "Internal";

        [JsonPropertyName("status")]
        public string Status { get; set; } = "Pending";

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("recordId")]
        public Guid? RecordId { get; set; }

        [JsonPropertyName("path")]
        public string? Path { get; set; }

        [JsonPropertyName("createdUtc")]
        public DateTime CreatedUtc { get; set; }

        [JsonPropertyName("completedUtc")]
        public DateTime? CompletedUtc { get; set; }

        /// <summary>
        /// IsDone and IsFailed compare exact, case-sensitive strings. Any other status, such as
        /// "Pending" or "Copying", counts as neither.
        /// </summary>
        [JsonIgnore]
        public bool IsDone => Status == "Success";
        [JsonIgnore]
        public bool IsFailed => Status == "Failed";

        /// <summary>
        /// Copying shows "the Vault" when Path is null, and Failed shows a generic message when
        /// Error is null. Every unrecognized status, including the default "Pending", shows the
        /// waiting text.
        /// </summary>
        [JsonIgnore]
        public string StatusText => Status switch
        {
            "Success" => $"✓ Filed to {Path}",
            "Failed"  => $"! {Error ?? "Filing failed."}",
            "Copying" => $"⧗ Filing into {Path ?? "the Vault"}…",
            _         => "⧗ Waiting to file…"
        };
    }

    public sealed class FilingHintsDto
    {
        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("callerEmail")]
        public string? CallerEmail { get; set; }

        /// <summary>
        /// Defaults to an empty list, but an explicit JSON null would still set it to null.
        /// </summary>
        [JsonPropertyName("attendeeEmails")]
        public List<string> AttendeeEmails { get; set; } = new();

        [JsonPropertyName("participantsHash")]
        public string? ParticipantsHash { get; set; }

        [JsonPropertyName("momExcerpt")]
        public string? MomExcerpt { get; set; }
    }

    /// <summary>
    /// Pairs a Key with a workspace, an optional folder and an optional document type, plus a Hits
    /// counter and LastUsedAt.
    /// </summary>
    public sealed class MemoryHintDto
    {
        [JsonPropertyName("key")]
        public string Key { get; set; } = string.Empty;

        [JsonPropertyName("workspaceId")]
        public Guid WorkspaceId { get; set; }

        [JsonPropertyName("folderId")]
        public Guid? FolderId { get; set; }

        [JsonPropertyName("documentTypeId")]
        public Guid? DocumentTypeId { get; set; }

        [JsonPropertyName("hits")]
        public int Hits { get; set; }

        [JsonPropertyName("lastUsedAt")]
        public DateTimeOffset LastUsedAt { get; set; }

        [JsonPropertyName("filedByName")]
        public string? FiledByName { get; set; }
    }

}
