namespace Telnotor.Common.Models;

/// <summary>
/// Client sends this when requesting a LiveKit session token.
/// </summary>
public sealed class LiveKitSessionRequest
{
    public string CurrentUserId { get; set; } = string.Empty;
    public string TargetId { get; set; } = string.Empty;
    public bool IsGroup { get; set; }
    public bool StartWithVideo { get; set; }
}
