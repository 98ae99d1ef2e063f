namespace Telnotor.Common.Models
{
    /// <summary>Invite an outside contact into a group chat.</summary>
    public record CreateChatGuestInviteRequest(
        string  CallerId,
        string  GuestName,
        string  GuestEmail,
        int?    ExpiresInDays = null);
}
