/*
 * Code-behind for the main chat window. It wires the composer, chat list, message list and toolbar
 * buttons to the ChatViewModel held in _chat. Menus are built on demand with WpfMenu over that
 * view-model's commands, and other windows are opened owned by this one. Composer text travels as
 * HTML: it is converted to RTF or plain text, then written into MessageText under the
 * _composerWriting guard so that OnComposerTextSetByViewModel does not push it back into the
 * editor. Handlers that act on the chat return early while _chat is null.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using System.Text.RegularExpressions;
using System.Net;
using Avalonia.Threading;
using Telnotor.Common.enums;
using Telnotor.Common.Models;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Services;
using GarvaRio.Core.ViewModels;
using Material.Icons;
using Microsoft.Extensions.DependencyInjection;
using GarvaRio.Desktop.Services;
using Avalonia.Controls.Primitives;

namespace GarvaRio.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Chat view-model in use. While it is null, every handler that reads it returns without doing
    /// anything.
    /// </summary>
    private ChatViewModel? _chat;

    /// <summary>
    /// Messages searched by OnScrollToMessageRequested. While this is null, jumping to a replied-to
    /// message does nothing.
    /// </summary>
    private ObservableCollection<ChatMessage>? _messages;

    // Writing guard for the composer -> ViewModel binding.
    private bool _composerWriting;

    public MainWindow()
    {
        InitializeComponent();

        // The event handler cannot await, so the send task is started and its result discarded.
        Composer.SendRequested += () => _ = SendFromComposerAsync();

        // Group consecutive messages from the same sender into a tight cluster.
        MessageList.ContainerPrepared += (_, e) => MarkGroupStart(e.Container, e.Index);

        // Both context menus are built per request from the DataContext of the element under the
        // pointer, not from a static ContextMenu.
        ChatList.ContextRequested += OnChatContextRequested;
        MessageList.ContextRequested += OnMessageContextRequested;

        // Each activation of the window gives a chance to mark the open chat as read.
        Activated += (_, _) => MarkReadIfWindowActive();

        // The chat view-model is re-read on every DataContext change. A DataContext that is not a
        // MainWindowViewModel passes null.
        DataContextChanged += (_, _) => HookChat((DataContext as MainWindowViewModel)?.ChatVm);
    }

    private void OnHappeningNowJoinClick(object? sender, RoutedEventArgs e)
    {
        // The Join button sits inside an item template, so its own DataContext carries the
        // HappeningNowItem. Nothing runs if either the item or the HappeningNow section is
        // missing.
        if (sender is Control { DataContext: HappeningNowItem item } &&
            DataContext is MainWindowViewModel vm && vm.HappeningNow is { } hn)
            hn.JoinCommand.Execute(item);
    }

    private void OnCalendarClick(object? sender, RoutedEventArgs e)
    {
        // Opens a new, non-modal owned window on every click.
        new CalendarWindow().Show(this);
    }

    private void OnCallHistoryClick(object? sender, RoutedEventArgs e)
    {
        new CallHistoryWindow().Show(this);
    }

    private void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        new SettingsWindow().Show(this);
    }

    private void OnProfileClick(object? sender, RoutedEventArgs e)
    {
        if (_chat is not { } chat) return;

        // Six statuses are offered, with AppearOffline rather than Offline. The last argument
        // marks the dot that equals CurrentUserStatus.
        var menu = new WpfMenu(200).Header("Set status");
        foreach (var status in new[] { UserStatus.Online, UserStatus.Busy, UserStatus.DoNotDisturb,
                     UserStatus.BeRightBack, UserStatus.Away, UserStatus.AppearOffline })
        {
            menu.Dot(Conv.StatusName(status), Conv.StatusColour(status), chat.ChangeStatusCommand,
                status, chat.CurrentUserStatus == status);
        }
        menu.Separator().Header("Status message")
            .Item("Set status message", MaterialIconKind.PencilOutline, chat.SetStatusMessageCommand);
        // Clearing is offered only when a status message exists, and it is styled as a destructive
        // item.
        if (chat.HasStatusMessage) menu.Item("Clear status message", MaterialIconKind.CloseCircleOutline, chat.ClearStatusMessageCommand, null, WpfMenu.Danger);
        menu.Separator().Item("Change profile photo", MaterialIconKind.AccountCircleOutline, chat.ChangeProfilePictureCommand)
            .Item("Settings", MaterialIconKind.CogOutline, () => new SettingsWindow().Show(this))
            .Separator().Header("Help & feedback")
            .Item("Report a problem",   MaterialIconKind.BugOutline,                  () => SupportUi.OpenReport("problem", this))
            .Item("Suggest an idea",    MaterialIconKind.LightbulbOutline,            () => SupportUi.OpenReport("suggestion", this))
            .Item("Request a change",   MaterialIconKind.PencilBoxOutline,            () => SupportUi.OpenReport("change", this))
            .Item("My reports",         MaterialIconKind.FileDocumentMultipleOutline, () => SupportUi.OpenMyReports(this))
            .Separator().Item("Sign out", MaterialIconKind.LogoutVariant, chat.LogoutCommand, null, WpfMenu.Danger)
            .ShowAt(ProfileButton, PlacementMode.TopEdgeAlignedLeft);
    }

    private void OnChatContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // The request bubbles up from some element inside a chat row, and that element's
        // DataContext must be a ChatUser. Marking it handled keeps the event from travelling
        // further.
        if (_chat is not { } chat || ((e.Source as Control)?.DataContext as ChatUser) is not { } user) return;
        e.Handled = true;

        var menu = new WpfMenu(220);
        // Groups get no profile entry, since ProfileWindow takes a single user.
        if (!user.IsGroup)
            menu.Item("View profile", MaterialIconKind.AccountOutline,
                () => new ProfileWindow(user).ShowDialog(this));
        AddMuteItems(menu, chat, user);
        if (chat.CanFileChat)
            menu.Item("File chat to Vault…", MaterialIconKind.ArchiveArrowDownOutline, chat.FileChatCommand, user);
        menu.Item("Clear chat (for me)", MaterialIconKind.Broom, chat.ClearChatCommand, user)
            .Separator()
            .Item("Delete chat", MaterialIconKind.DeleteOutline, chat.DeleteChatCommand, user, WpfMenu.Danger)
            .ShowAt(e.Source as Control, PlacementMode.BottomEdgeAlignedLeft);
    }

    /// <summary>
    /// Opens the filing window for a conversation.
    /// </summary>
    private void OnRequestFileChat(string conversationId, string title)
    {
        new FileMeetingWindow(conversationId, title).Show(this);
    }

    /// <summary>
    /// Schedule a meeting with the open person and post the booked meeting into this chat.
    /// </summary>
    private async void ScheduleMeetingButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_chat is not { } chat || chat.SelectedChatUser is not { } peer) return;

        var window = new ScheduleMeetingWindow(peer);
        // Nothing is posted when the dialog returns false or when no booked message was produced.
        if (!await window.ShowOverAsync(this) || window.BookedMessage is null) return;

        await chat.AppendMeetingMessageAsync(window.BookedMessage);
    }

    /// <summary>
    /// Adds one of two shapes to the menu. If a mute is active, it adds a single Unmute item, which
    /// shows the expiry in local time when there is one, for example "Unmute (muted until Fri
    /// 14:30)". Otherwise it adds the four mute durations, but only when MuteSupported is true.
    /// </summary>
    private static void AddMuteItems(WpfMenu menu, ChatViewModel chat, ChatUser user)
    {
        if (user.IsMuteActive)
        {
            menu.Item(user.MutedUntilUtc is { } until
                    ? $"Unmute (muted until {until.ToLocalTime():ddd HH:mm})"
                    : "Unmute", MaterialIconKind.BellOutline, chat.UnmuteCommand, user)
                .Separator();
            return;
        }

        if (!chat.MuteSupported) return;
        menu.Header("Mute notifications")
            .Item("For 1 hour", MaterialIconKind.BellOffOutline, chat.MuteFor1HourCommand, user)
            .Item("For 8 hours", MaterialIconKind.BellOffOutline, chat.MuteFor8HoursCommand, user)
            .Item("For 1 week", MaterialIconKind.BellOffOutline, chat.MuteFor1WeekCommand, user)
            .Item("Until I turn it back on", MaterialIconKind.BellOffOutline, chat.MuteUntilUnmutedCommand, user)
            .Separator();
    }

    private void OnMuteClick(object? sender, RoutedEventArgs e)
    {
        if (_chat is not { } chat || chat.SelectedChatUser is not { } user) return;
        // From the toolbar an active mute is lifted at once with no menu; the menu appears only
        // for choosing a mute.
        if (user.IsMuteActive)
        {
            chat.UnmuteCommand.Execute(user);
            return;
        }

        var menu = new WpfMenu(240);
        AddMuteItems(menu, chat, user);
        menu.ShowAt(sender as Control, PlacementMode.BottomEdgeAlignedLeft);
    }

    private void OnMemberClick(object? sender, RoutedEventArgs e)
    {
        // Member rows open the profile as a modal dialog.
        if ((sender as Control)?.DataContext is ChatUser user) new ProfileWindow(user).ShowDialog(this);
    }

    private void OnInviteGuestClick(object? sender, RoutedEventArgs e)
    {
        // Only groups can have guests invited.
        if (_chat?.SelectedChatUser is not { IsGroup: true } group) return;
        var userId = ((IUserSession)DesktopServices.Services.GetService(typeof(IUserSession))!).CurrentUserId
                     ?? string.Empty;
        // The current user id comes from the service provider. A null or empty id stops before the
        // invite window opens.
        if (string.IsNullOrEmpty(userId)) return;
        new GuestInvitesWindow(group.StringId, group.DisplayName, userId).ShowDialog(this);
    }

    private void OnMessageContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // Deleted messages get no menu at all.
        if (_chat is not { } chat || ((e.Source as Control)?.DataContext as ChatMessage) is not { } message
            || message.IsDeleted) return;

        e.Handled = true;

        // The emoji row comes first. A reaction runs only when ReactCommand.CanExecute accepts the
        // message-and-emoji pair.
        var menu = new WpfMenu(300)
            .Emojis(Reactions, emoji =>
            {
                var args = new ReactionCommandArgs(message, emoji);
                if (chat.ReactCommand.CanExecute(args)) chat.ReactCommand.Execute(args);
            })
            .Separator()
            .Item("Reply", MaterialIconKind.ReplyOutline, () =>
            {
                chat.ReplyCommand.Execute(message);
                // Focus moves to the end of the composer so typing can continue straight into the
                // reply.
                Composer.FocusEnd();
            });

        if (ChatViewModel.CanForward(message))
            menu.Item("Forward…", MaterialIconKind.ShareOutline, () => chat.ForwardCommand.ExecuteAsync(message));

        // Message content may be RTF, so the text is flattened once when the menu is built. Copy
        // is offered only when that text is not blank.
        var copyText = RtfPlainText.ToPlainText(message.Content);
        if (!string.IsNullOrWhiteSpace(copyText))
            menu.Item("Copy text", MaterialIconKind.ContentCopy, () =>
            {
                // Clipboard can be null here. The write is started without being awaited.
                if (Clipboard is { } cb) _ = cb.SetTextAsync(copyText);
            });
        if (!string.IsNullOrEmpty(message.AttachmentFileName))
            menu.Item("Open", MaterialIconKind.OpenInNew, chat.OpenFileCommand, message);
        if (message.Type == MessageType.File)
            menu.Item("Download", MaterialIconKind.Download, chat.DownloadFileCommand, message);
        // Labels reflect the pin and save state at the moment the menu opens.
        menu.Item(chat.IsPinned(message.Id) ? "Unpin" : "Pin to the top", MaterialIconKind.PinOutline,
            chat.TogglePinCommand, message)
            .Item(chat.IsSaved(message.Id) ? "Remove from Saved" : "Save message",
                MaterialIconKind.BookmarkOutline, chat.ToggleSaveCommand, message);
        // Edit, info and delete are offered only on the user's own messages.
        if (message.IsMe)
        {
            menu.Item("Edit", MaterialIconKind.PencilOutline, () => chat.EditCommand.Execute(message))
                .Item("Message info", MaterialIconKind.InformationOutline, chat.ShowMessageInfoCommand, message)
                .Separator()
                .Item("Delete", MaterialIconKind.DeleteOutline, chat.DeleteMessageCommand, message, WpfMenu.Danger);
        }

        menu.ShowAt(e.Source as Control, PlacementMode.Pointer);
    }

    private void OnMessageInfoRequested(ChatMessage message)
    {
        // The info window gets the chat service from the provider and opens modally.
        new MessageInfoWindow((IChatService)DesktopServices.Services.GetService(typeof(IChatService))!, message)
            .ShowDialog(this);
    }

    /// <summary>
    /// Someone clicked a reply header: find that message and bring it into view, then
    /// flash it so the eye lands on it.
    /// </summary>
    private void OnScrollToMessageRequested(object? sender, Guid messageId)
    {
        if (_messages is null) return;

        // A copy of the collection is made so that List.FindIndex can be used. The index is
        // zero-based and matches MessageList item positions.
        int index = _messages.ToList().FindIndex(m => m.Id == messageId);
        if (index < 0) return;

        // A virtualised list may not have a container until it has scrolled. The lookup is
        // therefore posted at Background priority so it runs after layout.
        MessageList.ScrollIntoView(index);
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // If the container is still not realised, the message is scrolled to but not flashed.
            if (MessageList.ContainerFromIndex(index) is not { } container) return;
            container.Classes.Add("flash");
            // The "flash" class is removed 1.5 seconds later.
            Avalonia.Threading.DispatcherTimer.RunOnce(() => container.Classes.Remove("flash"),
                TimeSpan.FromSeconds(1.5));
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    // ------------------------------------------------------------------ composer

    private void OnCreateCardClick(object? sender, RoutedEventArgs e)
    {
        // Cards need an open chat. The card windows are opened without awaiting their result.
        if (_chat is not { SelectedChatUser: not null }) return;
        new WpfMenu(180)
            .Item("Poll",  MaterialIconKind.PollBoxOutline, () => new CreatePollWindow().ShowOverAsync(this))
            .Item("Event", MaterialIconKind.CalendarPlus, () => new CreateEventWindow().ShowOverAsync(this))
            .ShowAt(sender as Control, PlacementMode.TopEdgeAlignedLeft);
    }

    /// <summary>
    /// The picker inserts the chosen emoji through Composer.InsertText.
    /// </summary>
    private void OnEmojiClick(object? sender, RoutedEventArgs e)
        => new EmojiPicker(Composer.InsertText).ShowAt(sender as Control);

    private void OnFilterClick(object? sender, RoutedEventArgs e)
    {
        if (_chat is not { } chat) return;
        var menu = new WpfMenu(220)
            .Header("Show")
            .Item("All chats", MaterialIconKind.ChatOutline, chat.ApplyFilterCommand, "All")
            .Item("Unread messages", MaterialIconKind.EmailMarkAsUnread, chat.ApplyFilterCommand, "Unread")
            .Item("Groups only", MaterialIconKind.AccountGroupOutline, chat.ApplyFilterCommand, "Groups")
            .Separator().Header("By status");
        // Filters are passed to ApplyFilterCommand as strings. Offline is offered here, and none
        // of the dots is marked as selected.
        foreach (var (filter, status) in new[]
                 {
                     ("Online", UserStatus.Online), ("Busy", UserStatus.Busy),
                     ("DoNotDisturb", UserStatus.DoNotDisturb), ("BeRightBack", UserStatus.BeRightBack),
                     ("Away", UserStatus.Away), ("Offline", UserStatus.Offline)
                 })
        {
            menu.Dot(Conv.StatusName(status), Conv.StatusColour(status), chat.ApplyFilterCommand, filter, false);
        }
        menu.ShowAt(sender as Control, PlacementMode.BottomEdgeAlignedLeft);
    }

    private void OnSendClick(object? sender, RoutedEventArgs e) => _ = SendFromComposerAsync();

    private void OnMoreClick(object? sender, RoutedEventArgs e)
    {
        if (_chat is not { } chat || sender is not Control btn) return;
        new WpfMenu(240)
            .Item("Search messages…", MaterialIconKind.TextSearch, () =>
            {
                // The search view-model comes from the container and is seeded with the chat
                // list's current search text, or empty when that is null.
                var search = DesktopServices.Services.GetRequiredService<MessageSearchViewModel>();
                search.Query = chat.SearchText ?? string.Empty;
                new MessageSearchWindow(search, chat).Show(this);
            })
            .Item("Channels…", MaterialIconKind.Pound, () =>
            {
                // A fresh ChannelsViewModel is built for each opening. Membership changes are
                // forwarded to the chat, and the third argument is true when the channel reports
                // zero members.
                var channels = new ChannelsViewModel(DesktopServices.Services.GetRequiredService<IChatService>());
                channels.MembershipChanged += (c, joined) => chat.ApplyChannelMembership(c, joined, c.MemberCount == 0);
                new ChannelsWindow(channels).Show(this);
            })
            .Item("Saved messages…", MaterialIconKind.BookmarkOutline, async () =>
            {
                // Load first, then open the window.
                await chat.OpenSavedCommand.ExecuteAsync(null);
                chat.ShowSaved = false;           // replaced by the proper window below
                new SavedMessagesWindow(chat).Show(this);
            })
            .ShowAt(btn, PlacementMode.BottomEdgeAlignedRight);
    }

    private void OnMentionClick(object? sender, RoutedEventArgs e)
    {
        if (_chat is not { } chat || sender is not Control btn) return;

        // With no candidates, no menu is shown.
        var candidates = chat.GetMentionCandidates();
        if (candidates.Count == 0) return;

        var menu = new WpfMenu(260);
        foreach (var member in candidates)
        {
            // The "everyone" entry is recognised by reference identity with the MentionEveryone
            // sentinel, not by its name. Its label differs, but the inserted text still uses its
            // DisplayName.
            var everyone = ReferenceEquals(member, ChatViewModel.MentionEveryone);
            menu.Item(everyone ? "@all — everyone in this group" : "@" + member.DisplayName,
                everyone ? MaterialIconKind.AccountGroupOutline : MaterialIconKind.AccountOutline,
                () =>
                {
                    // The visible "@Name " text goes into the composer, and the mention is also
                    // recorded on the view-model.
                    Composer.InsertText("@" + member.DisplayName + " ");
                    chat.AddMention(member);
                });
        }
        menu.ShowAt(btn, PlacementMode.TopEdgeAlignedLeft);
    }

    private async void OnScheduleClick(object? sender, RoutedEventArgs e)
    {
        if (_chat is not { } chat) return;
        // Unlike sending, scheduling does not check for empty content first.
        var content = ComposerContent(await Composer.GetHtmlAsync());
        // The guard keeps the MessageText change from being echoed back into the composer while it
        // is written.
        _composerWriting = true;
        chat.MessageText = content;
        _composerWriting = false;
        await chat.ScheduleSendCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Sends whatever is in the composer now. Used by Return/Enter and the Send button.
    /// </summary>
    private async Task SendFromComposerAsync()
    {
        if (_chat is not { } chat) return;

        var content = ComposerContent(await Composer.GetHtmlAsync());
        // Empty composer text is allowed through only when a file is attached.
        if (string.IsNullOrWhiteSpace(content) && !chat.IsFileAttached) return;

        _composerWriting = true;
        chat.MessageText = content;
        _composerWriting = false;

        // Sending is skipped when the command refuses, so MessageText keeps the content that was
        // just written.
        if (chat.SendMessageCommand.CanExecute(null))
            chat.SendMessageCommand.Execute(null);
    }

    /// <summary>
    /// The composer's content, in the form the rest of the app expects.
    ///
    /// Bold / italic / underline / colours are saved as RTF. When there is no formatting
    /// the content stays plain text.
    /// </summary>
    private static string ComposerContent(string? html)
    {
        // Null, empty or whitespace-only HTML yields an empty string.
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;

        // Any b, strong, i, em, u or font tag, or a style attribute anywhere, sends the whole
        // content to RTF. For example, "<b>hi</b>" becomes RTF while "a<br>b" stays plain.
        if (Regex.IsMatch(html, @"<(b|strong|i|em|u|font)\b|style=", RegexOptions.IgnoreCase))
            return GarvaRio.Core.Formatting.HtmlToRtfConverter.Convert(html);

        // Line breaks and closing div or p tags become newlines before the other tags are
        // stripped. Stripping first would merge the lines, so "a<br>b" must come out as "a\nb".
        // A line break just before a closing div or p only holds the block open, so the pair
        // counts as one newline: an empty line, "<div><br></div>", is one line, not two.
        var text = Regex.Replace(html, @"(<br\s*/?>)?</(div|p)>|<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        // An opening div or p tag that follows text on the same line also starts a new line.
        text = Regex.Replace(text, @"(?<!\n|^)<(div|p)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        // Worked example: "<div>a</div><div><br></div><div>b</div>" first becomes
        // "<div>a\n<div>\n<div>b\n". The second replace leaves it unchanged because each opening
        // div follows the start or a newline. Stripping gives "a\n\nb\n", and trimming gives
        // "a\n\nb". Another: "a<div>b</div>" becomes "a\nb".
        text = Regex.Replace(text, "<[^>]+>", string.Empty);
        // Entities are decoded after tag removal, so an encoded "&lt;b&gt;" survives as literal
        // text. Non-breaking spaces become ordinary spaces, and only leading and trailing newlines
        // are trimmed.
        return WebUtility.HtmlDecode(text).Trim('\n').Replace("\u00A0", " ");
    }

    /// <summary>
    /// The view-model set the text. Show it as formatted text, not as raw RTF markup.
    /// </summary>
    private void OnComposerTextSetByViewModel()
    {
        // Skips writes made from this window itself, which are marked by the guard.
        if (_composerWriting || _chat is null) return;

        // Empty or null text clears the composer instead of loading HTML.
        if (string.IsNullOrEmpty(_chat.MessageText))
        {
            Composer.Clear();
            return;
        }

        // The stored text, which may be RTF, is turned into HTML for the editor, and the caret
        // goes to the end.
        Composer.SetHtml(GarvaRio.Core.Formatting.RichText.ToHtml(_chat.MessageText));
        Composer.FocusEnd();
    }

    // ------------------------------------------------------------------ formatting

    private void OnBoldClick(object? sender, RoutedEventArgs e)      => Composer.Format("bold");
    /// <summary>
    /// Each formatting button passes a command name to Composer.Format.
    /// </summary>
    private void OnItalicClick(object? sender, RoutedEventArgs e)    => Composer.Format("italic");
    private void OnUnderlineClick(object? sender, RoutedEventArgs e) => Composer.Format("underline");

    /// <summary>
    /// The palette gets a title and a set of colours. The chosen colour is handed to
    /// Composer.ForeColor, or to Composer.Highlight for the highlight button.
    /// </summary>
    private void OnTextColourClick(object? sender, RoutedEventArgs e)
        => ShowPalette(sender as Control, "Text color", TextColours, Composer.ForeColor);

    private void OnHighlightClick(object? sender, RoutedEventArgs e)
        => ShowPalette(sender as Control, "Highlight color", HighlightColours, Composer.Highlight);
}
