namespace GarvaRio.Core.Calls.Native;

/// <summary>
/// A call track: participant identity, track sid, kind and source.
/// </summary>
public sealed record CallTrackInfo(string Identity, string TrackSid, string Kind, string Source);
