using System.Collections.Generic;

namespace Telnotor.Common.Models;

/// <summary>One member placed into a breakout room.</summary>
public sealed class BreakoutMember
{
    public string Id   { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>A breakout group.</summary>
public sealed class BreakoutRoomInfo
{
    public string Id   { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<BreakoutMember> Members { get; set; } = new();
}

/// <summary>The host's split: the main room plus the breakout groups.</summary>
public sealed class BreakoutPlan
{
    public string MainRoom { get; set; } = string.Empty;
    public List<BreakoutRoomInfo> Rooms { get; set; } = new();
    /// <summary>
    /// Length of the breakout session in minutes.
    /// </summary>
    public int Minutes { get; set; }
}

/// <summary>Breakout state as the caller sees it; <see cref="MyRoomId"/> is the caller's own placement.</summary>
public sealed class BreakoutState
{
    public bool Open { get; set; }
    /// <summary>
    /// Null when the caller is not placed in any room.
    /// </summary>
    public string? MyRoomId { get; set; }
    public List<BreakoutRoomInfo> Rooms { get; set; } = new();
    /// <summary>
    /// Null when no end time is set.
    /// </summary>
    public DateTime? EndsAtUtc { get; set; }
    public string HostId { get; set; } = string.Empty;
    public string HostName { get; set; } = string.Empty;
}

/// <summary>Outcome of a breakout operation.</summary>
public sealed class BreakoutResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public BreakoutState? State { get; set; }
    /// <summary>
    /// Join details for the caller's room, when the operation hands one out.
    /// </summary>
    public LiveKitSessionResponse? Session { get; set; }
}
