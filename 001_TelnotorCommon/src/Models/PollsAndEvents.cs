namespace Telnotor.Common.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    // ---------------------------------------------------------------------
    // UI view models built from the poll and event DTOs.
    //
    // These hold pure rendering state: display text, counts and
    // per-option fractions.
    // ---------------------------------------------------------------------

    /// <summary>A single row of a poll, with its tally and per-option voters.</summary>
    public sealed class PollOptionView
    {
        public Guid MessageId { get; init; }
        public Guid OptionId { get; init; }
        public string Text { get; init; } = string.Empty;
        public int Count { get; init; }
        public double Fraction { get; init; }
        /// <summary>
        /// Rounds half to even, so a fraction of 0.125 gives 12, not 13. Percents across options
        /// need not add to 100.
        /// </summary>
        public int Percent => (int)Math.Round(Fraction * 100);
        public IReadOnlyList<PersonDto> Voters { get; init; } = [];
        public bool IsMine { get; init; }
        public bool Closed { get; init; }

        /// <summary>"Ann, Bob" — empty string when the option has no votes.</summary>
        public string VotersText => string.Join(", ", Voters.Select(v => v.Name));
    }

    public sealed class PollView
    {
        public Guid MessageId { get; init; }
        public string Question { get; init; } = string.Empty;
        public bool AllowMultiple { get; init; }
        public bool Closed { get; init; }
        public bool IsMine { get; init; }
        public int VoterCount { get; init; }
        public IReadOnlyList<PollOptionView> Options { get; init; } = [];

        public string Summary =>
            (Closed ? "Poll closed · " : string.Empty)
            + (VoterCount == 1 ? "1 vote" : $"{VoterCount} votes")
            + (AllowMultiple && !Closed ? " · select one or more" : string.Empty);

        /// <summary>Show the Close button to the creator while it is still open.</summary>
        public bool CanClose => IsMine && !Closed;

        /// <summary>Build the view-model from a <see cref="PollDto"/> the server sent.</summary>
        public static PollView From(PollDto dto, string currentUserId)
        {
            // A null user id becomes empty so the comparisons below never throw; an empty creator
            // or voter id would then match.
            var me = currentUserId ?? string.Empty;
            // Counts distinct people, not ballots: in a multi-choice poll where Ann picks two
            // options and Bob one, voters is 2 and total ballots 3.
            var voters = dto.Options.SelectMany(o => o.Voters)
                                    .Select(v => v.UserId)
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .Count();

            return new PollView
            {
                MessageId = dto.MessageId,
                Question = dto.Question,
                AllowMultiple = dto.AllowMultiple,
                Closed = dto.Closed,
                IsMine = string.Equals(dto.CreatorId, me, StringComparison.OrdinalIgnoreCase),
                VoterCount = voters,
                Options = dto.Options.Select(o => new PollOptionView
                {
                    MessageId = dto.MessageId,
                    OptionId = o.Id,
                    Text = o.Text,
                    Count = o.Voters.Count,
                    Fraction = voters == 0 ? 0 : (double)o.Voters.Count / voters,
                    IsMine = o.Voters.Any(v => string.Equals(v.UserId, me, StringComparison.OrdinalIgnoreCase)),
                    Closed = dto.Closed,
                    Voters = o.Voters,
                }).ToList(),
            };
        }

        /// <summary>
        /// The selection the server should hold after tapping <paramref name="optionId"/>.
        /// Tapping a chosen option removes it; otherwise multi-choice polls add the option
        /// and single-choice polls replace the selection.
        /// </summary>
        public List<Guid> ChoicesAfterTapping(Guid optionId)
        {
            // Built from the IsMine flags set at construction, so the result reflects the last
            // server state, not taps not yet confirmed.
            var chosen = Options.Where(o => o.IsMine).Select(o => o.OptionId).ToList();

            // Removing the last chosen option returns an empty list, which clears the vote in both
            // poll kinds.
            if (chosen.Contains(optionId))
            {
                chosen.Remove(optionId);
                return chosen;
            }

            // Single choice discards whatever was chosen before and keeps only the tapped option.
            if (!AllowMultiple)
                return [optionId];

            chosen.Add(optionId);
            return chosen;
        }
    }

    public sealed class EventView
    {
        public Guid MessageId { get; init; }
        public string Title { get; init; } = string.Empty;
        public string? Description { get; init; }
        public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

        /// <summary>UTC instants — convert with <see cref="DateTime.ToLocalTime"/> for display.</summary>
        public DateTime StartUtc { get; init; }
        public DateTime EndUtc { get; init; }
        public string? Location { get; init; }
        public bool HasLocation => !string.IsNullOrWhiteSpace(Location);
        public bool HasCall { get; init; }
        public long? CalendarEventId { get; init; }
        public bool Cancelled { get; init; }
        public bool IsMine { get; init; }
        public IReadOnlyList<EventResponseDto> Responses { get; init; } = [];

        /// <summary>The caller's own response, or null if they have not answered.</summary>
        public EventResponseKind? MyResponse { get; init; }

        public string WhenText
        {
            get
            {
                // Local conversion depends on the StartUtc and EndUtc kind being UTC; From
                // guarantees this, other initialisers must too.
                var start = StartUtc.ToLocalTime();
                var end = EndUtc.ToLocalTime();
                // Dates are compared after local conversion, so an event that crosses midnight
                // locally shows both dates even if it is one UTC day.
                return start.Date == end.Date
                    ? $"{start:ddd d MMM, HH:mm} – {end:HH:mm}"
                    : $"{start:ddd d MMM, HH:mm} – {end:ddd d MMM, HH:mm}";
            }
        }

        public int GoingCount => Responses.Count(r => r.Response == EventResponseKind.Going);
        public int MaybeCount => Responses.Count(r => r.Response == EventResponseKind.Maybe);
        public int NotGoingCount => Responses.Count(r => r.Response == EventResponseKind.NotGoing);

        public string GoingNames => Names(EventResponseKind.Going);
        public string MaybeNames => Names(EventResponseKind.Maybe);
        public string NotGoingNames => Names(EventResponseKind.NotGoing);

        public bool IsGoing => MyResponse == EventResponseKind.Going;
        public bool IsMaybe => MyResponse == EventResponseKind.Maybe;
        public bool IsNotGoing => MyResponse == EventResponseKind.NotGoing;

        /// <summary>
        /// Reads the clock on every access, so a view can turn past while shown; an end exactly at
        /// now already counts as past.
        /// </summary>
        public bool IsPast => EndUtc <= DateTime.UtcNow;

        /// <summary>An event can be answered while it is open and still upcoming.</summary>
        public bool CanRespond => !Cancelled && !IsPast;

        /// <summary>Only the organiser may edit or cancel, and only while it matters.</summary>
        public bool CanManage => IsMine && !Cancelled && !IsPast;

        /// <summary>An event with a call joins through its calendar entry until it ends.</summary>
        public bool CanJoin => HasCall && CalendarEventId.HasValue && !Cancelled && !IsPast;

        /// <summary>"Cancelled" / "Ended", or an empty string for a live event.</summary>
        public string StatusText => Cancelled ? "Cancelled" : IsPast ? "Ended" : string.Empty;

        /// <summary>
        /// Names appear in the order the server sent them; an empty kind yields an empty string.
        /// </summary>
        private string Names(EventResponseKind kind) =>
            string.Join(", ", Responses.Where(r => r.Response == kind).Select(r => r.Name));

        /// <summary>Build the view-model from a <see cref="ChatEventDto"/> the server sent.</summary>
        public static EventView From(ChatEventDto dto, string currentUserId)
        {
            // Null user id becomes empty so matching never throws; an empty creator or responder
            // id would then match.
            var me = currentUserId ?? string.Empty;
            return new EventView
            {
                MessageId = dto.MessageId,
                Title = dto.Title,
                Description = dto.Description,
                StartUtc = DateTime.SpecifyKind(dto.StartUtc, DateTimeKind.Utc),
                EndUtc = DateTime.SpecifyKind(dto.EndUtc, DateTimeKind.Utc),
                Location = dto.Location,
                HasCall = !string.IsNullOrEmpty(dto.RoomName),
                CalendarEventId = dto.CalendarEventId,
                Cancelled = dto.Cancelled,
                IsMine = string.Equals(dto.CreatorId, me, StringComparison.OrdinalIgnoreCase),
                MyResponse = dto.Responses.FirstOrDefault(r => string.Equals(r.UserId, me, StringComparison.OrdinalIgnoreCase))?.Response,
                Responses = dto.Responses,
            };
        }
    }
}
