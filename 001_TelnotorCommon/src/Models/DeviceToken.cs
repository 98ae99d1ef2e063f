/*
 * Holds a push token registered for a user, with Platform defaulting to "android" and both
 * timestamps set at construction.
 */
namespace Telnotor.Common.Models;

public class DeviceToken
{
    public Guid UserId { get; set; }
    public string Token { get; set; } = string.Empty;
    public string Platform { get; set; } = "android";
    public string? AppVersion { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
