namespace Telnotor.Common.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>A person as the poll and event DTOs name them.</summary>
    public record PersonDto(string UserId, string Name);

    /// <summary>One option of a poll with the people who chose it.</summary>
    public record PollOptionDto(Guid Id, string Text, List<PersonDto> Voters);

    /// <summary>A poll as the hub sends it; the message id is the poll card's message.</summary>
    public record PollDto(
        Guid MessageId,
        string CreatorId,
        string Question,
        bool AllowMultiple,
        bool Closed,
        List<PollOptionDto> Options);
}
