namespace GarvaRio.Core.Voice;

/// <summary>
/// The minimum command set the chat head must understand. Everything else is
/// <see cref="None"/> — a goodbye, a bare word, a request for something this app cannot do —
/// and produces no action at all.
/// </summary>
public enum VoiceIntentKind
{
    /// <summary>
    /// None is member zero, so an unset intent produces no action rather than a command.
    /// </summary>
    None,

    /// <summary>Stop the session. Also reachable by voice while recording.</summary>
    Cancel,
    OpenChatWith,
    ShowUnread,
    ReadLatest,
    SendMessageTo,
    ReplySaying,
    SearchMessages,
    /// <summary>
    /// Help has no matching method on IChatVoiceActionService, and neither do Cancel and None.
    /// </summary>
    Help,

    /// <summary>The all-chats view, on demand.</summary>
    ShowAllChats,

    /// <summary>The calendar view, on demand.</summary>
    OpenCalendar,

    /// <summary>Start an outgoing voice call with a named person. Confirmed before dialling.</summary>
    CallPerson,

    /// <summary>Start an outgoing video call with a named person. Same confirmation rule.</summary>
    VideoCallPerson,
}
