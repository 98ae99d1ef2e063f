using Telnotor.Common.Models;

namespace GarvaRio.Core.Interfaces;

/// <summary>
/// Asks the server to open a LiveKit room and mint join tokens.
/// </summary>
public interface ILiveKitService
{
    /// <summary>
    /// isGroup says whether targetId names a group or a user.
    /// </summary>
    Task<LiveKitSessionResponse?> CreateSessionAsync(string currentUserId, string targetId, bool isGroup, bool startWithVideo);

    Task<LiveKitSelfTestResponse> CreateSelfTestSessionAsync();
}
