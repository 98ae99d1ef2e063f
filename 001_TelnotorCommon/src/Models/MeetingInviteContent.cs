using System.Text.Json;

namespace Telnotor.Common.Models;

/// <summary>
/// The meeting-invite payload carried as JSON in <see cref="ChatMessage.Content"/> of a
/// MeetingInvite message. Times are UTC.
/// </summary>
public class MeetingInviteContent
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public long EventId { get; set; }
    public string RoomName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string OrganizerName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public List<MeetingAttachment> Attachments { get; set; } = new();
    public bool Cancelled { get; set; }
    public int InviteeCount { get; set; }
    public List<MeetingInviteResponse> Responses { get; set; } = new();

    /// <summary>Null when the content is empty, not JSON, or not an object.</summary>
    public static MeetingInviteContent? TryParse(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return null;
        try
        {
            var info = JsonSerializer.Deserialize<MeetingInviteContent>(content, JsonOptions);
            if (info == null) return null;
            info.Attachments ??= new();
            info.Responses ??= new();
            return info;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);
}

/// <summary>One invitee's answer: Status is "Accepted", "Tentative" or "Declined".</summary>
public class MeetingInviteResponse
{
    public string UserId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
