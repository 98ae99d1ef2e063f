using System;
using System.ComponentModel.DataAnnotations.Schema;
using Telnotor.Common.enums;

namespace Telnotor.Common.Models
{
    public class CallHistoryEntry
    {
        public Guid        Id            { get; set; }
        public bool        IsGroupCall   { get; set; }
        public string TargetId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string? ProfilePicture { get; set; }
        private string? _fullProfilePictureUrl;
        [NotMapped] //this won't exist in the database
        public string? FullProfilePictureUrl
        {
            get => _fullProfilePictureUrl;
            set => _fullProfilePictureUrl = value;
        }
        public bool        IsOutgoing    { get; set; }
        public bool        IsVideo       { get; set; }
        public CallStatus  Status        { get; set; }
        public DateTime    StartedAtUtc  { get; set; }
        public int         DurationSeconds { get; set; }

        /// <summary>The scheduled meeting this came from, when it was one.</summary>
        public Guid? MeetingId { get; set; }

        /// <summary>
        /// Derived values are marked NotMapped so they are not stored as database columns.
        /// </summary>
        [NotMapped]
        public bool HasMeeting => MeetingId.HasValue;
        [NotMapped]
        public string Initials
        {
            get
            {
                // An empty name shows "?"; a name of only spaces yields an empty string instead,
                // because the split removes every entry.
                if (DisplayName.Length == 0) return "?";

                // Takes the first letter of at most two words, e.g. "alice van dijk" gives "AV".
                var words = DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return string.Concat(
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Take(words, 2),
                        w => w[0].ToString().ToUpper()));
            }
        }
        [NotMapped]
        public bool IsMissedOrDeclined =>
            Status is CallStatus.Missed or CallStatus.Declined;

        /// <summary>
        /// Only incoming missed or declined calls count as missed; an outgoing call the other side
        /// did not answer does not.
        /// </summary>
        [NotMapped]
        public bool ShowAsMissed =>
            !IsOutgoing && IsMissedOrDeclined;

        // -------------------------
        // DISPLAY HELPERS
        // -------------------------

        [NotMapped]
        public string WhenText
        {
            get
            {
                // Marks the stored time as UTC before converting, so a value read back with an
                // Unspecified kind is not treated as local.
                var local = DateTime.SpecifyKind(StartedAtUtc, DateTimeKind.Utc).ToLocalTime();
                var today = DateTime.Now.Date;
                // Example: a call from yesterday at 14:05 gives "Yesterday, 2:05 PM"; a call from
                // an earlier year includes that year.
                string datePart = local.Date == today            ? "Today"
                                : local.Date == today.AddDays(-1) ? "Yesterday"
                                : local.Year == today.Year        ? local.ToString("d MMM")
                                :                                   local.ToString("d MMM yyyy");
                return $"{datePart}, {local:h:mm tt}";
            }
        }

        /// <summary>
        /// An incoming cancelled call shows as "Missed call". Other statuses show the duration,
        /// e.g. 3725 seconds gives "1hr 2min 5sec".
        /// </summary>
        [NotMapped]
        public string StatusText => Status switch
        {
            CallStatus.Missed     => IsOutgoing ? "No answer"    : "Missed call",
            CallStatus.Declined   => "Declined",
            CallStatus.Cancelled  => IsOutgoing ? "Cancelled"    : "Missed call",
            _ =>
                TimeSpan.FromSeconds(DurationSeconds) is { Hours: > 0 } h
                    ? $"{h.Hours}hr {h.Minutes}min {h.Seconds}sec"
                : TimeSpan.FromSeconds(DurationSeconds) is { Minutes: > 0 } m
                    ? $"{m.Minutes}min {m.Seconds}sec"
                    : $"{TimeSpan.FromSeconds(DurationSeconds).Seconds}sec"
        };
    }
}
