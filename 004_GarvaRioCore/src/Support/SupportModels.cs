/*
 * Holds the request and response shapes exchanged with the support API as JSON. Properties marked
 * JsonIgnore are computed on the client for display and are never serialized. Status and type
 * labels are delegated to SupportTicketStatus and SupportTicketType. A ticket detail passes its
 * fixed-in version to the status label, while summaries and events pass null.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarvaRio.Core.Support;

/// <summary>
/// Transport DTOs for the cloud support API ("Contact Us" tickets and crash reports).
/// </summary>
public sealed class SupportTicketSummary : INotifyPropertyChanged
{
    private bool _hasNewReply;

    /// <summary>
    /// Only HasNewReply raises this; the other properties are plain auto-properties, so a bound
    /// view is not told when they change.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Id { get; set; }
    public string Number { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Client-local, per-row unread marker. Instance-level, so it lives and dies with its row.
    /// </summary>
    public bool HasNewReply
    {
        get => _hasNewReply;
        set
        {
            // Setting the value it already holds raises no event, so re-marking an unread row does
            // not redraw it.
            if (_hasNewReply == value) return;
            _hasNewReply = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNewReply)));
        }
    }

    /// <summary>
    /// Computed from Status on each read, so it follows any later change to Status.
    /// </summary>
    [JsonIgnore]
    public string StatusLabel => SupportTicketStatus.Label(Status, null);

    [JsonIgnore]
    public string TypeLabel => SupportTicketType.Label(Type);

    /// <summary>
    /// UpdatedAt is converted to the machine's time zone before formatting, with a day without a
    /// leading zero and a 24-hour clock.
    /// </summary>
    [JsonIgnore]
    public string UpdatedLabel => UpdatedAt.ToLocalTime().ToString("d MMM yyyy, HH:mm");
}

public sealed class SupportTicketDetail
{
    public Guid Id { get; set; }

    /// <summary>
    /// Nullable, unlike the string properties below, which default to empty so readers need no null
    /// check.
    /// </summary>
    public string? Frequency { get; set; }

    public string? Priority { get; set; }

    /// <summary>Fixed-in build's version string, or null. Feeds the status label.</summary>
    public string? FixedInVersion { get; set; }

    public string? AppVersion { get; set; }
    public string? Platform { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public string Number { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    /// <summary>
    /// Both lists start empty, so a response that omits them still leaves something to loop over.
    /// </summary>
    public List<SupportTicketEvent> Events { get; set; } = new();
    public List<SupportAttachmentInfo> Attachments { get; set; } = new();

    [JsonIgnore]
    public string StatusLabel => SupportTicketStatus.Label(Status, FixedInVersion);

    [JsonIgnore]
    public string TypeLabel => SupportTicketType.Label(Type);
}

public sealed class SupportTicketEvent
{
    public string Kind { get; set; } = string.Empty;

    /// <summary>Author's display name, <c>null</c> when unknown.</summary>
    public string? AuthorName { get; set; }

    public bool FromStaff { get; set; }
    public string? Body { get; set; }
    public string? Status { get; set; }
    public DateTimeOffset At { get; set; }

    [JsonIgnore]
    public bool IsStatus => Kind == "status";

    [JsonIgnore]
    public string Heading => IsStatus
        ? "Status: " + SupportTicketStatus.Label(Status, null)
        : FromStaff ? (string.IsNullOrWhiteSpace(AuthorName) ? "TelnoTor" : AuthorName) + " (TelnoTor)" : AuthorName ?? "You";

    [JsonIgnore]
    public string AtLabel => At.ToLocalTime().ToString("d MMM yyyy, HH:mm");
}

public sealed class SupportReplyRequest
{
    public string Body { get; set; } = string.Empty;
}

public sealed class SupportCrashReport
{
    public DateTimeOffset OccurredAt { get; set; }
    /// <summary>
    /// Defaults to "chat", so a report built without setting it still names this product.
    /// </summary>
    public string Product { get; set; } = "chat";
    public string AppVersion { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
    public string ExceptionType { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public List<string> Frames { get; set; } = new();
    public string Hash { get; set; } = string.Empty;
}

public sealed class SupportCrashAccepted
{
    public bool Accepted { get; set; }
}

internal sealed class SupportError
{
    /// <summary>
    /// Nullable, since an error body may carry no message.
    /// </summary>
    public string? Error { get; set; }
}

/// <summary>
/// A new ticket, as the report form fills it. Kept as JSON in the pending-report queue until sent.
/// </summary>
public sealed class SupportTicketRequest
{
    /// <summary>"problem", "suggestion" or "change".</summary>
    public string Type { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>A <see cref="SupportFrequency"/> value, problems only.</summary>
    public string? Frequency { get; set; }

    /// <summary>The log id that ties the ticket to this app's local logs.</summary>
    public string? CorrelationId { get; set; }

    /// <summary>
    /// Defaults to "chat", like the crash report.
    /// </summary>
    public string Product { get; set; } = "chat";
    public string AppVersion { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
    public string DeviceModel { get; set; } = string.Empty;
}

public sealed class SupportTicketList
{
    /// <summary>
    /// Starts empty, so a reply that lacks items still reads as an empty list.
    /// </summary>
    public List<SupportTicketSummary> Items { get; set; } = new();
}

/// <summary>A file attached to a ticket.</summary>
public sealed class SupportAttachmentInfo
{
    public Guid Id { get; set; }

    /// <summary>"screenshot", "logs" or "file".</summary>
    public string Kind { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;
    public long Size { get; set; }
}
