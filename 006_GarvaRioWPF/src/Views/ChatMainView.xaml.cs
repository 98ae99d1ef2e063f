using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Telnotor.Common.Models;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.ViewModels;
using GarvaRio.WPF.Services;

namespace GarvaRio.WPF.Views;

public partial class ChatMainView : UserControl
{
    private readonly WpfThemeService _themeService = new();
    private bool _scrollAndReadPending;
    private bool _listAtBottom = true;
    private bool _bottomKeeperHooked;
    private System.Collections.Specialized.INotifyCollectionChanged? _hookedMessages;

    // Moves the collection handler from the previously hooked message collection to the view model's current one.
    private void HookMessages(ChatViewModel? vm)
    {
        if (_hookedMessages is not null) _hookedMessages.CollectionChanged -= Messages_CollectionChanged;
        _hookedMessages = vm?.CurrentMessages;
        if (_hookedMessages is not null) _hookedMessages.CollectionChanged += Messages_CollectionChanged;
    }

    public ChatMainView()
    {
        InitializeComponent();
        Loaded += ChatMainView_Loaded;
        DataContextChanged += ChatMainView_DataContextChanged;
        DataObject.AddPastingHandler(MessageInputBox, MessageInputBox_Pasting);

        // Runs for every context menu that opens inside this view, even when already handled.
        AddHandler(FrameworkElement.ContextMenuOpeningEvent,
            new ContextMenuEventHandler(EnsureBubbleMenuTarget), handledEventsToo: true);
    }

    /// <summary>
    /// Repair-only guard: when the chat menu targets a reused virtualized bubble it has no argument,
    /// and commands on that bubble would silently no-op. Whenever the click lands inside a bubble
    /// whose target isn't the current view model, stamp the view model as the target before the menu opens.
    /// </summary>
    private void EnsureBubbleMenuTarget(object sender, ContextMenuEventArgs e)
    {
        // Walks up from the clicked element until it reaches a bubble, or this view if the click
        // was outside every bubble.
        DependencyObject? node = e.OriginalSource as DependencyObject;
        while (node is not null)
        {
            // The bubble is found by its template name, so renaming "MessageBubble" in the XAML
            // silently disables this repair.
            if (node is Border b && b.Name == "MessageBubble")
            {
                // This bubble lost its target (stale/reused) — stamp it before the menu opens.
                if (!ReferenceEquals(b.Tag, DataContext))
                {
                    Serilog.Log.Warning("[Menu] message menu had no target (Tag={Tag}); repaired",
                        b.Tag?.GetType().Name ?? "null");
                    // This must run before the menu opens, because menu commands read their target
                    // from the Tag.
                    b.Tag = DataContext;
                }
                // Stop at the first bubble found, since an outer element can never be a nearer
                // match.
                return;
            }
            if (ReferenceEquals(node, this)) break; // outside any bubble: app-level menu, no target
            // VisualTreeHelper.GetParent only accepts Visual or Visual3D. Content elements such as
            // a Run have no visual parent, so the walk continues through the logical tree instead.
            node = node is Visual or Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
    }

    /// <summary>
    /// Handles only files and image-only clipboards. Every other paste falls through to the rich
    /// text box's own paste.
    /// </summary>
    private void MessageInputBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (DataContext is not ChatViewModel vm) return;

        IDataObject data = e.DataObject;
        try
        {
            string? imagePath = null;

            // A copied file attaches like the paperclip. A picture attaches only when the clipboard
            // carries no text or rich text alongside it; anything else pastes as text.
            if (data.GetDataPresent(DataFormats.FileDrop) &&
                data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0 && File.Exists(files[0]))
            {
                // Copied file(s): attach the first exactly like the paperclip.
                imagePath = files[0];
            }
            else if (!data.GetDataPresent(DataFormats.UnicodeText) &&
                     !data.GetDataPresent(DataFormats.Rtf) &&
                     data.GetDataPresent(DataFormats.Bitmap))
            {
                // A screenshot, or a picture copied on its own: attach it instead of pasting it into the composer.
                BitmapSource? image = Clipboard.GetImage();
                if (image is not null)
                    imagePath = SavePastedImage(image);
            }

            // Returning before CancelCommand keeps the default paste intact.
            if (imagePath is null)
                return; // no file or image: the box keeps its default (text) paste behaviour

            // The paste is cancelled before the permission check, so a refused file or picture
            // pastes nothing at all.
            e.CancelCommand(); // handled here — don't also paste it into the rich box

            // The view model's attach command decides whether attaching is allowed at all.
            if (!vm.AttachFileCommand.CanExecute(null))
            {
                // Spell out why the paste is refused rather than silently ignoring it.
                MessageBox.Show(Window.GetWindow(this),
                    "Your plan does not include sending files.", "GarvaRio",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The pasted file is handed over by path only. It is not copied here.
            vm.AttachedFilePath = imagePath;
        }
        catch (Exception ex)
        {
            // Never let a paste handler take the composer down; the text box's normal paste still runs.
            Serilog.Log.Warning(ex, "[Paste] could not attach the pasted picture; pasting it as before");
        }
    }

    /// <summary>
    /// Saves a clipboard image to a temp PNG so it can be attached like a picture sent from disk.
    /// Pasted images live in their own folder and are swept after a day so repeated pasting never
    /// grows the disk.
    /// </summary>
    private static string SavePastedImage(BitmapSource image)
    {
        // Pasted pictures are kept under local app data in their own "Pasted" folder. That is the
        // only folder the sweep below touches.
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarvaRio", "Pasted");
        Directory.CreateDirectory(folder);

        // Sweep pastes older than a day before adding a new one.
        foreach (string old in Directory.GetFiles(folder))
        {
            try
            {
                // Both times are UTC, so clock-zone changes do not shift the cutoff. For example,
                // a file last written 25 hours ago is deleted, and one written 23 hours ago is
                // kept.
                if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddDays(-1))
                    File.Delete(old);
            }
            catch { /* a locked/in-use file is skipped */ }
        }

        // Uses local time with one-second resolution. File.Create replaces any existing file with
        // the same name.
        string path = Path.Combine(folder, $"Pasted image {DateTime.Now:yyyy-MM-dd HHmmss}.png");
        var encoder = new PngBitmapEncoder();
        // The PNG encoder writes the image's frame exactly as it came from the clipboard.
        encoder.Frames.Add(BitmapFrame.Create(image));
        using (FileStream stream = File.Create(path))
            encoder.Save(stream);
        return path;
    }

    private void ChatMainView_Loaded(object sender, RoutedEventArgs e)
    {
        _ = MessageInputBox;

        BuildThemeSwatches();

        Window? window = Window.GetWindow(this);
        if (window is not null)
        {
            // Loaded can fire more than once (for example after the view is re-parented). Removing
            // the handler first keeps exactly one subscription on the window.
            window.Activated -= HostWindow_Activated;
            window.Activated += HostWindow_Activated;
        }

        // Covers the case where the view loads into a window that is already active.
        MarkReadIfWindowActive();
    }

    // Read receipts must not depend on whose PropertyChanged subscription runs first: also mark
    // when the host window (re)activates.
    private void HostWindow_Activated(object? sender, EventArgs e) => MarkReadIfWindowActive();

    // ---- Theme picker ----------------------------------------------------------------

    private void BuildThemeSwatches()
    {
        if (ThemeSwatchPanel is null) return;
        // Rebuilt each time the popup opens, so the swatches reflect the current theme.
        ThemeSwatchBuilder.Build(ThemeSwatchPanel, ThemeNameText, _themeService);
    }

    private void ThemePopup_Opened(object sender, RoutedEventArgs e) => BuildThemeSwatches();

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        new GarvaRio.WPF.Views.SettingsWindow { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    // ---- Support: send a report to the operators + see its status --------------------
    private void ReportProblem_Click(object sender, RoutedEventArgs e)
        => GarvaRio.WPF.Services.SupportUi.OpenReport("problem", Window.GetWindow(this));

    private void SuggestIdea_Click(object sender, RoutedEventArgs e)
        => GarvaRio.WPF.Services.SupportUi.OpenReport("suggestion", Window.GetWindow(this));

    private void RequestChange_Click(object sender, RoutedEventArgs e)
        => GarvaRio.WPF.Services.SupportUi.OpenReport("change", Window.GetWindow(this));

    private void MyReports_Click(object sender, RoutedEventArgs e)
        => GarvaRio.WPF.Services.SupportUi.OpenMyReports(Window.GetWindow(this));

    private void CalendarButton_Click(object sender, RoutedEventArgs e)
    {
        new GarvaRio.WPF.Views.CalendarWindow { Owner = Window.GetWindow(this) }.Show();
    }

    private void CallHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        new GarvaRio.WPF.Views.CallHistoryWindow { Owner = Window.GetWindow(this) }.Show();
    }

    private void MuteButton_Click(object sender, RoutedEventArgs e)
    {
        // Needs a selected chat; without one the button does nothing.
        if (DataContext is not ChatViewModel vm || vm.SelectedChatUser is not { } chat) return;

        // Already muted (indefinitely, or still timed) -> this click is the unmute.
        if (chat.IsMuteActive)
        {
            vm.UnmuteCommand.Execute(chat);
            return;
        }

        if (!vm.MuteSupported) return;

        // Provider supports native expiry -> let the user pick how long, then mute.
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // A disabled item serves only as the menu's title.
        var header = new MenuItem { Header = "Mute notifications", IsEnabled = false, FontWeight = FontWeights.SemiBold };
        menu.Items.Add(header);
        AddMuteChoice("For 1 hour", vm.MuteFor1HourCommand);
        AddMuteChoice("For 8 hours", vm.MuteFor8HoursCommand);
        AddMuteChoice("For 1 week", vm.MuteFor1WeekCommand);
        AddMuteChoice("Until I turn it back on", vm.MuteUntilUnmutedCommand);
        menu.IsOpen = true;

        void AddMuteChoice(string choice, ICommand command)
        {
            // The chat is fixed as the command parameter when the menu is built, so switching
            // chats while the menu is open still mutes the original one.
            var item = new MenuItem { Header = choice, Command = command, CommandParameter = chat };
            menu.Items.Add(item);
        }
    }

    // ---- View profile (from the chat header's right-click menu) ----
    private void ViewProfileMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The menu item inherits the header's DataContext, which is the selected ChatUser from the
        // ContentControl.
        if ((sender as MenuItem)?.DataContext is not ChatUser user) return;
        new GarvaRio.WPF.Views.ProfileWindow(user) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    // ---- Schedule meeting ----
    private async void ScheduleMeetingButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ChatViewModel vm || vm.SelectedChatUser is null) return;
        var window = new ScheduleMeetingWindow(vm.SelectedChatUser) { Owner = Window.GetWindow(this) };
        // Only a confirmed dialog that actually produced a booked message is appended to the chat.
        if (window.ShowDialog() == true && window.BookedMessage is not null)
        {
            await vm.AppendMeetingMessageAsync(window.BookedMessage);
        }
    }

    // ---- Edit an existing meeting invite (host only) ----
    private void EditMeetingButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ChatMessage msg || msg.MeetingInfo is null) return;

        // Edits are refused from the start time onward. StartUtc is compared against UtcNow, so it
        // must hold UTC.
        if (DateTime.UtcNow >= msg.MeetingInfo.StartUtc)
        {
            WpfToastService.NotifyInfo("The meeting has already started or finished and can no longer be changed.");
            return;
        }

        new GarvaRio.WPF.Views.EditMeetingWindow(msg.MeetingInfo) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    // ---- Cancel a meeting (host only) ----
    private async void CancelMeetingButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ChatMessage msg || msg.MeetingInfo is null) return;

        // Nothing is sent unless the user confirms.
        bool confirm = new RichDialogWindow(
            "Cancel Meeting",
            $"Cancel '{msg.MeetingInfo.Title}'?\n\nAttendees will be notified and the meeting will be removed from calendars.",
            DialogType.Warning).ShowDialog() == true;

        if (!confirm) return;

        try
        {
            var meetingService = AppServices.Services.GetRequiredService<IMeetingService>();
            var session = AppServices.Services.GetRequiredService<IUserSession>();
            // A missing user id is passed on as an empty string, not null.
            await meetingService.CancelMeetingAsync(msg.MeetingInfo.EventId, session.CurrentUserId ?? string.Empty);
        }
        catch (Exception ex)
        {
            WpfToastService.NotifyError(ex.Message);
        }
    }

    // ---- Respond to a meeting invite (Accept / Maybe / Decline) ----
    private async void RespondMeetingButton_Click(object sender, RoutedEventArgs e)
    {
        // The action word comes from the button's Tag in the XAML ("accept", "maybe" or
        // "decline").
        if (sender is not FrameworkElement { Tag: string act, DataContext: ChatMessage { MeetingInfo: { } info } msg }) return;
        try
        {
            var meetingService = AppServices.Services.GetRequiredService<IMeetingService>();
            var response = await meetingService.RespondToMeetingAsync(info.EventId, act);
            // Apply the updated invite content returned by the request right away.
            if (response is not null)
            {
                // Updating Content in place refreshes the bubble without reloading the
                // conversation.
                msg.Content = response.Content;
            }
        }
        catch (Exception ex)
        {
            WpfToastService.NotifyError(ex.Message);
        }
    }

    // ---- Invite guest users (groups only) ----
    private void InviteGuestButton_Click(object sender, RoutedEventArgs e)
    {
        // Only group chats can invite guests.
        if (DataContext is not ChatViewModel vm || vm.SelectedChatUser is not { IsGroup: true } chat) return;

        var session = AppServices.Services.GetRequiredService<IUserSession>();
        string myUserId = session.CurrentUserId ?? string.Empty;
        // Without a signed-in user id there is nobody to send the invite as, so nothing opens.
        if (string.IsNullOrEmpty(myUserId)) return;

        new GarvaRio.WPF.Views.GuestInvitesWindow(chat.StringId!, chat.DisplayName, myUserId)
        {
            Owner = Window.GetWindow(this)
        }.ShowDialog();
    }

    // ---- Download a meeting attachment to disk (Save File As dialog) ----
    private async void MeetingAttachment_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MeetingAttachment att || string.IsNullOrEmpty(att.Url)) return;

        var fileService = AppServices.Services.GetRequiredService<IFileService>();
        var chatService = AppServices.Services.GetRequiredService<IChatService>();

        // The save path is asked for before downloading; a cancelled dialog returns empty and
        // nothing is fetched.
        string? savePath = fileService.GetSaveFilePath(att.FileName);
        if (string.IsNullOrEmpty(savePath)) return;

        try
        {
            // The whole file is held in memory before being written to disk.
            byte[] bytes = await chatService.DownloadAttachmentAsync(att.Url);
            await File.WriteAllBytesAsync(savePath, bytes);
            WpfToastService.NotifySuccess("File downloaded to " + savePath);
        }
        catch (Exception ex)
        {
            WpfToastService.NotifyError("Error downloading file: " + ex.Message);
        }
    }

    // ---- Join an active meeting (inline call button) ----
    private async void JoinMeetingButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ChatMessage { MeetingInfo: { } info } }) return;
        // Disabling the button stops a second click from starting another join while the first
        // request is in flight.
        if (sender is Button btn) btn.IsEnabled = false;

        try
        {
            var meetingService = AppServices.Services.GetRequiredService<IMeetingService>();
            var session = AppServices.Services.GetRequiredService<IUserSession>();
            var liveKit = AppServices.Services.GetRequiredService<ILiveKitCallLauncher>();
            // An empty user id is sent when no one is signed in.
            var livekitResponse = await meetingService.GetMeetingSessionAsync(info.EventId, session.CurrentUserId ?? string.Empty);
            liveKit.Launch(livekitResponse);
        }
        catch (Exception ex)
        {
            WpfToastService.NotifyError(ex.Message);
        }
        finally
        {
            // Re-enabled in finally so a failed join leaves the button usable.
            if (sender is Button button) button.IsEnabled = true;
        }
    }

    // ---- Channels (browse / create / join public topic groups) ----
    private void Channels_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not GarvaRio.Core.ViewModels.ChatViewModel vm) return;

        var chat = AppServices.Services.GetRequiredService<GarvaRio.Core.Interfaces.IChatService>();
        // A new view model is built each time the window opens, so no channel state carries over
        // between openings.
        var channelsVm = new GarvaRio.Core.ViewModels.ChannelsViewModel(chat);
        // Join/leave updates the live sidebar at once.
        channelsVm.MembershipChanged += (c, joined) => vm.ApplyChannelMembership(c, joined, c.MemberCount == 0);
        var win = new GarvaRio.WPF.Views.ChannelsWindow(channelsVm)
            { Owner = Window.GetWindow(this) };
        win.Show();
    }

    // ---- Saved Messages (bookmarks) ----
    private async void SavedMessages_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not GarvaRio.Core.ViewModels.ChatViewModel vm) return;

        // Load saved messages, then present them in their own window.
        await vm.OpenSavedCommand.ExecuteAsync(null);
        // The view model's inline saved view is switched off, because the list is shown in the
        // separate window.
        vm.ShowSaved = false;
        new GarvaRio.WPF.Views.SavedMessagesWindow(vm) { Owner = Window.GetWindow(this) }.Show();
    }

    // ---- Search messages (chat-history search) ----
    private void SearchMessages_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not GarvaRio.Core.ViewModels.ChatViewModel vm) return;

        var searchVm = AppServices.Services.GetRequiredService<GarvaRio.Core.ViewModels.MessageSearchViewModel>();
        // The new search starts from the text already typed in the main search box; a null becomes
        // an empty query.
        searchVm.Query = vm.SearchText ?? string.Empty;
        new GarvaRio.WPF.Views.MessageSearchWindow(searchVm, vm) { Owner = Window.GetWindow(this) }.Show();
    }

    // ---- @-mention a participant ----
    // Inserts the mention text and records the mention on the view model.
    private void MentionButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ChatViewModel vm) return;
        var candidates = vm.GetMentionCandidates();
        // With no candidates, no menu opens.
        if (candidates.Count == 0) return;

        var menu = new ContextMenu
        {
            PlacementTarget = (UIElement)sender,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
            MaxHeight = 360
        };
        foreach (var member in candidates)
        {
            var item = new MenuItem
            {
                Header = ReferenceEquals(member, ChatViewModel.MentionEveryone)
                    ? "@all — everyone in this group"
                    : "@" + member.DisplayName
            };
            item.Click += (_, _) =>
            {
                MessageInputBox.Focus();
                // The inserted text is "@" plus the name plus a space, for example "@Ann " for
                // Ann.
                MessageInputBox.CaretPosition.InsertTextInRun("@" + member.DisplayName + " ");
                // Moves the caret past the inserted text. The offset is the name length plus 2
                // (the "@" and the space), so "Ann" moves it 5 symbols. If that position does not
                // exist, the caret goes to the end of the document.
                MessageInputBox.CaretPosition =
                    MessageInputBox.CaretPosition.GetPositionAtOffset(member.DisplayName.Length + 2)
                    ?? MessageInputBox.CaretPosition.DocumentEnd;
                // The mention is recorded on the view model separately from the text, so deleting
                // the text does not remove the record.
                vm.AddMention(member);
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    // ---- Create a card: poll, or event. Both need write access (CanSendMessages). ----
    private void CreateCardButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ChatViewModel vm || vm.SelectedChatUser is null) return;

        var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        // Builds one menu entry whose enabled state reflects write access.
        MenuItem Item(string header, PackIconKind icon, RoutedEventHandler click)
        {
            var mi = new MenuItem
            {
                Header = header,
                Icon = new PackIcon { Kind = icon },
                IsEnabled = vm.CanSendMessages
            };
            mi.Click += click;
            return mi;
        }

        menu.Items.Add(Item("Poll", PackIconKind.Poll, (_, _) =>
        {
            new GarvaRio.WPF.Views.CreatePollWindow(vm) { Owner = Window.GetWindow(this) }.ShowDialog();
        }));
        menu.Items.Add(Item("Event", PackIconKind.CalendarStar, (_, _) =>
        {
            new GarvaRio.WPF.Views.CreateEventWindow(vm) { Owner = Window.GetWindow(this) }.ShowDialog();
        }));

        menu.IsOpen = true;
    }

    // ---- Message menu items that are not one command with the message as parameter ----
    // The item's DataContext is the bubble's message; the emoji is the item's header.
    private void ReactMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ChatViewModel vm || sender is not MenuItem { Header: string emoji, DataContext: ChatMessage msg }) return;
        var args = new ReactionCommandArgs(msg, emoji);
        if (vm.ReactCommand.CanExecute(args)) vm.ReactCommand.Execute(args);
    }

    private void CopyMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ChatMessage msg) return;
        // Formatted messages are RTF on the wire; the clipboard gets their plain text.
        var text = GarvaRio.Core.Services.RtfPlainText.ToPlainText(msg.Content, keepLineBreaks: true);
        if (!string.IsNullOrWhiteSpace(text)) Clipboard.SetText(text);
    }

    private void ViewPollVotesButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ChatMessage { PollView: { } poll }) return;
        var card = CardDetailsWindow.ForPoll(poll);
        card.Owner = Window.GetWindow(this);
        card.ShowDialog();
    }

    private void ViewEventResponsesButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ChatMessage { EventView: { } ev }) return;
        var card = CardDetailsWindow.ForEvent(ev);
        card.Owner = Window.GetWindow(this);
        card.ShowDialog();
    }

    private void EditEventButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ChatViewModel vm) return;
        // Only events the current user can manage can be edited; for other events the click does
        // nothing.
        if ((sender as FrameworkElement)?.DataContext is not ChatMessage { EventView: { CanManage: true } } msg) return;

        new GarvaRio.WPF.Views.CreateEventWindow(vm, msg) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    // ---- Join an active event's meeting (inline card button) ----
    private async void JoinEventButton_Click(object sender, RoutedEventArgs e)
    {
        // Events without a calendar event id have no meeting to join.
        if ((sender as FrameworkElement)?.DataContext is not ChatMessage { EventView.CalendarEventId: { } eventId }) return;
        if (sender is Button btn) btn.IsEnabled = false;

        try
        {
            var meetingService = AppServices.Services.GetRequiredService<IMeetingService>();
            var session = AppServices.Services.GetRequiredService<IUserSession>();
            var liveKit = AppServices.Services.GetRequiredService<ILiveKitCallLauncher>();

            var response = await meetingService.GetMeetingSessionAsync(eventId, session.CurrentUserId ?? string.Empty);
            liveKit.Launch(response);
        }
        catch (Exception ex)
        {
            // Log the real cause; the user gets a simple line.
            Serilog.Log.Warning(ex, "[Events] join call failed");
            WpfToastService.NotifyError("Couldn't join the call. Check your connection and try again.");
        }
        finally
        {
            if (sender is Button button) button.IsEnabled = true;
        }
    }

    private void ChatMainView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Handlers are removed from the old view model, so a replaced view model no longer drives
        // this view.
        if (e.OldValue is ChatViewModel oldVm)
        {
            oldVm.ScrollToMessageRequested -= ViewModel_ScrollToMessageRequested;
            oldVm.PropertyChanged -= ViewModel_PropertyChanged;
            // The collection handler is removed from the CurrentMessages instance it was attached
            // to.
            HookMessages(null);
            oldVm.MessageInfoRequested -= ViewModel_MessageInfoRequested;
            oldVm.RequestFileChat -= ViewModel_RequestFileChat;
        }

        if (e.NewValue is ChatViewModel newVm)
        {
            newVm.ScrollToMessageRequested += ViewModel_ScrollToMessageRequested;
            newVm.PropertyChanged += ViewModel_PropertyChanged;
            HookMessages(newVm);
            newVm.MessageInfoRequested += ViewModel_MessageInfoRequested;
            newVm.RequestFileChat += ViewModel_RequestFileChat;
        }
    }

    private void ViewModel_RequestFileChat(string conversationId, string title)
    {
        var win = new FileMeetingWindow(conversationId, title) { Owner = Window.GetWindow(this) };
        win.Show();
    }

    private void ViewModel_MessageInfoRequested(ChatMessage message)
    {
        var chatService = AppServices.Services.GetRequiredService<IChatService>();
        var win = new MessageInfoWindow(chatService, message) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Deferred to Loaded priority so the scroll happens after the new items have been
        // generated.
        if (e.PropertyName is nameof(ChatViewModel.SelectedChatUser) or nameof(ChatViewModel.CurrentMessages))
        {
            if (e.PropertyName == nameof(ChatViewModel.CurrentMessages)) HookMessages(sender as ChatViewModel);
            // Scroll once the newly shown messages have been loaded into the view.
            Dispatcher.BeginInvoke(new Action(ScrollToBottom), DispatcherPriority.Loaded);
            // Switching chats counts as opening the conversation, so it is marked read when the
            // window is active.
            MarkReadIfWindowActive();
        }
        else if (e.PropertyName is nameof(ChatViewModel.MessageToReplyTo)
            or nameof(ChatViewModel.MessageToEdit))
        {
            // Focus the composer when the user picks Reply/Edit.
            if (sender is ChatViewModel senderVm &&
                (senderVm.MessageToReplyTo is not null || senderVm.MessageToEdit is not null))
            {
                // Input priority lets the click that chose Reply or Edit finish before focus moves
                // to the composer.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageInputBox.Focus();
                    Keyboard.Focus(MessageInputBox);
                }), DispatcherPriority.Input);
            }
        }
    }

    private void Messages_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add ||
            e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            // Many adds in one dispatcher pass schedule only one scroll and read mark; the flag is
            // cleared when that scheduled work runs.
            if (_scrollAndReadPending) return;
            _scrollAndReadPending = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _scrollAndReadPending = false;
                ScrollToBottom();
                MarkReadIfWindowActive();
            }), DispatcherPriority.Loaded);
        }
    }

    // Read receipts should fire on "opened", not "a message happened to arrive while loaded".
    // The host window is the real proxy: a window in the background marks nothing.
    private void MarkReadIfWindowActive()
    {
        if (DataContext is not ChatViewModel vm) return;
        var window = Window.GetWindow(this);
        // A window in the background, or no window at all, marks nothing read.
        if (window is null || !window.IsActive) return;
        // Not awaited, so this returns before the read mark completes.
        vm.MarkCurrentConversationReadAsync();
    }

    /// <summary>
    /// A depth-first search that returns the first match in child order, or null when there is
    /// none.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root is null) return null;
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match) return match;
            var deeper = FindVisualChild<T>(child);
            if (deeper is not null) return deeper;
        }
        return null;
    }

    /// <summary>
    /// Looked up by name inside the ItemsControl template; this is null until the template has been
    /// applied.
    /// </summary>
    private ScrollViewer? ChatScrollViewer =>
        MessagesItemsControl?.Template?.FindName("ChatScrollViewer", MessagesItemsControl) as ScrollViewer;

    // Keeps the list glued to the bottom while its content grows, as long as the reader was at the bottom.
    private void TrackListAtBottom(object sender, ScrollChangedEventArgs e)
    {
        // Content grew while the reader neither scrolled nor changed the viewport size, and the
        // list was at the bottom, so it is pinned to the bottom again.
        if (e.ExtentHeightChange > 0 && e.VerticalChange == 0 && e.ViewportHeightChange == 0 && _listAtBottom
            && sender is ScrollViewer scroller)
        {
            scroller.ScrollToBottom();
            return;
        }

        // ViewportHeightChange is layout noise, not the reader scrolling: the composer growing
        // shrinks the viewport and clamps the offset, so keep the previous verdict.
        if (e.ViewportHeightChange != 0) return;

        // A 4-pixel tolerance counts "nearly at the bottom" as at the bottom. For example, offset
        // 596 plus viewport 400 gives 996, which is at least 1000 minus 4, so a 1000-pixel extent
        // counts as at the bottom.
        _listAtBottom = e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 4;
    }

    // Deferred re-pin after the scheduled bar changes size or visibility, if the list was at the bottom.
    // The scroller is looked up again by name rather than captured.
    private void ScheduledBarChanged(object? sender, EventArgs e)
    {
        // Loaded priority lets the bar's new size reach layout before the scroll.
        if (_listAtBottom) Dispatcher.BeginInvoke(new Action(() => ChatScrollViewer?.ScrollToBottom()), DispatcherPriority.Loaded);
    }

    // Hooked once: the scroller's scroll changes and the scheduled bar's size and visibility.
    private void HookBottomKeeper()
    {
        // Called on every scroll, so hooking is retried until the template has produced the
        // scroller, and then happens only once.
        if (_bottomKeeperHooked || ChatScrollViewer is not { } scroller) return;
        scroller.ScrollChanged += TrackListAtBottom;
        // These lambda handlers can never be removed, which is why the flag guards against adding
        // them twice.
        ScheduledBar.SizeChanged += (s, e) => ScheduledBarChanged(s, e);
        ScheduledBar.IsVisibleChanged += (s, e) => ScheduledBarChanged(s, EventArgs.Empty);
        _bottomKeeperHooked = true;
    }

    private void ScrollToBottom()
    {
        HookBottomKeeper();
        // With no scroller yet (template not applied), nothing scrolls.
        if (ChatScrollViewer is not { } scroller) return;

        scroller.ScrollToBottom();

        // Re-pin once layout has settled (images and late widths often resize the content after
        // the first scroll), at ContextIdle priority so it runs after the render and layout work
        // that grows the content.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The scroller is looked up again here, in case the template has been rebuilt in the
            // meantime.
            ChatScrollViewer?.ScrollToBottom();
        }), DispatcherPriority.ContextIdle);
    }

    private void ViewModel_ScrollToMessageRequested(object? sender, Guid messageId)
    {
        if (DataContext is not ChatViewModel vm) return;

        // Messages are matched by Id. An unknown id does nothing.
        var targetMessage = vm.CurrentMessages.FirstOrDefault(m => m.Id == messageId);
        if (targetMessage is null) return;

        int itemIndex = vm.CurrentMessages.IndexOf(targetMessage);
        if (itemIndex >= 0)
        {
            // Realize the target. BringIntoView() can no-op when its container is virtualized away, so
            // ask the live panel to put the item index into view first.
            var panel = FindVisualChild<VirtualizingStackPanel>(MessagesItemsControl);
            // When the panel is not found, the code still falls through to the deferred
            // BringIntoView below.
            panel?.BringIndexIntoViewPublic(itemIndex);
        }

        // Bring the realized container into view once layout has settled.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // If the container is still not realized after layout, no scroll happens.
            if (MessagesItemsControl.ItemContainerGenerator.ContainerFromItem(targetMessage)
                as FrameworkElement is { } container)
            {
                container.BringIntoView();
            }
        }), DispatcherPriority.Loaded);
    }

    // ---- Emoji picker ----

    private void EmojiToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // The composer is focused first, so the emoji picker inserts at its caret.
        MessageInputBox.Focus();
        if (DataContext is ChatViewModel vm) vm.ShowEmojiPickerCommand.Execute(null);
    }

    // Enter sends; Shift+Enter falls through to the default newline behaviour.
    private void MessageInputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter without Shift is always swallowed, even when sending is not allowed, so it never
        // adds a newline.
        if (e.Key == Key.Enter && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
        {
            e.Handled = true;
            if (DataContext is ChatViewModel vm && vm.SendMessageCommand.CanExecute(null))
                vm.SendMessageCommand.Execute(null);
        }
    }

    // ---- Formatting tools (the toolbar above the composer) ----

    private void TextColorButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            using var colorDialog = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true,
                Color = System.Drawing.Color.Black
            };

            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // All four channels, including alpha, are copied from the WinForms dialog colour.
                Color selectedColor = Color.FromArgb(
                    colorDialog.Color.A,
                    colorDialog.Color.R,
                    colorDialog.Color.G,
                    colorDialog.Color.B
                );
                ApplyTextColor(selectedColor);
            }
        }
        catch (Exception ex)
        {
            WpfToastService.NotifyError("Error selecting color: " + ex.Message);
        }
    }

    private void HighlightColorButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            using var colorDialog = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true,
                Color = System.Drawing.Color.Yellow
            };

            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Color selectedColor = Color.FromArgb(
                    colorDialog.Color.A,
                    colorDialog.Color.R,
                    colorDialog.Color.G,
                    colorDialog.Color.B
                );
                ApplyHighlightColor(selectedColor);
            }
        }
        catch (Exception ex)
        {
            WpfToastService.NotifyError("Error selecting color: " + ex.Message);
        }
    }

    private void ApplyTextColor(Color color)
    {
        try
        {
            // An empty selection applies the colour at the caret, so it affects the text typed
            // next.
            if (MessageInputBox.Selection.IsEmpty)
            {
                var range = new TextRange(MessageInputBox.CaretPosition, MessageInputBox.CaretPosition);
                range.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(color));
            }
            else
            {
                MessageInputBox.Selection.ApplyPropertyValue(
                    TextElement.ForegroundProperty,
                    new SolidColorBrush(color)
                );
            }
            // The toolbar click took focus, so it is handed back to the composer.
            MessageInputBox.Focus();
        }
        catch (Exception ex)
        {
            WpfToastService.NotifyError("Error applying text color: " + ex.Message);
        }
    }

    private void ApplyHighlightColor(Color color)
    {
        try
        {
            if (MessageInputBox.Selection.IsEmpty)
            {
                var range = new TextRange(MessageInputBox.CaretPosition, MessageInputBox.CaretPosition);
                range.ApplyPropertyValue(TextElement.BackgroundProperty, new SolidColorBrush(color));
            }
            else
            {
                MessageInputBox.Selection.ApplyPropertyValue(
                    TextElement.BackgroundProperty,
                    new SolidColorBrush(color)
                );
            }
            MessageInputBox.Focus();
        }
        catch (Exception ex)
        {
            WpfToastService.NotifyError("Error applying highlight color: " + ex.Message);
        }
    }

    private void ClearFormattingButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With nothing selected, nothing changes.
            if (!MessageInputBox.Selection.IsEmpty)
            {
                // Clearing removes the local values, so the text falls back to the box's default
                // styling.
                MessageInputBox.Selection.ClearAllProperties();
                MessageInputBox.Focus();
            }
        }
        catch (Exception ex)
        {
            WpfToastService.NotifyError("Error clearing formatting: " + ex.Message);
        }
    }

    private void InsertImageButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Image files (*.png;*.jpg;*.jpeg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp|All files (*.*)|*.*",
                Title = "Select an image to insert"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                InsertImage(openFileDialog.FileName);
            }
        }
        catch (Exception ex)
        {
            WpfToastService.NotifyError("Error inserting image: " + ex.Message);
        }
    }

    private void InsertImage(string imagePath)
    {
        try
        {
            var image = new System.Windows.Controls.Image
            {
                Source = new BitmapImage(new Uri(imagePath)),
                MaxWidth = 300,
                MaxHeight = 300,
                Stretch = Stretch.Uniform
            };

            // The constructor inserts the container at the caret position; the caret then moves
            // past the picture.
            var inlineContainer = new InlineUIContainer(image, MessageInputBox.CaretPosition);
            MessageInputBox.CaretPosition = inlineContainer.ElementEnd;
            MessageInputBox.Focus();
        }
        catch (Exception ex)
        {
            WpfToastService.NotifyError("Error loading image: " + ex.Message);
        }
    }

    private void MessageInputBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl on its own counts; Ctrl+Shift+B and similar combinations are not handled here.
        if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control)
        {
            switch (e.Key)
            {
                case Key.B:
                    EditingCommands.ToggleBold.Execute(null, MessageInputBox);
                    e.Handled = true;
                    break;
                case Key.I:
                    EditingCommands.ToggleItalic.Execute(null, MessageInputBox);
                    e.Handled = true;
                    break;
                case Key.U:
                    EditingCommands.ToggleUnderline.Execute(null, MessageInputBox);
                    e.Handled = true;
                    break;
                // Ctrl+Enter is swallowed so it does not insert a line break.
                case Key.Enter:
                    e.Handled = true;
                    break;
            }
        }
    }
}
