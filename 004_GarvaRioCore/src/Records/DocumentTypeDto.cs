using System;
using System.Text.Json.Serialization;

namespace GarvaRio.Core.Records
{
    /// <summary>A document type a filing may be tagged with (the <c>documentTypeId</c> of a filing request).</summary>
    public sealed class DocumentTypeDto
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;
    }
}
