/*
 * Shows read status for one sent message. The constructor fills in the preview and the sent time,
 * then the Loaded event fetches seen and not-seen lists from the chat service. Each list goes into
 * its own header and list pair, or a single status line explains why no lists can be shown.
 */
using System.Windows;
using System.Windows.Controls;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Services;
using Telnotor.Common.Models;

namespace GarvaRio.WPF.Views;

/// <summary>
/// Shows who has read a message you sent, and who has not seen it yet.
/// </summary>
public partial class MessageInfoWindow : Window
{
    private readonly IChatService _chatService;
    private readonly Guid _messageId;

    public MessageInfoWindow(IChatService chatService, ChatMessage message)
    {
        _chatService = chatService;
        // Only the id is kept, since the receipts are fetched later in LoadAsync.
        _messageId = message.Id;
        InitializeComponent();

        // Content whose plain text is empty or whitespace shows as "(no text)".
        PreviewText.Text = string.IsNullOrWhiteSpace(RtfPlainText.ToPlainText(message.Content))
            ? "(no text)"
            : RtfPlainText.ToPlainText(message.Content);
        // The timestamp is treated as UTC whatever its Kind, then shown in local time on a 12-hour
        // clock.
        SentAtText.Text = "Sent " + DateTime.SpecifyKind(message.Timestamp, DateTimeKind.Utc).ToLocalTime().ToString("dd MMM yyyy, hh:mm tt");

        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var seenBy = await _chatService.GetSeenByAsync(_messageId);
        // A null result shows only the status line and leaves both sections as the XAML defines
        // them.
        if (seenBy is null)
        {
            ShowStatus("Read information is not available for this message.");
            return;
        }

        if (seenBy.SuppressedByPrivacy)
        {
            ShowStatus("You have read receipts turned off, so you cannot see who has read your messages.");
            return;
        }

        Render(SeenHeader, SeenList, $"Seen by {seenBy.Seen.Count}", seenBy.Seen, showTime: true);
        Render(NotSeenHeader, NotSeenList, $"Not seen yet ({seenBy.NotSeen.Count})", seenBy.NotSeen, showTime: false);

        // When both lists are empty, Render has already collapsed both headers, so only this
        // status remains.
        if (seenBy.Seen.Count == 0 && seenBy.NotSeen.Count == 0)
        {
            ShowStatus("No other participants can see this message yet.");
        }
    }

    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        StatusText.Visibility = Visibility.Visible;
    }

    private static void Render(TextBlock header, ItemsControl list, string headerText,
        List<MessageReadReceipt> rows, bool showTime)
    {
        // An empty list collapses its header and clears stale items.
        if (rows.Count == 0)
        {
            header.Visibility = Visibility.Collapsed;
            list.ItemsSource = null;
            return;
        }

        header.Text = headerText;
        header.Visibility = Visibility.Visible;
        // The read time is blank when showTime is false or ReadAtUtc is null.
        list.ItemsSource = rows.Select(r => new Row(
            r.Name,
            showTime && r.ReadAtUtc is { } at
                ? DateTime.SpecifyKind(at, DateTimeKind.Utc).ToLocalTime().ToString("dd MMM, hh:mm tt")
                : string.Empty)).ToList();
    }

    private sealed record Row(string Name, string ReadAtStr);
}
