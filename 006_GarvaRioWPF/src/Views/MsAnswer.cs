using System;
using System.Collections.Generic;

namespace GarvaRio.WPF.Views
{
    /// A source an answer cites, in the shape the answering backend returns.  Kept
    /// separate from the Meeting Intelligence shapes: this one points across meetings and
    /// carries the meeting's own title, not just an ordinal within one meeting.
    public sealed class MsCitation
    {
        /// <summary>
        /// Citations carry their own meeting id, title and start, because an answer may draw on
        /// several meetings.
        /// </summary>
        public Guid MeetingId { get; set; }
        public string MeetingTitle { get; set; } = "";
        public DateTime MeetingStartUtc { get; set; }
        public int Ordinal { get; set; }
        public int StartOffsetMs { get; set; }
        public string SpeakerLabel { get; set; } = "";
        public string Text { get; set; } = "";
        /// <summary>
        /// Example: a citation at 83,500 ms into a meeting on 4 Mar reads "Title · 4 Mar · 1:23".
        /// Minutes are not capped at 59, so 65 minutes shows as "65:00".
        /// </summary>
        public string SourceLabel => $"{MeetingTitle} · {MeetingStartUtc.ToLocalTime():d MMM} · {StartOffsetMs / 60000}:{StartOffsetMs / 1000 % 60:00}";
    }

    /// The answering backend's reply to a grounded question.
    public sealed class MsAnswer
    {
        public string Answer { get; set; } = "";
        public List<MsCitation> Citations { get; set; } = new();
        public double Confidence { get; set; }
        public bool Evidenced { get; set; }
        public int MeetingsSearched { get; set; }
    }
}
