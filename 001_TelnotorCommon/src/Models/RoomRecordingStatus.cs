namespace Telnotor.Common.Models;

/// <summary>
/// Recording status for a LiveKit room (Egress). Cached in the Telnotor API.
/// </summary>
public record RoomRecordingStatus(
    bool IsRecording,
    string? EgressId = null,
    string? RecorderUserId = null);
