namespace GarvaRio.Core.Calls.Native;

/// <summary>
/// The LiveKit side of a native call, behind an interface so the call logic can run
/// against a fake.
///
/// <para>
/// Participant identity is the person's identity with an optional device tag after ~,
/// i.e. "{email}~{tag}".
/// </para>
/// </summary>
public interface ICallMediaEngine
{
    /// <summary>Join the room at <paramref name="url"/> with <paramref name="token"/>.</summary>
    void Connect(string url, string token, bool startMicrophone, bool startCamera);

    /// <summary>
    /// Turns the local microphone on or off during the call. The mic can start on already via
    /// Connect.
    /// </summary>
    void SetMicrophoneEnabled(bool enabled);

    void SetCameraEnabled(bool enabled);

    /// <summary>Flip between the front and rear camera on a device that has both.</summary>
    void SwitchCamera();

    /// <summary>
    /// Sends the bytes to the room. Other participants get them through DataReceived with the
    /// sender's identity.
    /// </summary>
    void PublishData(byte[] payload, bool reliable);

    /// <summary>
    /// Microphones available right now, by name.
    /// </summary>
    IReadOnlyList<string> GetAudioDevices();

    /// <summary>The microphone in use now.</summary>
    string GetSelectedAudioDevice();

    /// <summary>Use this microphone for the call (any name from GetAudioDevices).</summary>
    void SelectAudioDevice(string name);

    void Disconnect();

    event Action<string>? Connected;                       // room name
    event Action<string>? ConnectFailed;                   // reason
    event Action<string>? Disconnected;                    // reason
    event Action? Reconnecting;
    event Action? Reconnected;

    /// <summary>
    /// Metadata is a JSON string that may carry "user" and "device" keys for naming a person's
    /// other device.
    /// </summary>
    event Action<string, string>? ParticipantJoined;       // identity, metadata JSON
    event Action<string>? ParticipantLeft;                 // identity

    event Action<CallTrackInfo>? TrackSubscribed;
    /// <summary>
    /// Carries only the sid and kind, with no identity. Map the sid back to its tile yourself.
    /// </summary>
    event Action<string, string>? TrackUnsubscribed;       // sid, kind

    event Action<string, string, bool>? TrackMuted;        // sid, kind, muted
    event Action<IReadOnlyList<string>>? ActiveSpeakers;   // identities
    /// <summary>
    /// Quality words match the tile's Quality values, apart from its initial "unknown".
    /// </summary>
    event Action<string, string>? ConnectionQuality;       // identity, excellent|good|poor|lost
    event Action<string, byte[]>? DataReceived;            // from identity, payload
    event Action<string, string>? Error;                   // operation, message
}
