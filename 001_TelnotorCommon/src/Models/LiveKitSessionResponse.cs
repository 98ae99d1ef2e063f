/*
 * Carries what a client needs to join a LiveKit room: the server Url, an access Token, and room
 * and participant identity, plus optional call-ownership and breakout details. SelfTestSubscriber
 * nests a second response of the same type. LiveKitSelfTestResponse pairs publisher and subscriber
 * sessions, both pre-created and never null by default.
 */
using System;

namespace Telnotor.Common.Models;

public sealed class LiveKitSessionResponse
{
    public string RoomName { get; set; } = string.Empty;
    public string ParticipantName { get; set; } = string.Empty;
    public string ParticipantIdentity { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public bool StartWithVideo { get; set; }
    public string? CallId { get; set; }
    public bool IsCallOwner { get; set; }
    public string? BreakoutMainRoom { get; set; }
    public string? BreakoutName { get; set; }
    public DateTime? BreakoutEndsAtUtc { get; set; }
    public LiveKitSessionResponse? SelfTestSubscriber { get; set; }
}

public sealed class LiveKitSelfTestResponse
{
    public string RoomName { get; set; } = string.Empty;
    public LiveKitSessionResponse Publisher { get; set; } = new();
    public LiveKitSessionResponse Subscriber { get; set; } = new();
}
