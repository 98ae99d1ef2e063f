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
}
