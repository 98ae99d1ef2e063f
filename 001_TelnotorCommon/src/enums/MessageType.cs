namespace Telnotor.Common.enums;

/// <summary>
/// Kinds of chat message; the card kinds carry a JSON body rather than text.
/// </summary>
public enum MessageType
{
    Text,
    Image,
    File,
    /// <summary>Meeting/system-info line. Center-aligned, no avatar.</summary>
    System,
    CallStart,
    CallEnd,
    /// <summary>Meeting invitation card; body is a JSON payload rendered as a card.</summary>
    MeetingInvite,
    /// <summary>Poll card; body is a JSON payload.</summary>
    Poll,
    /// <summary>Event card (title, time, place, guest list, Going/Maybe/Not Going); body is a JSON payload.</summary>
    Event,
}
