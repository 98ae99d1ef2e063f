using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using GarvaRio.Core.Interfaces;
using GarvaRio.WPF.Services;
using Telnotor.Common.Models;

namespace GarvaRio.WPF.Views
{
    /// <summary>
    /// Lets a group member generate a web-chat invite for a named guest — either copying
    /// the link or having it emailed. The existing invites are listed at the bottom with a Revoke action.
    /// </summary>
    public partial class GuestInvitesWindow : Window
    {
        private readonly IChatGuestService _guests;
        private readonly string _groupId;
        private readonly string _callerId;
        private readonly ObservableCollection<ChatGuestInviteRow> _invites = new();

        public GuestInvitesWindow(string groupId, string groupName, string callerId)
        {
            InitializeComponent();
            _guests = AppServices.Services.GetRequiredService<IChatGuestService>();
            _groupId = groupId;
            _callerId = callerId;

            TitleText.Text = "Invite a guest — " + groupName;
            InvitesList.ItemsSource = _invites;
            Loaded += async (_, _) => await ReloadInvitesAsync();
        }

        private async Task ReloadInvitesAsync()
        {
            try
            {
                var invites = await _guests.ListInvitesAsync(_groupId, _callerId);
                _invites.Clear();
                foreach (var invite in invites)
                    _invites.Add(invite);
            }
            catch (Exception ex)
            {
                InviteStatusText.Text = "Could not load existing invites: " + ex.Message;
                InviteStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            }
        }

        // ─────────────────────────────────────────────────────────────────────────────────────────
        // Create an invite — copy the link, or have the server email it to the typed address.
        // ─────────────────────────────────────────────────────────────────────────────────────────

        private async void SendInviteButton_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(ExpiresBox.Text, out var expiresInDays) || expiresInDays <= 0)
                expiresInDays = 30;

            SendInviteButton.IsEnabled = false;
            InviteStatusText.Text = "Creating invite…";
            InviteStatusText.Foreground = System.Windows.Media.Brushes.Gray;
            LinkPanel.Visibility = Visibility.Collapsed;

            try
            {
                var request = new CreateChatGuestInviteRequest(
                    _callerId,
                    string.IsNullOrWhiteSpace(NameBox.Text) ? null : NameBox.Text.Trim(),
                    string.IsNullOrWhiteSpace(EmailBox.Text) ? null : EmailBox.Text.Trim(),
                    expiresInDays);

                var result = await _guests.CreateInviteAsync(_groupId, request);

                LinkBox.Text = result.GuestLink;
                LinkPanel.Visibility = Visibility.Visible;
                InviteStatusText.Text = result.EmailSent
                    ? $"Invite emailed. Valid until {result.ExpiresAt.ToLocalTime():dd MMM yyyy}."
                    : $"Invite created — copy the link below to share it. Valid until {result.ExpiresAt.ToLocalTime():dd MMM yyyy}.";
                InviteStatusText.Foreground = System.Windows.Media.Brushes.Gray;

                NameBox.Text = string.Empty;
                EmailBox.Text = string.Empty;

                await ReloadInvitesAsync();
            }
            catch (Exception ex)
            {
                InviteStatusText.Text = ex.Message;
                InviteStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            }
            finally
            {
                SendInviteButton.IsEnabled = true;
            }
        }

        private void CopyLinkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(LinkBox.Text))
                Clipboard.SetText(LinkBox.Text);
        }

        // ─────────────────────────────────────────────────────────────────────────────────────────
        // Revoke an invite — the Tag holds the invite id, set in the DataTemplate.
        // ─────────────────────────────────────────────────────────────────────────────────────────

        private async void RevokeButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.Tag is not Guid inviteId)
                return;

            var confirm = new RichDialogWindow(
                title: "Revoke invite",
                message: "This guest will be disconnected immediately and the link will stop working.",
                type: Core.ViewModels.DialogType.Question) { Owner = this };
            confirm.ViewModel.OkButtonText = "Revoke";
            if (confirm.ShowDialog() != true)
                return;

            try
            {
                await _guests.RevokeInviteAsync(inviteId, _callerId);
                await ReloadInvitesAsync();
            }
            catch (Exception ex)
            {
                InviteStatusText.Text = ex.Message;
                InviteStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            }
        }
    }
}
