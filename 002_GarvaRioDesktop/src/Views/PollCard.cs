using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GarvaRio.Core.ViewModels;
using GarvaRio.Desktop.Services;
using Material.Icons;
using Material.Icons.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Telnotor.Common.Models;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// A chat poll as a card: the question, one row per option with its share of the voters (tapping
/// a row votes or takes the vote back), the summary line and, for its creator, Close poll. The
/// card follows the message's <see cref="ChatMessage.PollView"/> and hides for other messages.
/// </summary>
public sealed class PollCard : MessageCard
{
    protected override bool Redraws(string? propertyName) => propertyName is "PollView" or "Type" or "IsDeleted";

    private static ChatViewModel Chat => DesktopServices.Services.GetRequiredService<ChatViewModel>();

    protected override void Render()
    {
        var message = Message;
        if (message is not { IsPoll: true })
        {
            IsVisible = false;
            Content = null;
            return;
        }
        IsVisible = true;

        var poll = message.PollView;
        var content = new StackPanel { MinWidth = 240, MaxWidth = 340, Spacing = 6 };
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(new MaterialIcon { Kind = MaterialIconKind.PollBoxOutline, Width = 20, Height = 20 });
        header.Children.Add(new TextBlock
        {
            Text = poll?.Question ?? "Poll",
            FontWeight = FontWeight.SemiBold,
            FontSize = 14,
            Margin = new Thickness(8, 0, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 300,
        });
        content.Children.Add(header);

        // Until the poll data arrives, only the question line and a placeholder show.
        if (poll is null)
        {
            content.Children.Add(new TextBlock { Text = "Loading…", FontSize = 12, Opacity = 0.7 });
            Content = CardParts.Frame(content);
            return;
        }

        foreach (var option in poll.Options) content.Children.Add(OptionRow(option));

        content.Children.Add(new TextBlock { Text = poll.Summary, FontSize = 12, Opacity = 0.75 });

        if (poll.CanClose)
        {
            var close = CardParts.Outlined(this, "Close poll", 0);
            close.Click += (_, _) => CardParts.Run(Chat.ClosePollCommand, message);
            content.Children.Add(close);
        }

        Content = CardParts.Frame(content);
    }

    /// <summary>
    /// One option: its text and percent over a bar of its share; a tick marks the user's choice
    /// and the voters' names are the tooltip.
    /// </summary>
    private Button OptionRow(PollOptionView option)
    {
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Value = option.Fraction, Height = 4, MinHeight = 4 };
        var label = new DockPanel();
        var percent = new TextBlock { Text = $"{option.Percent}%", FontSize = 12, Opacity = 0.8, Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(percent, Dock.Right);
        label.Children.Add(percent);
        label.Children.Add(new TextBlock
        {
            Text = (option.IsMine ? "✓ " : string.Empty) + option.Text,
            FontSize = 13,
            FontWeight = option.IsMine ? FontWeight.SemiBold : FontWeight.Normal,
            TextWrapping = TextWrapping.Wrap,
        });

        var row = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
            Padding = new Thickness(6, 4),
            Content = new StackPanel { Spacing = 4, Children = { label, bar } },
            IsEnabled = !option.Closed,
        };
        if (!string.IsNullOrEmpty(option.VotersText)) ToolTip.SetTip(row, option.VotersText);
        row.Click += (_, _) => CardParts.Run(Chat.VotePollCommand, option);
        return row;
    }
}
