namespace GarvaRio.Core.Records;

/// <summary>
/// Which kind of event a Records group message announces. The switch both clients
/// share; a group is linked to at most one workspace by its creator, so opening one knows
/// which function to reconcile instead of guessing from what it finds there.
/// </summary>
public enum RecordsGroupKind
{
    /// <summary>Drag-and-file from an Outlook email subject.</summary>
    Filing,
    /// <summary>Drag-and-file of an archived thread (subtype 'archived'), matched by WAV-NUM.</summary>
    Archive,
    /// <summary>Whole-folder sync; reconciles only as far as an overlapping existing file.</summary>
    FolderSync,
    /// <summary>Per-failed-message retry after a bulk file failure; opening in Outlook reconnects it.</summary>
    Retry,
    /// <summary>Confirmation announcement for a bulk delete (already deleted at send time).</summary>
    Delete,
    /// <summary>Admin result announcement for "Clean junk emails" (already deleted at send time).</summary>
    Clean,
    /// <summary>Records-administrator announcement — typed UPPER-CASE, e.g. RETENTION UPDATED FOR 2026.</summary>
    RecordsAdmin,
}
