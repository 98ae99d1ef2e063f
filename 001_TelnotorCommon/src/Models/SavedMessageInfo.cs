namespace Telnotor.Common.Models;

/// <summary>
/// A saved message and where it lives: ConversationId is "a_b" for a direct chat and the group
/// id otherwise.
/// </summary>
public class SavedMessageInfo
{
    public Guid MessageId { get; set; }
    public string ConversationId { get; set; } = string.Empty;
    public string ConversationTitle { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public DateTime SentAtUtc { get; set; }
    public string Preview { get; set; } = string.Empty;
}
