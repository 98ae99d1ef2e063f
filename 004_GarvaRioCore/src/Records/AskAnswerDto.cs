using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GarvaRio.Core.Records
{
    /// <summary>The vault's answer to an Ask question, with the records it was drawn from.</summary>
    public sealed class AskAnswerDto
    {
        [JsonPropertyName("answer")]
        public string Answer { get; set; } = string.Empty;

        [JsonPropertyName("citations")]
        public List<AskCitationDto> Citations { get; set; } = new();
    }
}
