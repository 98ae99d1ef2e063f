/*
 * Holds plain data for the meeting intelligence views: a meeting with its transcript, answers with
 * citations, action items and follow-up drafts. Read-only properties turn raw values into display
 * text and Visibility values for XAML bindings. Every timestamp goes through
 * MiTranscriptLine.OffsetLabel, so transcript lines, citations and action items all format offsets
 * the same way.
 */
#nullable enable
using System.Windows;

namespace GarvaRio.WPF.Views;

public sealed class MiTranscriptLine
{
    public int    Ordinal        { get; set; }
    /// <summary>
    /// Counted in milliseconds from the meeting start. Under an hour the minutes are not padded and
    /// part seconds are dropped, so 65,400 ms shows as "1:05".
    /// </summary>
    public int    StartOffsetMs  { get; set; }
    /// <summary>
    /// Offsets of an hour or more use "h:mm:ss", so 3,725,000 ms shows as "1:02:05".
    /// </summary>
    public string TimeLabel      => OffsetLabel(StartOffsetMs);
    /// <summary>The label of any offset into the meeting; citations and action items use it too.</summary>
    internal static string OffsetLabel(int ms) => TimeSpan.FromMilliseconds(ms).ToString(ms >= 3_600_000 ? @"h\:mm\:ss" : @"m\:ss");
    public string SpeakerLabel   { get; set; } = "";
    public string Text           { get; set; } = "";
}

public sealed class MiCitation
{
    public int    Ordinal       { get; set; }
    public int    StartOffsetMs { get; set; }
    public string SpeakerLabel  { get; set; } = "";
    public string Text          { get; set; } = "";
    /// <summary>
    /// Same rule as transcript lines: 90,500 ms gives "1:30 - " followed by the speaker.
    /// </summary>
    public string Label         => $"{MiTranscriptLine.OffsetLabel(StartOffsetMs)} - {SpeakerLabel}";
}

public sealed class MiAnswer
{
    public string       Answer     { get; set; } = "";
    public bool         Evidenced  { get; set; }
    public double       Confidence { get; set; }
    public List<MiCitation> Citations { get; set; } = new();
}

public sealed class MiActionItem
{
    public Guid     Id                   { get; set; }
    public string   Text                 { get; set; } = "";
    public string   Status               { get; set; } = "";
    public Guid?    OwnerUserId          { get; set; }
    public string?  OwnerName            { get; set; }
    public DateTime? DueUtc              { get; set; }
    /// <summary>
    /// A null, empty or blank name shows as "Unassigned", even when OwnerUserId is set.
    /// </summary>
    public string   OwnerLabel           => string.IsNullOrWhiteSpace(OwnerName) ? "Unassigned" : OwnerName!;
    /// <summary>
    /// The UTC date is turned into local time before formatting, so an item due near midnight UTC
    /// can show a different day.
    /// </summary>
    public string   DueLabel             => DueUtc?.ToLocalTime().ToString("d MMM") ?? "No due date";
    public int?     SourceSegmentOrdinal { get; set; }
    public int?     SourceStartOffsetMs  { get; set; }
    /// <summary>
    /// This label is null exactly when TimestampVisibility collapses, because both test the same
    /// offset.
    /// </summary>
    public string?  TimestampLabel       => SourceStartOffsetMs is { } ms
        ? MiTranscriptLine.OffsetLabel(ms)
        : null;
    public Visibility TimestampVisibility =>
        SourceStartOffsetMs is not null ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The overdue flag is set from outside and is not worked out from DueUtc.
    /// </summary>
    public bool         IsOverdue   { get; set; }
    /// <summary>
    /// Status is matched exactly and case-sensitively. Any other value, including the empty
    /// default, counts as confirmed and shows ConfirmedVisibility.
    /// </summary>
    public bool         IsSuggested => Status == "Suggested";
    public bool         IsDone      => Status == "Done";
    /// <summary>
    /// This flag is separate from the "Suggested" status, so an item can keep its AI badge after it
    /// is confirmed.
    /// </summary>
    public bool         AiSuggested { get; set; }
    public Visibility   SuggestedVisibility => IsSuggested ? Visibility.Visible : Visibility.Collapsed;
    public Visibility   ConfirmedVisibility => IsSuggested ? Visibility.Collapsed : Visibility.Visible;
    public Visibility   AiBadgeVisibility   => AiSuggested ? Visibility.Visible : Visibility.Collapsed;
    public Visibility   OverdueVisibility   => IsOverdue   ? Visibility.Visible : Visibility.Collapsed;
}

public sealed class MiFollowUpDraft
{
    public string Subject { get; set; } = "";
    public string Body    { get; set; } = "";
}

public sealed class MiView
{
    public string                Title        { get; set; } = "";
    public DateTime              StartUtc     { get; set; }
    public DateTime              EndUtc       { get; set; }
    public List<string>          Participants { get; set; } = new();
    /// <summary>
    /// The text sections are nullable. ActionItems here is free text and not a list of
    /// MiActionItem.
    /// </summary>
    public string?               AtAGlance    { get; set; }
    public string?               Decisions    { get; set; }
    public string?               ActionItems  { get; set; }
    public List<string>          Topics           { get; set; } = new();
    public List<string>          SuggestedPrompts { get; set; } = new();
    public List<MiTranscriptLine> Transcript  { get; set; } = new();
}
