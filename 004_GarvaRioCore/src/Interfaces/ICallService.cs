/*
 * Contract for WebRTC-style call signalling with a target user: sending SDP offers and answers,
 * ICE candidates, call end and mute state, with matching events for those arriving from others,
 * plus connect and disconnect for the current user.
 */
namespace GarvaRio.Core.Interfaces;

public interface ICallService
{
    Task ConnectAsync(string currentUserId);
    Task DisconnectAsync();

    Task SendCallOfferAsync(string targetUserId, string sdpOffer, bool isVideoCall);
    Task SendCallAnswerAsync(string targetUserId, string sdpAnswer);
    Task SendIceCandidateAsync(string targetUserId, string candidate, int sdpMlineIndex, string sdpMid);
    Task EndCallAsync(string targetUserId);

    Task SendMuteStateAsync(string targetUserId, bool isMuted);

    event Action<string, string, string, bool> OnIncomingCallReceived;
    event Action<string, string> OnCallAnswerReceived;
    event Action<string, string, int, string> OnIceCandidateReceived;
    event Action<string> OnCallEnded;
    event Action<string, bool> OnMuteStateChanged; // (senderUserId, isMuted)
}
