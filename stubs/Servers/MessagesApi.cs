// Stands in for the chat server's message and profile routes (ApiBaseUrl, bearer), the ones the
// client's SignalRChatService and ProfilePreferencesService call; answered from ChatStore,
// ConversationStore and ProfileStore. The caller is the token's `sub` and sees only the conversations
// they are in, from where they last cleared them.
//   GET api/chat/messages/{messageId}/seen-by      MessageSeenBy: who of the conversation has read up to the message;
//                                                  a reader without read receipts counts as not seen, and a caller
//                                                  without them sees no one (SuppressedByPrivacy)
//   GET api/Chat/search?q=&conversationId=&before= MessageSearchPage: text and file-name matches newest first, 20 a
//                                                  page, each with its chat, sender, time and the text around the
//                                                  match; NextBefore the cursor of the next page
//   GET api/messages/{conversationId}/media        the conversation's images and files, newest first
//   GET api/chat/profile                           {sendReadReceipts}
//   PUT api/chat/profile/read-receipts             {sendReadReceipts} -> the same, as stored
using System.Security.Claims;
using Telnotor.Common.enums;
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

/// <summary>Sets up the conversation and profile stores and maps the message and profile routes of the chat stand-in.</summary>
public static class MessagesApi
{
    public const int SearchPageSize = 20;
    private const int SnippetReach = 40;

    private sealed record ReadReceiptsBody(bool SendReadReceipts);

    public static void AddServices(WebApplicationBuilder builder)
    {
        builder.Services.AddSingleton<ConversationStore>();
        builder.Services.AddSingleton<ProfileStore>();
        builder.Services.AddSingleton<CardStore>();
        builder.Services.AddSingleton<ScheduledMessages>();
    }

    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<ChatStore>();
        var conversations = app.Services.GetRequiredService<ConversationStore>();
        var profiles = app.Services.GetRequiredService<ProfileStore>();
        var users = app.Services.GetRequiredService<UserDirectory>();
        var api = app.MapGroup("/api").RequireAuthorization();

        api.MapGet("/chat/messages/{messageId:guid}/seen-by", (Guid messageId, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is not { } me) return Results.Forbid();
            if (store.Find(messageId) is not { } message || !Sees(message, me.Id, users, conversations)) return Results.NotFound();
            bool callerSendsReceipts = profiles.SendsReadReceipts(me.Id);
            var receipts = ChatHub.PeopleOf(message.ConversationId, users).Where(id => id != message.SenderId)
                .Select(id => users.Find(id.ToString())).OfType<StubUser>()
                .Select(u => (User: u, Read: callerSendsReceipts && profiles.SendsReadReceipts(u.Id) ? store.ReadMark(message.ConversationId, u.Id) : null))
                .ToList();
            return Results.Json(new MessageSeenBy
            {
                MessageId = message.Id,
                Seen = receipts.Where(r => r.Read is { } mark && mark.UpTo >= message.Timestamp)
                    .Select(r => new MessageReadReceipt(r.User.Id, r.User.DisplayName, r.Read!.Value.At)).ToList(),
                NotSeen = receipts.Where(r => r.Read is not { } mark || mark.UpTo < message.Timestamp)
                    .Select(r => new MessageReadReceipt(r.User.Id, r.User.DisplayName, null)).ToList(),
                SuppressedByPrivacy = !callerSendsReceipts || receipts.Any(r => !profiles.SendsReadReceipts(r.User.Id)),
            });
        });

        api.MapGet("/Chat/search", (string q, string? conversationId, DateTime? before, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is not { } me) return Results.Forbid();
            var cutoff = before is { } b ? ChatHub.AsUtc(b) : (DateTime?)null;
            var hits = store.ConversationIds()
                .Where(c => conversationId is null || string.Equals(c, conversationId, StringComparison.OrdinalIgnoreCase))
                .SelectMany(c => store.History(c, conversations.VisibleFrom(c, me.Id)))
                .Where(m => Sees(m, me.Id, users, conversations) && !m.IsDeleted && (cutoff is null || m.Timestamp < cutoff)
                            && m.Type is MessageType.Text or MessageType.Image or MessageType.File
                            && (m.Content.Contains(q, StringComparison.OrdinalIgnoreCase)
                                || m.AttachmentFileName?.Contains(q, StringComparison.OrdinalIgnoreCase) == true))
                .OrderByDescending(m => m.Timestamp)
                .Take(SearchPageSize + 1)
                .ToList();
            var page = hits.Take(SearchPageSize).ToList();
            return Results.Json(new MessageSearchPage
            {
                Hits = page.Select(m => new MessageSearchHit
                {
                    MessageId = m.Id, TargetId = TargetOf(m.ConversationId, me.Id), ChatName = ChatHub.ChatName(m.ConversationId, me.Id, users),
                    SenderName = m.SenderName, Timestamp = m.Timestamp, FileName = m.Type == MessageType.Text ? null : m.AttachmentFileName,
                    Snippet = Snippet(m.Content, q),
                }).ToList(),
                NextBefore = hits.Count > SearchPageSize ? page[^1].Timestamp : null,
            });
        });

        api.MapGet("/messages/{conversationId}/media", (string conversationId, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is not { } me) return Results.Forbid();
            return Results.Json(store.History(conversationId, conversations.VisibleFrom(conversationId, me.Id))
                .Where(m => Sees(m, me.Id, users, conversations) && !m.IsDeleted && m.AttachmentUrl is not null
                            && m.Type is MessageType.Image or MessageType.File)
                .OrderByDescending(m => m.Timestamp)
                .ToList());
        });

        api.MapGet("/chat/profile", (ClaimsPrincipal principal) =>
            CallsApi.Caller(principal, users) is { } me
                ? Results.Json(new { sendReadReceipts = profiles.SendsReadReceipts(me.Id) })
                : Results.Forbid());

        api.MapPut("/chat/profile/read-receipts", (ReadReceiptsBody body, ClaimsPrincipal principal) =>
        {
            if (CallsApi.Caller(principal, users) is not { } me) return Results.Forbid();
            profiles.SetReadReceipts(me.Id, body.SendReadReceipts);
            return Results.Json(new { sendReadReceipts = profiles.SendsReadReceipts(me.Id) });
        });
    }

    /// <summary>
    /// The text around the first match of <paramref name="query"/>, up to <see cref="SnippetReach"/>
    /// characters each side, "…" where it is cut; the text's start when only the file name matched.
    /// </summary>
    private static string Snippet(string content, string query)
    {
        int at = content.IndexOf(query, StringComparison.OrdinalIgnoreCase);
        int start = Math.Max(0, at < 0 ? 0 : at - SnippetReach);
        int end = Math.Min(content.Length, (at < 0 ? 0 : at + query.Length) + SnippetReach);
        return (start > 0 ? "…" : string.Empty) + content[start..end].Trim() + (end < content.Length ? "…" : string.Empty);
    }

    /// <summary>Whether the user is in the message's conversation and has not cleared it since.</summary>
    private static bool Sees(ChatMessage message, Guid userId, UserDirectory users, ConversationStore conversations) =>
        ChatHub.PeopleOf(message.ConversationId, users).Contains(userId) && conversations.IsVisible(message, userId);

    /// <summary>The chat row a conversation shows as for the user: the group, or the other person (themselves in their own notes).</summary>
    private static string TargetOf(string conversationId, Guid userId) =>
        ChatStore.DirectParticipants(conversationId) is { } pair
            ? (pair.Item1 == userId ? pair.Item2 : pair.Item1).ToString()
            : conversationId;
}
