using System.Text.Json.Serialization;

namespace GarvaRio.Core.Records
{
    /// <summary>
    /// One source an Ask answer was drawn from: a record in the vault (a filed chat or meeting),
    /// with the link that opens it.
    /// </summary>
    public sealed class AskCitationDto
    {
        [JsonPropertyName("recordId")]
        public Guid RecordId { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("workspaceId")]
        public Guid? WorkspaceId { get; set; }

        [JsonPropertyName("folderId")]
        public Guid? FolderId { get; set; }

        [JsonPropertyName("url")]
        public string? Url { get; set; }

        /// <summary>Where the record is filed, filled from the master data by the view model.</summary>
        [JsonIgnore]
        public string Location { get; set; } = string.Empty;

        /// <summary>The row text: the title, and where it is filed when known.</summary>
        [JsonIgnore]
        public string Display => Location.Length > 0 ? $"{Title} — {Location}" : Title;
    }
}
