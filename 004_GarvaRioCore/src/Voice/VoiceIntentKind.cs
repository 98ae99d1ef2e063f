namespace GarvaRio.Core.Voice;

/// <summary>
/// The minimum command set the chat head must understand (DD-1 §19.10). Everything else is
/// <see cref="None"/> — a goodbye, a bare word, a request for something this app cannot do —
/// and produces no action at all (§19.4 ambiguity rule, §19.10).
/// </summary>
public enum VoiceIntentKind
{
    /// <summary>
    /// None is member zero, so an unset intent produces no action rather than a command.
    /// </summary>
    None,

    /// <summary>Stop the session. Also reachable by voice while recording (§19.8).</summary>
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

    /// <summary>The all-chats view, on demand (§19.10).</summary>
    ShowAllChats,

    /// <summary>The calendar view, on demand (§19.10).</summary>
    OpenCalendar,

    /// <summary>Start an outgoing voice call with a named person (§19.10). Confirmed before dialling (§19.8).</summary>
    CallPerson,

    /// <summary>Start an outgoing video call with a named person. Same confirmation rule (§19.8).</summary>
    VideoCallPerson,
}
