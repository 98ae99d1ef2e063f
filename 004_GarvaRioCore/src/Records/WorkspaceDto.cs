using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GarvaRio.Core.Records
{
    /// <summary>A records workspace from the master data: where it sits, who may file, and the
    /// addresses and domains that point filing recommendations at it.</summary>
    public sealed class WorkspaceDto
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("collectionId")]
        public Guid? CollectionId { get; set; }

        [JsonPropertyName("canFile")]
        public bool CanFile { get; set; }

        [JsonPropertyName("isFavourite")]
        public bool IsFavourite { get; set; }

        [JsonPropertyName("accessType")]
        public WorkspaceAccessType AccessType { get; set; }

        [JsonPropertyName("status")]
        public WorkspaceStatus Status { get; set; }

        [JsonPropertyName("addresses")]
        public List<string> Addresses { get; set; } = new();

        [JsonPropertyName("domains")]
        public List<string> Domains { get; set; } = new();
    }
}
