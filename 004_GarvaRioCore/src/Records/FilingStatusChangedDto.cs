using System;
using System.Text.Json.Serialization;

namespace GarvaRio.Core.Records
{
    /// <summary>
    /// Hub push (<c>FilingStatusChanged</c>) when a filing moves on: which filing, of which meeting
    /// or chat, and its new status with the same values as <see cref="MeetingFilingDto.Status"/>.
    /// </summary>
    public sealed class FilingStatusChangedDto
    {
        [JsonPropertyName("filingId")]
        public Guid FilingId { get; set; }

        [JsonPropertyName("meetingId")]
        public Guid? MeetingId { get; set; }

        [JsonPropertyName("conversationId")]
        public string? ConversationId { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; } = "Pending";

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("path")]
        public string? Path { get; set; }
    }
}
