namespace Telnotor.Common.enums;

/// <summary>
/// The kind of client app connected to the API. Declared by the client at
/// login (Desktop/Android = <see cref="Interactive"/>, Worker =
/// <see cref="BackgroundSync"/>) and surfaced on presence so the server can
/// route real-time events away from background processes and busy devices.
/// </summary>
public enum ClientType
{
    Interactive,
    /// <summary>
    /// Worker processes that sync mail and are not meant to get real-time events.
    /// </summary>
    BackgroundSync,

    /// <summary>
    /// An interactive app that has stopped IMAP polling because the user is
    /// away. The server should still route real-time events to it.
    /// </summary>
    RealtimeIdle
}
