using System;
using System.Text.Json.Serialization;

namespace GarvaRio.Core.Records
{
    /// <summary>A folder inside a workspace. <see cref="Path"/> is '/'-separated from the
    /// workspace root; a null <see cref="ParentId"/> is a top-level folder.</summary>
    public sealed class FolderDto
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("workspaceId")]
        public Guid WorkspaceId { get; set; }

        [JsonPropertyName("parentId")]
        public Guid? ParentId { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("path")]
        public string Path { get; set; } = string.Empty;
    }
}
