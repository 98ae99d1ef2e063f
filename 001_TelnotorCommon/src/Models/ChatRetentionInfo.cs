/*
 * Holds an optional company-wide day count plus per-group counts keyed by string.
 */
namespace Telnotor.Common.Models
{
    public sealed class ChatRetentionInfo
    {
        public int? CompanyDays { get; set; }
        public Dictionary<string, int> GroupDays { get; set; } = new();
    }
}
