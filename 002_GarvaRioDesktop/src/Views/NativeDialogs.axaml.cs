/*
 * Builds two code-only windows from a small set of shared control factories: a message search
 * window driven by a MessageSearchViewModel, and a saved-messages window driven by the
 * ChatViewModel's SavedMessages collection. Neither window keeps controls per item; each Render
 * clears its panel and rebuilds every card from the current view-model state, and it runs again
 * whenever the collection or a watched property changes. Clicking a search hit or "Go to" hands
 * the item to the ChatViewModel and then closes the window.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using GarvaRio.Core.ViewModels;
using Telnotor.Common.Models;
using Material.Icons;
using Material.Icons.Avalonia;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// Local marks the incoming value as UTC even when its Kind is Unspecified, so ToLocalTime always
/// shifts it rather than treating it as already local; it is formatted like "5 Mar 2024, 14:07".
/// </summary>
internal static class ParityUi
{
    /// <summary>A wrapping text block.</summary>
    public static TextBlock Text(string text, double size = 13, bool bold = false, double opacity = 1) =>
        new() { Text = text, FontSize = size, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal, Opacity = opacity, TextWrapping = TextWrapping.Wrap };

    /// <summary>A little link-style button for row actions.</summary>
    public static Button Link(string text, System.Action click, IBrush? colour = null)
    {
        var label = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeight.SemiBold };
        if (colour is not null) label.Foreground = colour;
        // The label sits inside a TextBlock so that an optional colour can be set on it without
        // restyling the button itself.
        var button = new Button { Classes = { "attachment" }, Padding = new Avalonia.Thickness(8, 2), Content = label };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Wraps a row's content in a rounded card.</summary>
    public static Border Row(Control child) => new()
    {
        Child = child,
        Padding = new Avalonia.Thickness(10, 8),
        Margin = new Avalonia.Thickness(0, 0, 0, 6),
        CornerRadius = new Avalonia.CornerRadius(8),
        [!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceBrush"),
    };

    /// <summary>Formats a UTC timestamp as local date and time.</summary>
    public static string Local(System.DateTime utc) => System.DateTime.SpecifyKind(utc, System.DateTimeKind.Utc).ToLocalTime().ToString("d MMM yyyy, HH:mm");
}

/// <summary>
/// A window that searches message content. It shows the results of the search; choosing one opens it and closes the window.
/// </summary>
public sealed class MessageSearchWindow : Window
{
    private readonly MessageSearchViewModel _vm;
    private readonly ChatViewModel _chat;
    private readonly StackPanel _results = new() { Spacing = 0 };
    private readonly Button _more;
    private readonly TextBlock _status = ParityUi.Text("", 12, opacity: 0.7);

    public MessageSearchWindow(MessageSearchViewModel vm, ChatViewModel chat)
    {
        _vm = vm;
        _chat = chat;
        Title = "Search messages — GarvaRio";
        Width = 620;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this[!BackgroundProperty] = new DynamicResourceExtension("SidebarBrush");

        var box = new TextBox { Text = vm.Query, PlaceholderText = "Words to find…", FontSize = 14 };
        // The box is not bound to Query, so both Enter and the button copy its text into the view
        // model before searching; the returned task is discarded and results arrive through the
        // change handlers below.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { vm.Query = box.Text ?? ""; _ = vm.SearchCommand.ExecuteAsync(null); } };
        var go = new Button { Content = "Search", Margin = new Avalonia.Thickness(8, 0, 0, 0), Padding = new Avalonia.Thickness(16, 6) };
        go.Click += (_, _) => { vm.Query = box.Text ?? ""; _ = vm.SearchCommand.ExecuteAsync(null); };

        // Starts hidden; Render alone decides when it appears.
        _more = new Button { Content = "Show older results", HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 6), IsVisible = false };
        _more.Click += (_, _) => _ = vm.MoreCommand.ExecuteAsync(null);

        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        top.Children.Add(box);
        Grid.SetColumn(go, 1);
        top.Children.Add(go);

        var panel = new DockPanel { Margin = new Avalonia.Thickness(16) };
        var header = new StackPanel { Spacing = 8 };
        // The scope line is read once here and does not follow later changes to Scope.
        header.Children.Add(ParityUi.Text(vm.Scope, 12, opacity: 0.7));
        header.Children.Add(top);
        header.Children.Add(_status);
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);

        // The "older results" button sits after the result cards inside the same scroll area, so
        // it appears at the end of the list.
        var resultsHolder = new StackPanel();
        resultsHolder.Children.Add(_results);
        resultsHolder.Children.Add(_more);
        panel.Children.Add(new ScrollViewer { Content = resultsHolder, Margin = new Avalonia.Thickness(0, 10, 0, 0) });
        Content = panel;

        // Any change to Results, even a single added hit, rebuilds the whole list; property
        // changes other than these three are ignored.
        vm.Results.CollectionChanged += (_, _) => Render();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(MessageSearchViewModel.Status) or nameof(MessageSearchViewModel.HasMore) or nameof(MessageSearchViewModel.IsBusy)) Render(); };
        // Opening with a query already set starts a search straight away, so the window can show
        // results without the user pressing Search.
        Opened += (_, _) =>
        {
            box.Focus();
            if (!string.IsNullOrWhiteSpace(vm.Query)) _ = vm.SearchCommand.ExecuteAsync(null);
        };
        // The first render shows whatever state the view model already holds, including earlier
        // results.
        Render();
    }

    private void Render()
    {
        // While busy, "Searching…" replaces the status text; an empty result hides the line so it
        // takes no space.
        _status.Text = _vm.IsBusy ? "Searching…" : (_vm.Status ?? "");
        _status.IsVisible = _status.Text.Length > 0;
        // Hidden during a running search so that another page cannot be requested until the
        // current one finishes.
        _more.IsVisible = _vm.HasMore && !_vm.IsBusy;
        _results.Children.Clear();
        foreach (var hit in _vm.Results)
        {
            var card = new StackPanel { Spacing = 2 };
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            head.Children.Add(ParityUi.Text(hit.ChatName, 13, true));
            head.Children.Add(ParityUi.Text($"{hit.SenderName} · {ParityUi.Local(hit.Timestamp)}", 12, opacity: 0.6));
            card.Children.Add(head);
            // Hits with a file name get a paperclip and the name in front of the snippet.
            card.Children.Add(ParityUi.Text(string.IsNullOrEmpty(hit.FileName) ? hit.Snippet : $"📎 {hit.FileName}  {hit.Snippet}"));
            var row = ParityUi.Row(card);
            row.Cursor = new Cursor(StandardCursorType.Hand);
            // The window closes only after the chat has finished opening the hit; each row
            // captures its own hit.
            row.PointerPressed += async (_, _) => { await _chat.OpenSearchResultAsync(hit); Close(); };
            _results.Children.Add(row);
        }
    }
}

/// <summary>
/// A window that lists everything the user has saved. Each entry offers going to the saved message and removing it from
/// the saved list.
/// </summary>
public sealed class SavedMessagesWindow : Window
{
    private readonly ChatViewModel _chat;
    private readonly StackPanel _list;

    public SavedMessagesWindow(ChatViewModel chat)
    {
        _chat = chat;
        _list = new();
        Title = "Saved messages — GarvaRio";
        Width = 560;
        Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this[!BackgroundProperty] = new DynamicResourceExtension("SidebarBrush");
        Content = new ScrollViewer { Content = _list, Margin = new Avalonia.Thickness(16) };

        // A named local function is used so that the same delegate can be detached on Closed, and
        // the collection then stops calling back into a closed window.
        void OnChanged(object? _, System.Collections.Specialized.NotifyCollectionChangedEventArgs __) => Render();
        chat.SavedMessages.CollectionChanged += OnChanged;
        Closed += (_, _) => chat.SavedMessages.CollectionChanged -= OnChanged;
        Render();
    }

    private void Render()
    {
        _list.Children.Clear();
        // An empty collection shows a hint instead of cards and stops there.
        if (_chat.SavedMessages.Count == 0)
        {
            _list.Children.Add(ParityUi.Text("Nothing saved yet. Right-click a message and choose Save message.", 13, opacity: 0.7));
            return;
        }
        foreach (var saved in _chat.SavedMessages)
        {
            var card = new StackPanel { Spacing = 2 };
            card.Children.Add(ParityUi.Text($"{saved.ConversationTitle} · {saved.SenderName} · {ParityUi.Local(saved.SentAtUtc)}", 12, opacity: 0.6));
            card.Children.Add(ParityUi.Text(saved.Preview));
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            // "Go to" runs its command synchronously and then closes; "Remove" starts an async
            // command and leaves the window open, so any change it makes to SavedMessages redraws
            // the list through the handler above.
            actions.Children.Add(ParityUi.Link("Go to", () => { _chat.GoToSavedCommand.Execute(saved); Close(); }));
            actions.Children.Add(ParityUi.Link("Remove", () => _ = _chat.RemoveSavedCommand.ExecuteAsync(saved), WpfMenu.Danger));
            card.Children.Add(actions);
            _list.Children.Add(ParityUi.Row(card));
        }
    }
}
