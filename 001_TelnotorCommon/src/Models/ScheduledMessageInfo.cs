namespace Telnotor.Common.Models;

/// <summary>A message of the open conversation waiting for its send time (UTC).</summary>
public class ScheduledMessageInfo
{
    public Guid Id { get; set; }
    public DateTime SendAtUtc { get; set; }
    public string Preview { get; set; } = string.Empty;
}
