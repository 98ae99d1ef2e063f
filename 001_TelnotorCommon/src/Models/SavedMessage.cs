/*
 * Links a user to a message they saved, stamped with creation time in UTC.
 */
namespace Telnotor.Common.Models;

public class SavedMessage
{
    public Guid UserId { get; set; }
    public Guid MessageId { get; set; }
    public DateTime SavedAtUtc { get; set; } = DateTime.UtcNow;
}
