// Stands in for the chat server's meeting-room methods on the hub ({ApiBaseUrl}/chathub), as the
// client's SignalRChatService and MeetingLobbyViewModel call them. Guests knock through a meeting's
// guest link (MeetingsApi) and wait in MeetingStore; the meeting's organizer and attendees decide.
//
//   GetMeetingLobby(roomName) -> List<MeetingLobbyGuest>     the guests waiting, in the order they knocked
//   AdmitMeetingGuest(roomName, requestId) / DenyMeetingGuest(roomName, requestId) -> LobbyDecisionResult
//                                                            "no longer waiting" when someone decided first
//   GetRoomRecordingStatus(roomName) -> RoomRecordingStatus  never recording: no recorder runs here (RecordingApi)
// Every change to a lobby goes to the meeting's people as MeetingLobbyChanged(roomName).
using Microsoft.AspNetCore.SignalR;
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

public sealed partial class ChatHub
{
    public List<MeetingLobbyGuest> GetMeetingLobby(string roomName)
    {
        var me = Me;
        lock (Meetings.Gate)
        {
            if (Meetings.ByRoom(roomName) is not { } meeting) return new List<MeetingLobbyGuest>();
            if (!meeting.Involves(me.Id)) throw new HubException("You are not in this meeting.");
            return Meetings.Waiting(roomName)
                .Select(g => new MeetingLobbyGuest { RequestId = g.RequestId, Name = g.Name, RequestedUtc = g.RequestedUtc })
                .ToList();
        }
    }

    public Task<LobbyDecisionResult> AdmitMeetingGuest(string roomName, string requestId) => DecideAsync(roomName, requestId, admit: true);

    public Task<LobbyDecisionResult> DenyMeetingGuest(string roomName, string requestId) => DecideAsync(roomName, requestId, admit: false);

    public RoomRecordingStatus GetRoomRecordingStatus(string roomName) => new(IsRecording: false);

    private async Task<LobbyDecisionResult> DecideAsync(string roomName, string requestId, bool admit)
    {
        var me = Me;
        List<string> people;
        lock (Meetings.Gate)
        {
            if (Meetings.ByRoom(roomName) is not { } meeting || !meeting.Involves(me.Id))
                return new LobbyDecisionResult { Ok = false, Error = "You are not in this meeting." };
            var guest = Meetings.FindGuest(requestId);
            if (guest is null || guest.RoomName != roomName || guest.Status != "waiting")
                return new LobbyDecisionResult { Ok = false, Error = "That guest is no longer waiting." };
            guest.Status = admit ? "admitted" : "denied";
            if (admit)
                guest.Session = LiveKit.Session(new StubUser(Guid.NewGuid(), guest.Name, string.Empty, null, null), roomName,
                    "guest-" + guest.RequestId, startWithVideo: false);
            people = meeting.People.Select(UserGroup).ToList();
        }
        await Clients.Groups(people).SendAsync("MeetingLobbyChanged", roomName);
        return new LobbyDecisionResult { Ok = true };
    }
}
