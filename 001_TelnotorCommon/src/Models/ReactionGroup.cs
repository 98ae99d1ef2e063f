namespace Telnotor.Common.Models;

/// <summary>
/// The reactions of one emoji on a message, as a chip shows them: how many, and whether the
/// current user is among them.
/// </summary>
public record ReactionGroup(Guid MessageId, string Emoji, int Count, bool ReactedByMe);
