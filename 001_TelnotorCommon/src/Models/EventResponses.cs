/*
 * Immutable records carrying a chat event with its per-user responses, and the chat message paired
 * with a newly created poll or event.
 */
namespace Telnotor.Common.Models
{
    using System;
    using System.Collections.Generic;

    public record EventResponseDto(string UserId, string Name, EventResponseKind Response);

    /// <summary>
    /// EventView.From marks StartUtc and EndUtc as UTC whatever their Kind, and reads a non-empty
    /// RoomName as the event having a call.
    /// </summary>
    public record ChatEventDto(
        Guid MessageId,
        string ConversationId,
        string CreatorId,
        string Title,
        string? Description,
        DateTime StartUtc,
        DateTime EndUtc,
        string? Location,
        string? RoomName,
        long? CalendarEventId,
        bool Cancelled,
        List<EventResponseDto> Responses);

    public record PollCreatedDto(ChatMessage Message, PollDto Poll);

    public record EventCreatedDto(ChatMessage Message, ChatEventDto Event);
}
