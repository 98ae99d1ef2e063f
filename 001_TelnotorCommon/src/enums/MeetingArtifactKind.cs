namespace Telnotor.Common.enums;

/// <summary>
/// Kind of a persisted post-meeting artifact.
/// </summary>
public enum MeetingArtifactKind
{
    /// <summary>Hierarchical chat summary.</summary>
    Summary,
    /// <summary>Flat bullet list of decisions, open questions, and filler.</summary>
    Mom,
    /// <summary>Newline-separated decision phrases (may be empty).</summary>
    Decisions,
    /// <summary>[ACTION]/[FOLLOW-UP]-annotated lines (may be empty).</summary>
    Actions,
}
