using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using GarvaRio.Core.Interfaces;
using GarvaRio.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
using Telnotor.Common.Models;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// Lets a group member invite a named guest to the group's web chat: the link is shown to copy, or
/// the server emails it. The group's invites are listed below, each with Revoke.
/// </summary>
public sealed class GuestInvitesWindow : Window
{
    private readonly IChatGuestService _guests;
    private readonly string _groupId;
    private readonly string _callerId;
    private readonly TextBox _name = new() { PlaceholderText = "Guest name" };
    private readonly TextBox _email = new() { PlaceholderText = "Email (optional: the invite is emailed)" };
    /// <summary>
    /// 30 days is both the initial text and the fallback used by CreateAsync.
    /// </summary>
    private readonly TextBox _expires = new() { Text = "30", Width = 80, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly Button _create = new() { Content = "Create invite", Classes = { "accent" } };
    private readonly TextBlock _status = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _link = new() { IsReadOnly = true };
    private readonly StackPanel _linkPanel = new() { Orientation = Orientation.Horizontal, Spacing = 8, IsVisible = false };
    private readonly ItemsControl _invites = new();

    public GuestInvitesWindow(string groupId, string groupName, string callerId)
    {
        _guests = DesktopServices.Services.GetRequiredService<IChatGuestService>();
        _groupId = groupId;
        _callerId = callerId;

        Title = "Invite a guest — " + groupName;
        Width = 520;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _link.Width = 340;
        var copy = new Button { Content = "Copy link" };
        copy.Click += async (_, _) =>
        {
            // Nothing is copied when the link is blank or the window has no clipboard.
            if (!string.IsNullOrWhiteSpace(_link.Text) && Clipboard is { } clipboard)
                await clipboard.SetTextAsync(_link.Text);
        };
        _linkPanel.Children.Add(_link);
        _linkPanel.Children.Add(copy);
        _create.Click += async (_, _) => await CreateAsync();
        // A null item gets an empty text block instead of a row.
        _invites.ItemTemplate = new FuncDataTemplate<ChatGuestInviteRow>((row, _) => row is null ? new TextBlock() : InviteRow(row));

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = Title, FontSize = 17, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                    _name,
                    _email,
                    new TextBlock { Text = "Valid for (days)", FontSize = 12 },
                    _expires,
                    _create,
                    _status,
                    _linkPanel,
                    new TextBlock { Text = "Invites", FontSize = 14, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 12, 0, 0) },
                    _invites,
                },
            },
        };
        Opened += async (_, _) => await ReloadInvitesAsync();
    }

    private async Task ReloadInvitesAsync()
    {
        try
        {
            // The list is replaced as a whole. On failure the previous list stays as it was.
            _invites.ItemsSource = await _guests.ListInvitesAsync(_groupId, _callerId);
        }
        catch (Exception ex)
        {
            SetStatus("Could not load existing invites: " + ex.Message, MeetingDialogWindow.ErrorBrush);
        }
    }

    private async Task CreateAsync()
    {
        // Anything but a positive whole number of days means the standard 30.
        if (!int.TryParse(_expires.Text, out var days) || days <= 0) days = 30;
        // Create stays disabled while the request runs, so one click makes one invite. finally
        // turns it back on after success or failure.
        _create.IsEnabled = false;
        _linkPanel.IsVisible = false;
        SetStatus("Creating invite…", MeetingDialogWindow.NeutralBrush);
        try
        {
            // A blank name or email is sent as null, even though the parameter types are
            // non-nullable. The validity is always a positive number of days.
            var result = await _guests.CreateInviteAsync(_groupId, new CreateChatGuestInviteRequest(
                _callerId,
                string.IsNullOrWhiteSpace(_name.Text) ? null! : _name.Text.Trim(),
                string.IsNullOrWhiteSpace(_email.Text) ? null! : _email.Text.Trim(),
                days));
            _link.Text = result.GuestLink;
            _linkPanel.IsVisible = true;
            SetStatus(result.EmailSent
                ? $"Invite emailed. Valid until {result.ExpiresAt.ToLocalTime():dd MMM yyyy}."
                : $"Invite created — copy the link below to share it. Valid until {result.ExpiresAt.ToLocalTime():dd MMM yyyy}.",
                MeetingDialogWindow.NeutralBrush);
            // The fields are cleared only after success, so a failed attempt keeps what the user
            // typed.
            _name.Text = string.Empty;
            _email.Text = string.Empty;
            // If this reload fails, its error replaces the success message, while the link stays
            // shown.
            await ReloadInvitesAsync();
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, MeetingDialogWindow.ErrorBrush);
        }
        finally
        {
            _create.IsEnabled = true;
        }
    }

    private Control InviteRow(ChatGuestInviteRow row)
    {
        // Revoked invites stay listed, but without a Revoke button.
        var revoke = new Button { Content = "Revoke", IsVisible = row.RevokedAt is null, VerticalAlignment = VerticalAlignment.Center };
        revoke.Click += async (_, _) => await RevokeAsync(row.Id);
        DockPanel.SetDock(revoke, Dock.Right);
        // The first line shows the display name, or the email when the name is empty.
        return new DockPanel
        {
            Margin = new Thickness(0, 4),
            Children =
            {
                revoke,
                new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = string.IsNullOrEmpty(row.GuestDisplayName) ? row.GuestEmail : row.GuestDisplayName, FontSize = 13 },
                        new TextBlock { Text = row.Status, FontSize = 11, Opacity = 0.7 },
                    },
                },
            },
        };
    }

    private async Task RevokeAsync(Guid inviteId)
    {
        // Nothing is sent to the server unless the user confirms.
        if (!await MessageDialog.ShowAsync("Revoke invite",
                "This guest will be disconnected immediately and the link will stop working.", "Revoke", this))
            return;
        try
        {
            await _guests.RevokeInviteAsync(inviteId, _callerId);
            await ReloadInvitesAsync();
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, MeetingDialogWindow.ErrorBrush);
        }
    }

    private void SetStatus(string text, IBrush brush)
    {
        _status.Text = text;
        _status.Foreground = brush;
    }
}
