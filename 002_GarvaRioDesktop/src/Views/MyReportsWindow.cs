/*
 * Builds a two-pane support window entirely in code: a ticket list bound to the view model's Items
 * on the left, and the selected ticket's details, event thread and reply box on the right.
 * Choosing a row calls OpenAsync. Every view model property change posts a full Refresh, which
 * copies its state into the controls. Changes to the Events collection post RebuildEvents, which
 * redraws the thread. Reply text is synced both ways with equality guards. Handlers are attached
 * in the constructor and detached on Closed, and the first load starts when the window opens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Specialized;
using System.Linq;
using Avalonia.Threading;
using GarvaRio.Core.Support;
using GarvaRio.Core.ViewModels;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// My reports: the user's support tickets and their threads. A dot marks tickets flagged
/// with <c>SupportTicketSummary.HasNewReply</c>.
/// </summary>
public sealed class MyReportsWindow : Window
{
    /// <summary>
    /// The only state source. Refresh and RebuildEvents read from it and keep no copies of ticket
    /// data in the window.
    /// </summary>
    private readonly MyReportsViewModel _vm;
    private readonly ListBox _list;
    private readonly TextBlock _listStatus;
    private readonly TextBlock _placeholder;
    private readonly TextBlock _head;
    private readonly TextBlock _title;
    private readonly TextBlock _status;
    private readonly TextBlock _description;
    private readonly StackPanel _events;
    private readonly TextBlock _detailError;
    private readonly TextBlock _notice;
    private readonly TextBox _reply;
    private readonly Button _addFile;
    private readonly Button _sendReply;
    /// <summary>
    /// Held as plain Control references because Refresh only toggles their visibility.
    /// </summary>
    private readonly Control _replyBox;
    private readonly Control _detail;

    public MyReportsWindow(MyReportsViewModel vm)
    {
        _vm = vm;
        Title = "My reports";
        Width = 860;
        Height = 600;
        MinWidth = 640;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _list = new ListBox { Background = Brushes.Transparent };
        _listStatus = new TextBlock { FontSize = 12, Margin = new Thickness(14, 4), TextWrapping = TextWrapping.Wrap }
            .Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        _placeholder = new TextBlock
        {
            Text = "Choose a report to see its replies.",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        }.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        _head = new TextBlock { FontSize = 12 }.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        _title = new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        _status = new TextBlock { FontSize = 13, Margin = new Thickness(0, 4, 0, 0) }
            .Themed(TextBlock.ForegroundProperty, "AccentTextBrush");
        _description = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        _events = new StackPanel();
        _detailError = SupportUi.Error();
        _notice = new TextBlock { FontSize = 12 }.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        // MaxLength (ReplyMax) limits reply text at input time; AcceptsReturn lets Enter add line breaks
        // instead of triggering a button.
        _reply = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 70, MaxLength = MyReportsViewModel.ReplyMax };
        _addFile = new Button { Content = "Add a file…", Padding = new Thickness(12, 5), Margin = new Thickness(0, 0, 8, 0) };
        _sendReply = new Button { Content = "Send reply", Padding = new Thickness(16, 5) };

        // Builds one row control per SupportTicketSummary. A null item yields an empty TextBlock
        // so the template never dereferences null.
        _list.ItemTemplate = new FuncDataTemplate<SupportTicketSummary>((row, _) =>
        {
            if (row is null)
            {
                return new TextBlock();
            }
            // Visibility comes from HasNewReply once, when the row control is built, and is not
            // bound. The dot only changes if the row is rebuilt.
            var dot = new Ellipse { Width = 9, Height = 9, Fill = MeetingUi.Hex("#1A73E8"), VerticalAlignment = VerticalAlignment.Center, IsVisible = row.HasNewReply };
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(4, 6) };
            grid.Children.Add(new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = $"{row.Number} · {row.TypeLabel}", FontSize = 11 }.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush"),
                    new TextBlock { Text = row.Title, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis },
                    new TextBlock { Text = $"{row.StatusLabel} · {row.UpdatedLabel}", FontSize = 11 }.Themed(TextBlock.ForegroundProperty, "AccentTextBrush"),
                },
            });
            // The dot goes in the Auto column, to the right of the star-sized text column, so long
            // titles trim instead of pushing it out.
            Grid.SetColumn(dot, 1);
            grid.Children.Add(dot);
            return grid;
        });
        _list.ItemsSource = vm.Items;
        // Only a SupportTicketSummary selection opens a ticket. Clearing the selection does
        // nothing here, so the open ticket stays shown.
        _list.SelectionChanged += async (_, _) =>
        {
            if (_list.SelectedItem is SupportTicketSummary row)
            {
                await vm.OpenAsync(row.Id);
            }
        };

        // Enabling and running are left to the view model's command. The window only reacts to the
        // resulting property changes.
        var refresh = new Button { Content = "Refresh", Padding = new Thickness(10, 3), Command = vm.RefreshCommand };
        DockPanel.SetDock(refresh, Dock.Right);
        var header = new DockPanel
        {
            Margin = new Thickness(14, 12),
            Children =
            {
                refresh,
                new TextBlock { Text = "My reports", FontSize = 18, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center },
            },
        };

        var listPanel = new DockPanel();
        // Header and status line dock to the top. _list is added last and undocked, so it fills
        // the remaining height.
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_listStatus, Dock.Top);
        listPanel.Children.Add(header);
        listPanel.Children.Add(_listStatus);
        listPanel.Children.Add(_list);
        var listBorder = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = listPanel,
        }
        .Themed(Border.BackgroundProperty, "SurfaceBrush")
        .Themed(Border.BorderBrushProperty, "DividerBrush");

        // Pushes edits to the view model only when the text differs. Refresh writes back under the
        // same check, so a change does not bounce between the two. Null text becomes an empty
        // string.
        _reply.TextChanged += (_, _) =>
        {
            if (_reply.Text != vm.ReplyText)
            {
                vm.ReplyText = _reply.Text ?? string.Empty;
            }
        };
        _addFile.Command = vm.AddFileCommand;
        _sendReply.Command = vm.SendReplyCommand;
        _replyBox = new StackPanel
        {
            Margin = new Thickness(0, 10, 0, 0),
            Children =
            {
                _detailError,
                _notice,
                _reply,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { _addFile, _sendReply },
                },
            },
        };

        var detailPanel = new DockPanel
        {
            Margin = new Thickness(20, 14),
            Children =
            {
                new StackPanel { Children = { _head, _title, _status } },
                _replyBox,
                new ScrollViewer
                {
                    Margin = new Thickness(0, 12, 0, 0),
                    Content = new StackPanel { Children = { _description, _events } },
                },
            },
        };
        // The reply box docks to the bottom; the scrolling thread fills the rest.
        DockPanel.SetDock(detailPanel.Children[0], Dock.Top);
        DockPanel.SetDock(_replyBox, Dock.Bottom);

        // The placeholder and detail pane overlap in one Panel cell. Refresh makes exactly one of
        // them visible.
        _detail = detailPanel;
        var layer = new Panel { Children = { _placeholder, _detail } };
        // The list column is fixed at 300 pixels, and the detail layer takes all remaining width.
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("300,*") };
        root.Children.Add(listBorder);
        Grid.SetColumn(layer, 1);
        root.Children.Add(layer);
        Content = root;

        // Detached again on Closed, so a view model that outlives the window stops posting
        // refreshes to it.
        vm.PropertyChanged += OnVmChanged;
        vm.Events.CollectionChanged += OnEventsChanged;
        Closed += (_, _) =>
        {
            vm.PropertyChanged -= OnVmChanged;
            vm.Events.CollectionChanged -= OnEventsChanged;
        };
        // Draws the initial state synchronously. LoadAsync waits for Opened, so its changes arrive
        // through OnVmChanged.
        Refresh();
        Opened += async (_, _) => await vm.LoadAsync();
    }

    /// <summary>
    /// Ignores PropertyName, so any change triggers a full Refresh. Post queues the work on the UI
    /// thread, which keeps it safe when the view model raises events after an await.
    /// </summary>
    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => Dispatcher.UIThread.Post(Refresh);

    /// <summary>
    /// Any kind of collection change, even a single add, triggers a full rebuild of the thread.
    /// </summary>
    private void OnEventsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => Dispatcher.UIThread.Post(RebuildEvents);

    private void Refresh()
    {
        // The status line doubles as the loading/empty/error message for the report list.
        _listStatus.Text = _vm.IsLoading ? "Loading…" : _vm.HasError ? _vm.ErrorText : _vm.IsEmpty ? _vm.EmptyText : string.Empty;
        // The status line follows a fixed precedence: loading, then error, then empty. For
        // example, a finished load with items and no error yields an empty string, which hides the
        // line.
        _listStatus.IsVisible = _listStatus.Text.Length > 0;

        var selected = _vm.Selected;
        // Both flags derive from the same selected value, so the placeholder and detail pane can
        // never both show.
        _placeholder.IsVisible = selected is null;
        _detail.IsVisible = selected is not null;
        _head.Text = selected is null ? string.Empty : $"{selected.Number} · {selected.TypeLabel}";
        // The null-conditional operator leaves the title and description null when nothing is
        // selected. The pane is hidden in that case anyway.
        _title.Text = selected?.Title;
        _status.Text = _vm.DetailStatus;
        _description.Text = selected?.Description;
        _detailError.Text = _vm.DetailError;
        _detailError.IsVisible = _vm.HasDetailError;
        _notice.Text = _vm.Notice;

        // Writing only when the text differs avoids resetting the text box while the user types,
        // and avoids re-firing TextChanged for no change.
        if (_reply.Text != _vm.ReplyText)
        {
            _reply.Text = _vm.ReplyText;
        }
        // The reply area, including the error and notice lines, is shown only when the view model
        // allows replies. The file button has its own flag.
        _replyBox.IsVisible = _vm.IsReplyOpen;
        _addFile.IsVisible = _vm.CanAddFile;
    }

    /// <summary>Rebuilds the ticket's event thread, one bordered card per event.</summary>
    private void RebuildEvents()
    {
        // The thread is rebuilt from scratch each time. Old cards are dropped, and nothing is
        // reused between rebuilds.
        _events.Children.Clear();
        // Iterates a copy of Events, so the loop is not walking the live collection while it
        // builds cards.
        foreach (var ev in _vm.Events.ToList())
        {
            var headingRow = new DockPanel();
            var at = new TextBlock { Text = ev.AtLabel, FontSize = 11 }
                .Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            // The timestamp docks to the right, and the heading, added last, fills the rest of the
            // row.
            DockPanel.SetDock(at, Dock.Right);
            headingRow.Children.Add(at);
            headingRow.Children.Add(new TextBlock { Text = ev.Heading, FontSize = 12, FontWeight = FontWeight.SemiBold });

            // The body text block is hidden when Body is null or empty. Such a card shows only its
            // heading row.
            var box = new Border
            {
                Padding = new Thickness(12, 8),
                Margin = new Thickness(0, 0, 0, 8),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Child = new StackPanel
                {
                    Children =
                    {
                        headingRow,
                        new TextBlock { Text = ev.Body, TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 4, 0, 0), IsVisible = !string.IsNullOrEmpty(ev.Body) },
                    },
                },
            }
            .Themed(Border.BackgroundProperty, "SurfaceBrush")
            .Themed(Border.BorderBrushProperty, "DividerBrush");
            // Cards are appended in the order of Events, so the thread reads in the view model's
            // order.
            _events.Children.Add(box);
        }
    }
}
