// Stands in for the LiveKit server's side of the chat server: the media server itself is not rebuilt,
// only the join sessions are. A session names the room, the participant identity and the LiveKit URL
// (setting LiveKit:Url, default ws://localhost:7880), with a join token signed HS256 under a key made
// at start, in LiveKit's grant shape: iss = API key, sub = identity, name, nbf/exp, and a "video" grant
// {room, roomJoin, canPublish, canSubscribe, canPublishData}.
using System.Security.Cryptography;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

/// <summary>Mints LiveKit join sessions.</summary>
public sealed class LiveKitTokens
{
    public const string ApiKey = "stub-livekit";
    private static readonly TimeSpan Lifetime = TimeSpan.FromHours(6);

    private readonly JsonWebTokenHandler _handler = new();
    private readonly SymmetricSecurityKey _key = new(RandomNumberGenerator.GetBytes(32));

    public LiveKitTokens(string url) => Url = url;

    /// <summary>The LiveKit server URL handed out with every session.</summary>
    public string Url { get; }

    /// <summary>A session for <paramref name="user"/> in <paramref name="room"/> under <paramref name="identity"/>.</summary>
    public LiveKitSessionResponse Session(StubUser user, string room, string identity, bool startWithVideo,
        string? callId = null, bool isCallOwner = false)
    {
        var now = DateTime.UtcNow;
        var token = _handler.CreateToken(new SecurityTokenDescriptor
        {
            Issuer = ApiKey,
            NotBefore = now,
            IssuedAt = now,
            Expires = now + Lifetime,
            Claims = new Dictionary<string, object>
            {
                ["sub"] = identity,
                ["name"] = user.DisplayName,
                ["video"] = new Dictionary<string, object>
                {
                    ["room"] = room,
                    ["roomJoin"] = true,
                    ["canPublish"] = true,
                    ["canSubscribe"] = true,
                    ["canPublishData"] = true,
                },
            },
            SigningCredentials = new SigningCredentials(_key, SecurityAlgorithms.HmacSha256),
        });
        return new LiveKitSessionResponse
        {
            RoomName = room,
            ParticipantName = user.DisplayName,
            ParticipantIdentity = identity,
            Url = Url,
            Token = token,
            StartWithVideo = startWithVideo,
            CallId = callId,
            IsCallOwner = isCallOwner,
        };
    }
}
