using Avalonia.Controls;
using GarvaRio.Core.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;
using Avalonia.Controls.Primitives;
using Telnotor.Common.Models;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System;
using Avalonia.Interactivity;
using System.Runtime.InteropServices;
using Avalonia.Input;
using System.Linq;
using System.Net.NetworkInformation;
using GarvaRio.Desktop.Services;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// Code-behind for the chat window; bindings are declared in the markup.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Start a new sender group whenever two consecutive messages are further
    /// apart than this.
    /// </summary>
    private static readonly TimeSpan GroupGap = TimeSpan.FromMinutes(5);

    /// <summary>The fixed emoji row offered for reactions.</summary>
    private static readonly string[] Reactions =
        ["👍", "❤️", "😂", "😮", "😢", "🙏", "🎉", "👏"];

    // Palettes for the colour pickers.
    private static readonly string[] TextColours =
    [
        "#000000", "#E53935", "#D81B60", "#8E24AA", "#3949AB", "#1E88E5",
        "#00897B", "#43A047", "#F9A825", "#FB8C00", "#6D4C41", "#757575",
    ];
    private static readonly string[] HighlightColours =
    [
        "#FFFF00", "#FFE082", "#C5E1A5", "#80DEEA", "#90CAF9", "#CE93D8",
        "#F48FB1", "#FFAB91", "#E0E0E0",
    ];

    /// <summary>
    /// Pop a wrapping swatch grid anchored to <paramref name="anchor"/>.
    /// Clicking a chip closes the flyout and applies that colour.
    /// </summary>
    private static void ShowPalette(Control anchor, string title,
        string[] colours, Action<string> apply)
    {
        var grid = new WrapPanel
        {
            Width = 192,
            Margin = new Avalonia.Thickness(8, 4, 8, 8),
        };
        // The flyout is created before the chips so each chip's handler can close it.
        var flyout = new Flyout { Placement = PlacementMode.TopEdgeAlignedLeft };

        foreach (var hex in colours)
        {
            var chip = new Border
            {
                Width = 24,
                Height = 24,
                Margin = new Avalonia.Thickness(4),
                CornerRadius = new Avalonia.CornerRadius(12),
                Background = SolidColorBrush.Parse(hex),
                BorderBrush = ThemeExtensions.Brush("ControlBorderBrush"),
                BorderThickness = new Avalonia.Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            ToolTip.SetTip(chip, hex);
            chip.PointerReleased += (_, ev) =>
            {
                // Marking the event handled stops the release from also reaching controls beneath
                // the flyout.
                ev.Handled = true;
                flyout.Hide();
                // The flyout is hidden before apply runs, so whatever apply changes is not
                // affected by the open popup.
                apply(hex);
            };
            grid.Children.Add(chip);
        }

        flyout.Content = new StackPanel
        {
            Children =
            {
                // The title is dimmed like a section label.
                new TextBlock
                {
                    Text = title,
                    FontSize = 12,
                    Opacity = 0.7,
                    Margin = new Avalonia.Thickness(12, 8, 12, 0),
                },
                grid,
            }
        };
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Wire whichever ChatViewModel the DataContext currently exposes.
    /// </summary>
    private void HookChat(ChatViewModel? chat)
    {
        // Handlers are removed from the old view model before the swap, so events from a replaced
        // chat no longer reach this window and nothing is subscribed twice.
        if (_chat is not null)
        {
            _chat.PropertyChanged -= OnChatPropertyChanged;
            _chat.MessageInfoRequested -= OnMessageInfoRequested;
            _chat.ScrollToMessageRequested -= OnScrollToMessageRequested;
            _chat.RequestFileChat -= OnRequestFileChat;
        }

        _chat = chat;

        if (_chat is null)
        {
            return;
        }

        _chat.PropertyChanged += OnChatPropertyChanged;
        _chat.MessageInfoRequested += OnMessageInfoRequested;
        _chat.ScrollToMessageRequested += OnScrollToMessageRequested;
        _chat.RequestFileChat += OnRequestFileChat;
        // This subscribes to the messages that already exist, because no CurrentMessages change
        // event will fire for them.
        HookMessages(_chat.CurrentMessages);
    }

    private void OnChatPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ChatViewModel.CurrentMessages))
        {
            HookMessages(_chat?.CurrentMessages);
        }
        else if (e.PropertyName == nameof(ChatViewModel.SelectedChatUser))
        {
            // A different conversation entirely — start at its newest message.
            ScrollToEnd();
            // Switching conversations counts as seeing it only if the window is focused at that
            // moment.
            MarkReadIfWindowActive();
        }
        else if (e.PropertyName == nameof(ChatViewModel.MessageText))
        {
            OnComposerTextSetByViewModel();
        }
    }

    private void HookMessages(ObservableCollection<ChatMessage>? messages)
    {
        // Returning early when the collection is the same one avoids subscribing twice and avoids
        // scrolling again when the view model re-announces an unchanged collection.
        if (ReferenceEquals(messages, _messages))
        {
            return;
        }

        if (_messages is not null)
        {
            _messages.CollectionChanged -= OnMessagesChanged;
        }

        _messages = messages;

        if (_messages is not null)
        {
            _messages.CollectionChanged += OnMessagesChanged;
        }

        ScrollToEnd();
    }

    private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Inserted messages change whether the message after them continues
        // the previous sender's run — re-derive.
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex >= 0)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // After an insert, the item just past the new ones now has a different
                // predecessor, so its group flag is recomputed. When the item count is unknown,
                // one item is assumed. The refresh is posted at Background priority so the
                // containers exist first; if that index is beyond the end or not realized, nothing
                // happens.
                RefreshGroupStart(e.NewStartingIndex + (e.NewItems?.Count ?? 1));
            }, DispatcherPriority.Background);
        }

        // Only follow the conversation down when a message is appended at the
        // end (or the collection is rebuilt) — not when the user is reading
        // history.
        if (e.Action == NotifyCollectionChangedAction.Reset ||
            (e.Action == NotifyCollectionChangedAction.Add &&
             e.NewStartingIndex + (e.NewItems?.Count ?? 0) >= (_messages?.Count ?? 0)))
        {
            ScrollToEnd();
            MarkReadIfWindowActive();
        }
    }

    /// <summary>
    /// Clear the badge only when there's evidence the conversation was seen —
    /// the window is focused.
    /// </summary>
    private void MarkReadIfWindowActive()
    {
        // Without focus the badge stays; a later append or conversation switch while active will
        // clear it.
        if (_chat is null || !IsActive)
        {
            return;
        }

        // This is fire-and-forget: the task is discarded, so any failure is not observed here.
        _ = _chat.MarkCurrentConversationReadAsync();
    }

    private void ScrollToEnd()
    {
        // After the item has rendered and measured — once isn't enough for
        // embedded content (images, video) that changes height as it loads.
        Dispatcher.UIThread.Post(ScrollNow, DispatcherPriority.Background);

        // Poke again shortly after so late-loading media still lands at the
        // bottom once its real height is known.
        DispatcherTimer.RunOnce(ScrollNow, TimeSpan.FromMilliseconds(150));
    }

    private void ScrollNow()
    {
        // The item count is read when the scroll runs, not when it was queued, so both the posted
        // scroll and the timed scroll target whatever item is last at that moment. An empty list
        // is skipped.
        int last = MessageList.ItemCount;
        if (last > 0)
        {
            MessageList.ScrollIntoView(last - 1);
        }
    }

    /// <summary>
    /// Flag <paramref name="container"/> as the first of a run of same-sender
    /// messages (or the first under a fresh date header).
    /// </summary>
    private void MarkGroupStart(Control container, int index)
    {
        // The unsigned cast also rejects negative indices with this one comparison; a stale
        // container index after the list shrinks simply leaves the flag unchanged.
        if (_messages is null || (uint)index >= (uint)_messages.Count)
        {
            return;
        }

        var m = _messages[index];
        ChatMessage? prev = index > 0 ? _messages[index - 1] : null;

        // A run breaks on a different sender, a change of the IsMe side, a date header above the
        // message, or a gap of more than GroupGap. For example, messages at 10:00 and 10:06 from
        // one sender start two groups; messages at 10:00 and 10:05 stay one, since the rule is
        // strictly greater than.
        bool groupStart = prev is null ||
                          prev.SenderId != m.SenderId ||
                          prev.IsMe != m.IsMe ||
                          m.DateHeaderText is not null ||
                          m.Timestamp - prev.Timestamp > GroupGap;

        container.Classes.Set("groupStart", groupStart);
    }

    /// <summary>
    /// Re-derive the grouping flag of the item now at <paramref name="index"/>
    /// — used right after an insert shifts what is above it.
    /// </summary>
    private void RefreshGroupStart(int index)
    {
        if (MessageList.ContainerFromIndex(index) is Control container)
        {
            MarkGroupStart(container, index);
        }
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // DataContext is set by the time the window is shown, hence Loaded not
        // the constructor.
        HookChat((DataContext as MainWindowViewModel)?.ChatVm);
        // Both hosts are cleared to null when the DataContext is not a MainWindowViewModel.
        ActiveCallBarHost.DataContext =
            (DataContext as MainWindowViewModel)?.ActiveCallBar;
        HappeningNowHost.DataContext =
            (DataContext as MainWindowViewModel)?.HappeningNow;

        // The voice assistant's mic shortcut lives on the window itself.
        if ((DataContext as MainWindowViewModel)?.VoiceVM is { } voice)
        {
            // The binding is added each time Loaded fires, so a window that loads more than once
            // gets repeated bindings. It is only added when a voice view model exists.
            KeyBindings.Add(new KeyBinding
            {
                Gesture = new KeyGesture(Key.A, KeyModifiers.Shift | KeyModifiers.Meta),
                Command = voice.MicCommand,
            });
        }
    }
}
