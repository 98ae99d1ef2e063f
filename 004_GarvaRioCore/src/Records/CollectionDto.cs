using System;
using System.Text.Json.Serialization;

namespace GarvaRio.Core.Records
{
    /// <summary>A named group of workspaces, listed by <see cref="SortOrder"/>.</summary>
    public sealed class CollectionDto
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("sortOrder")]
        public int SortOrder { get; set; }
    }
}
