namespace Telnotor.Common.Models;

/// <summary>
/// One user's emoji on one message. The hub pushes whole lists of these and the local database
/// stores them as JSON text.
/// </summary>
public class MessageReaction
{
    public Guid UserId { get; set; }
    public string Emoji { get; set; } = string.Empty;
}
