using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GarvaRio.Core.Records
{
    /// <summary>
    /// What the filing sheet needs before it can offer locations (<c>GET api/meetings/filing/context</c>):
    /// the master data for <see cref="FilingTreeBuilder.Build"/>, the user's recent lookups for its
    /// "Recent Lookups" area, and the learned filing memory for <see cref="MeetingRecommendation.Recommend"/>.
    /// </summary>
    public sealed class FilingContextDto
    {
        [JsonPropertyName("masterData")]
        public MasterDataDto MasterData { get; set; } = new();

        [JsonPropertyName("recentLookups")]
        public List<RecentLocationDto> RecentLookups { get; set; } = new();

        [JsonPropertyName("memory")]
        public List<MemoryHintDto> Memory { get; set; } = new();
    }
}
