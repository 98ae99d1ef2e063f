using System;
using System.Collections.Generic;

namespace GarvaRio.Desktop.Views;

/// <summary>One transcript ordinal with its spoken text and speaker.</summary>
public sealed class MiTranscriptLine
{
    public int Ordinal { get; set; }
    public int StartOffsetMs { get; set; }
    /// <summary>
    /// A minute-and-second label, so 75000 ms shows as "1:15"; offsets of an hour or more use
    /// "h:mm:ss", so 3,725,000 ms shows as "1:02:05".
    /// </summary>
    public string TimeLabel => OffsetLabel(StartOffsetMs);
    /// <summary>The label of any offset into the meeting; citations and action items use it too.</summary>
    internal static string OffsetLabel(int ms) => TimeSpan.FromMilliseconds(ms).ToString(ms >= 3_600_000 ? @"h\:mm\:ss" : @"m\:ss");
    public string SpeakerLabel { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>A timestamped evidence snippet attached to an answer.</summary>
public sealed class MiCitation
{
    public int Ordinal { get; set; }
    public int StartOffsetMs { get; set; }
    public string SpeakerLabel { get; set; } = "";
    public string Text { get; set; } = "";

    /// <summary>
    /// Same form as the transcript, followed by the speaker, so 75000 ms from a speaker "A"
    /// reads "1:15 - A".
    /// </summary>
    public string Label => $"{MiTranscriptLine.OffsetLabel(StartOffsetMs)} - {SpeakerLabel}";
}

/// <summary>An answer with its supporting citations.</summary>
public sealed class MiAnswer
{
    public string Answer { get; set; } = "";
    public List<MiCitation> Citations { get; set; } = new();
    public double Confidence { get; set; }
    public bool Evidenced { get; set; }
}

/// <summary>A suggested or stored action item.</summary>
public sealed class MiActionItem
{
    public Guid Id { get; set; }
    public string Text { get; set; } = "";
    public string Status { get; set; } = "";
    public Guid? OwnerUserId { get; set; }
    public string? OwnerName { get; set; }
    public DateTime? DueUtc { get; set; }
    public int? SourceSegmentOrdinal { get; set; }
    public int? SourceStartOffsetMs { get; set; }
    public bool IsOverdue { get; set; }
    public bool AiSuggested { get; set; }
    /// <summary>
    /// These checks compare exact, case-sensitive strings; any other Status value is neither
    /// suggested nor done.
    /// </summary>
    public bool IsSuggested => Status == "Suggested";
    public bool IsDone => Status == "Done";
    /// <summary>
    /// A null, empty or whitespace-only name shows as "Unassigned".
    /// </summary>
    public string OwnerLabel => !string.IsNullOrWhiteSpace(OwnerName) ? OwnerName! : "Unassigned";
    /// <summary>
    /// DueUtc is converted to local time before formatting, so the date shown can differ from the
    /// UTC date near midnight.
    /// </summary>
    public string DueLabel => DueUtc.HasValue ? DueUtc.Value.ToLocalTime().ToString("d MMM") : "No due date";
    /// <summary>
    /// Null when there is no source offset, so the view can tell "no timestamp" apart from "0:00".
    /// </summary>
    public string? TimestampLabel => SourceStartOffsetMs.HasValue
        ? MiTranscriptLine.OffsetLabel(SourceStartOffsetMs.Value)
        : null;
}

/// <summary>A follow-up email draft.</summary>
public sealed class MiFollowUpDraft
{
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
}

/// <summary>Current meeting intelligence snapshot for display.</summary>
public sealed class MiView
{
    public string Title { get; set; } = "";
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public List<string> Participants { get; set; } = new();
    public List<string> SuggestedPrompts { get; set; } = new();
    public List<string> Topics { get; set; } = new();
    public List<MiTranscriptLine> Transcript { get; set; } = new();
    public string? AtAGlance { get; set; }
    public string? Decisions { get; set; }
    public string? ActionItems { get; set; }
}
