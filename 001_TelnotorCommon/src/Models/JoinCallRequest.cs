/*
 * JoinCallRequest describes a pending request to join a group call: string ids throughout and
 * CreatedUtc set at construction. JoinRequestAck answers with a JoinCallRequestResult, an optional
 * RequestId and an optional LiveKit session.
 */
using Telnotor.Common.enums;
using System;

namespace Telnotor.Common.Models;

public sealed class JoinCallRequest
{
    public string RequestId { get; set; } = string.Empty;
    public string GroupId { get; set; } = string.Empty;
    public bool IsVideo { get; set; }
    public string RequesterId { get; set; } = string.Empty;
    public string RequesterDisplayName { get; set; } = string.Empty;
    public string RoomName { get; set; } = string.Empty;
    public string LiveKitUrl { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

public sealed class JoinRequestAck
{
    public JoinCallRequestResult Result { get; set; }
    public string? RequestId { get; set; }
    public LiveKitSessionResponse? Session { get; set; }
}
