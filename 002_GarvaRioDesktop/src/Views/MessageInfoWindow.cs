/*
 * Shows a window that repeats one chat message and lists who has and has not read it. The
 * constructor lays out a trimmed preview and the sent time above a shared _body panel that holds a
 * Loading… placeholder. When the window opens, LoadAsync asks the chat service for the read
 * receipts. It then rewrites _body with either a status line or the Seen and Not seen sections.
 */
using GarvaRio.Core.Interfaces;

namespace GarvaRio.Desktop.Views;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using Telnotor.Common.Models;
using GarvaRio.Core.Services;

/// <summary>
/// Opened from a message's context menu: the message itself, repeated back, and
/// every participant's Seen / Not seen list with the time each was read at.
/// </summary>
public sealed class MessageInfoWindow : Window
{
    private readonly IChatService _chat;
    private readonly Guid _messageId;
    private readonly StackPanel _body = new() { Spacing = 6 };

    public MessageInfoWindow(IChatService chat, ChatMessage message)
    {
        _chat = chat;
        // Only the id is kept, and the receipts are fetched by it after the window opens.
        _messageId = message.Id;
        Title = "Message info";
        Width = 380;
        Height = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Themed(BackgroundProperty, "AppBackgroundBrush");

        // The content is converted to plain text for the preview. Blank or whitespace-only text
        // shows (no text), and longer text stops at four lines with an ellipsis.
        var plainText = RtfPlainText.ToPlainText(message.Content);
        var bubble = new Border
        {
            Background = ThemeExtensions.Brush("SentBubbleBrush"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(plainText) ? "(no text)" : plainText,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 4,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = ThemeExtensions.Brush("SentBubbleTextBrush")
            }
        };
        var sent = new TextBlock
        {
            Text = "Sent " + message.Timestamp.ToLocalTime().ToString("dd MMM yyyy, hh:mm tt"),
            FontSize = 12,
            Opacity = 0.6,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        _body.Children.Add(new TextBlock { Text = "Loading…", Opacity = 0.6 });

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 12,
                Children = { bubble, sent, _body }
            }
        };

        // Loading waits until the window is open, so the placeholder shows while the request runs.
        Opened += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Removes the Loading… placeholder before anything else is added.
        _body.Children.Clear();
        MessageSeenBy? result = null;
        try
        {
            // An exception is logged and the result stays null, so the user sees the same
            // not-available line.
            result = await _chat.GetSeenByAsync(_messageId);
        }
        catch (Exception ex)
        {
            Program.Log($"[MessageInfo] {ex.Message}");
        }

        if (result is null)
        {
            Status("Read information is not available for this message.");
            return;
        }
        if (result.SuppressedByPrivacy)
        {
            Status("You have read receipts turned off, so you cannot see who has read your messages.");
            return;
        }

        // Section adds nothing for an empty list, so a header appears only when it has rows. When
        // both lists are empty, the status line below takes their place.
        Section($"Seen by {result.Seen.Count}", result.Seen, showTime: true);
        Section($"Not seen yet ({result.NotSeen.Count})", result.NotSeen, showTime: false);
        if (result.Seen.Count == 0 && result.NotSeen.Count == 0)
            Status("No other participants can see this message yet.");
    }

    private void Status(string text)
        => _body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });

    private void Section(string header, List<MessageReadReceipt> rows, bool showTime)
    {
        if (rows.Count == 0)
            return;

        _body.Children.Add(new TextBlock { Text = header, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 2) });
        foreach (var receipt in rows)
        {
            var row = new StackPanel { Margin = new Thickness(0, 2) };
            // Names in the Not seen list are dimmed to 0.75 opacity.
            row.Children.Add(new TextBlock { Text = receipt.Name, FontSize = 13, Opacity = showTime ? 1 : 0.75 });
            // Read times appear only in the Seen list and only when ReadAtUtc has a value.
            // SpecifyKind marks the value as UTC, so ToLocalTime shifts it by the local offset
            // whatever kind it arrived with.
            if (showTime && receipt.ReadAtUtc is { } readAt)
                row.Children.Add(new TextBlock
                {
                    Text = DateTime.SpecifyKind(readAt, DateTimeKind.Utc).ToLocalTime().ToString("dd MMM, hh:mm tt"),
                    FontSize = 11, Opacity = 0.6
                });
            _body.Children.Add(row);
        }
    }
}
