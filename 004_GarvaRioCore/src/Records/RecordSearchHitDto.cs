using System.Text.Json.Serialization;

namespace GarvaRio.Core.Records
{
    /// <summary>A vault record found by a search, which a call or chat can be linked to.</summary>
    public sealed class RecordSearchHitDto
    {
        [JsonPropertyName("recordId")]
        public Guid RecordId { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("path")]
        public string? Path { get; set; }

        [JsonIgnore]
        public string Display => string.IsNullOrWhiteSpace(Path) ? Title : $"{Title} — {Path}";
    }
}
