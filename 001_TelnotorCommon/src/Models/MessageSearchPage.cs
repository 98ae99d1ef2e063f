namespace Telnotor.Common.Models;

/// <summary>
/// One page of message search hits, newest first; NextBefore is the cursor of the next page and
/// null on the last one.
/// </summary>
public class MessageSearchPage
{
    public List<MessageSearchHit> Hits { get; set; } = new();
    public DateTime? NextBefore { get; set; }
}

/// <summary>A message that matched a search; TargetId is the chat row's StringId.</summary>
public class MessageSearchHit
{
    public Guid MessageId { get; set; }
    public string TargetId { get; set; } = string.Empty;
    public string ChatName { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    /// <summary>The attachment's name when the hit is a file, else null.</summary>
    public string? FileName { get; set; }
    /// <summary>The matched text around the query.</summary>
    public string Snippet { get; set; } = string.Empty;
}
