using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarvaRio.Core.Support;

/// <summary>
/// Single place that decides how support JSON is read and written: web defaults (camelCase,
/// case-insensitive reads) with nothing ignored on write.
/// </summary>
internal static class SupportJson
{
    /// <summary>
    /// One shared instance: System.Text.Json caches type metadata per options object. After its
    /// first use for serialising the options are read-only, so never modify them.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };
}
