using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GarvaRio.Core.Interfaces;
using GarvaRio.Desktop.Services;
using Material.Icons;
using Material.Icons.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Telnotor.Common.Models;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// A meeting invite as a card: title, time, organiser, description, attachments and the answers
/// so far. Invitees answer Accept / Maybe / Decline; while the meeting is on, anyone joins the
/// call; the organiser edits or cancels it before it starts. The card hides for other messages.
/// </summary>
public sealed class MeetingCard : MessageCard
{
    /// <summary>An invite's new content is announced as MeetingInfo too, so Content is not listed.</summary>
    protected override bool Redraws(string? propertyName) => propertyName is "MeetingInfo" or "Type" or "IsDeleted";

    private Window? OwnerWindow => TopLevel.GetTopLevel(this) as Window;

    protected override void Render()
    {
        var message = Message;
        if (message is not { IsMeetingInvite: true, MeetingInfo: { } info })
        {
            IsVisible = false;
            Content = null;
            return;
        }
        IsVisible = true;

        var content = new StackPanel { MinWidth = 240, MaxWidth = 340, Spacing = 4 };
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(new MaterialIcon { Kind = MaterialIconKind.CalendarAccount, Width = 20, Height = 20 });
        header.Children.Add(new TextBlock
        {
            Text = message.MeetingTitle,
            FontWeight = FontWeight.SemiBold,
            FontSize = 14,
            Margin = new Thickness(8, 0, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 300,
            TextDecorations = message.IsMeetingCancelled ? TextDecorations.Strikethrough : null,
        });
        content.Children.Add(header);
        content.Children.Add(Line(message.MeetingTimeStr));
        content.Children.Add(Line(message.MeetingOrganizerStr));
        if (message.HasMeetingDescription) content.Children.Add(Line(message.MeetingDescription));
        if (message.IsMeetingCancelled)
            content.Children.Add(new TextBlock { Text = "Cancelled", FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = CardParts.Danger });

        foreach (var attachment in message.MeetingAttachments)
        {
            var file = CardParts.Outlined(this, "📎 " + attachment.FileName, 0);
            file.HorizontalAlignment = HorizontalAlignment.Left;
            file.Click += async (_, _) => await DownloadAsync(attachment);
            content.Children.Add(file);
        }

        if (message.HasMeetingResponseSummary)
        {
            var summary = Line(message.MeetingResponseSummary);
            ToolTip.SetTip(summary, message.MeetingResponseDetail);
            content.Children.Add(summary);
        }
        if (message.HasMyMeetingResponse) content.Children.Add(Line(message.MyMeetingResponseText));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        if (message.MeetingActive && DateTime.UtcNow < info.EndUtc)
        {
            var join = CardParts.Filled("Join", message.IsMe, 0);
            join.Click += async (_, _) => await JoinAsync(join, info);
            actions.Children.Add(join);
        }
        if (message.CanRespondToMeeting)
        {
            foreach (var (label, answer) in new[] { ("Accept", "accept"), ("Maybe", "maybe"), ("Decline", "decline") })
            {
                var respond = CardParts.Outlined(this, label, actions.Children.Count == 0 ? 0 : 6);
                respond.Click += async (_, _) => await RespondAsync(message, info, answer);
                actions.Children.Add(respond);
            }
        }
        // Changes are refused from the start time onward.
        if (message.CanManageMeeting && DateTime.UtcNow < info.StartUtc)
        {
            var edit = CardParts.Outlined(this, "Edit", actions.Children.Count == 0 ? 0 : 6);
            edit.Click += async (_, _) => await new EditMeetingWindow(info).ShowOverAsync(OwnerWindow);
            actions.Children.Add(edit);
            var cancel = CardParts.Outlined(this, "Cancel", 6);
            cancel.Click += async (_, _) => await CancelAsync(info);
            actions.Children.Add(cancel);
        }
        if (actions.Children.Count > 0) content.Children.Add(actions);

        Content = CardParts.Frame(content);
    }

    private static TextBlock Line(string text) => new TextBlock
    {
        Text = text,
        FontSize = 12,
        Opacity = 0.85,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 320,
    };

    private async Task JoinAsync(Button button, MeetingInviteContent info)
    {
        // Disabled while the request runs, so repeated clicks cannot start several joins.
        button.IsEnabled = false;
        try
        {
            var services = DesktopServices.Services;
            var session = await services.GetRequiredService<IMeetingService>().GetMeetingSessionAsync(
                info.EventId, services.GetRequiredService<IUserSession>().CurrentUserId ?? string.Empty);
            if (session is not null) services.GetRequiredService<ILiveKitCallLauncher>().Launch(session);
        }
        catch (Exception ex)
        {
            await MessageDialog.ShowAsync("Join meeting", "The meeting could not be joined: " + ex.Message, null, OwnerWindow);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>The answer comes back as the invite's new content, which redraws the card.</summary>
    private async Task RespondAsync(ChatMessage message, MeetingInviteContent info, string answer)
    {
        try
        {
            var updated = await DesktopServices.Services.GetRequiredService<IMeetingService>()
                .RespondToMeetingAsync(info.EventId, answer);
            if (updated is not null) message.Content = updated.Content;
        }
        catch (Exception ex)
        {
            await MessageDialog.ShowAsync("Meeting", "Your answer could not be sent: " + ex.Message, null, OwnerWindow);
        }
    }

    private async Task CancelAsync(MeetingInviteContent info)
    {
        if (!await MessageDialog.ShowAsync("Cancel meeting",
                $"Cancel '{info.Title}'?\n\nAttendees will be notified and the meeting will be removed from calendars.",
                "Cancel meeting", OwnerWindow))
            return;
        try
        {
            var services = DesktopServices.Services;
            await services.GetRequiredService<IMeetingService>().CancelMeetingAsync(
                info.EventId, services.GetRequiredService<IUserSession>().CurrentUserId ?? string.Empty);
        }
        catch (Exception ex)
        {
            await MessageDialog.ShowAsync("Cancel meeting", ex.Message, null, OwnerWindow);
        }
    }

    /// <summary>Saves an attachment to Downloads and tells where it went.</summary>
    private async Task DownloadAsync(MeetingAttachment attachment)
    {
        if (string.IsNullOrEmpty(attachment.Url)) return;
        var services = DesktopServices.Services;
        var path = services.GetRequiredService<IFileService>().GetSaveFilePath(attachment.FileName);
        try
        {
            var bytes = await services.GetRequiredService<IChatService>().DownloadAttachmentAsync(attachment.Url);
            await File.WriteAllBytesAsync(path, bytes);
            await MessageDialog.ShowAsync("Download", "Saved to " + path, null, OwnerWindow);
        }
        catch (Exception ex)
        {
            await MessageDialog.ShowAsync("Download", "The file could not be downloaded: " + ex.Message, null, OwnerWindow);
        }
    }
}
