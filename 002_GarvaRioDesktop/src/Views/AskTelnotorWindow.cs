/*
 * Builds a question-and-answer window entirely in code and drives it from a view model taken from
 * the app's service container. Typing copies the text into the view model's question, and Enter or
 * the button runs its ask command. The view model's property and citation-list change events are
 * posted to the UI thread, where Refresh sets the status, error and answer blocks and
 * RebuildCitations redraws one row per citation. Every handler added in the constructor is removed
 * when the window closes, so the view model's events stop calling into a closed window.
 */
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GarvaRio.Core.ViewModels;
using GarvaRio.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
using CitationDto = GarvaRio.Core.Records.AskCitationDto;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// "Ask TelnoTor": a question box, the answer, and the chats it was
/// answered from (each opening the right chat). Behaviour lives on
/// <see cref="AskTelnotorViewModel"/>; this code-behind only draws.
/// </summary>
public sealed class AskTelnotorWindow : Window
{
    /// <summary>
    /// The view model holds all state; the text blocks below only mirror it in Refresh.
    /// </summary>
    private readonly AskTelnotorViewModel _vm;
    private readonly TextBlock _asking = new()
    { Text = "Asking the Vault…", FontSize = 12, Foreground = MeetingUi.Hex("#8A6D1B"), Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _error = new()
    { FontSize = 12, Foreground = MeetingUi.Hex("#C62828"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _answer = new()
    { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    private readonly StackPanel _citations = new();

    public AskTelnotorWindow()
    {
        _vm = DesktopServices.Services.GetRequiredService<AskTelnotorViewModel>();
        DataContext = _vm;

        Title = "Ask TelnoTor";
        Width = 520;
        Height = 480;
        MinWidth = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Themed(BackgroundProperty, "SidebarBrush");
        _answer.Themed(TextBlock.ForegroundProperty, "TextPrimaryBrush");

        var question = new TextBox
        {
            FontSize = 13,
            Text = _vm.Question
        };
        ToolTip.SetTip(question, "e.g. what did we agree with Acme about the godown premium?");
        // The box is filled from the view model only once, and Refresh never writes it, so later
        // changes to Question made by the view model do not show here.
        question.TextChanged += (_, _) => _vm.Question = question.Text ?? string.Empty;
        question.KeyDown += (_, e) =>
        {
            // Enter submits.
            if (e.Key != Key.Enter)
                return;
            // Enter is marked handled before CanExecute is checked, so it is swallowed even when
            // the command cannot run.
            e.Handled = true;
            if (_vm.AskCommand.CanExecute(null))
                _vm.AskCommand.Execute(null);
        };

        var ask = new Button
        {
            Content = "✨ Ask",
            Command = _vm.AskCommand,
            Padding = new Thickness(14, 6),
            FontSize = 13,
            Margin = new Thickness(8, 0, 0, 0),
            Background = MeetingUi.Hex("#1A73E8"),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0)
        };

        // The question box takes all remaining width and the button keeps its natural size.
        var askRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        askRow.Children.Add(question);
        Grid.SetColumn(ask, 1);
        askRow.Children.Add(ask);

        // A Panel stacks its children in one cell, so the status and error blocks overlap, and
        // visibility decides which one shows.
        var status = new Panel();
        status.Children.Add(_asking);
        status.Children.Add(_error);

        var scroll = new ScrollViewer { Content = _citations, Margin = new Thickness(0, 10, 0, 0) };

        // Rows are the ask row, status, answer, then the citation list, which fills the leftover
        // height and scrolls.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
            Margin = new Thickness(16),
        };
        root.Children.Add(askRow);

        Grid.SetRow(status, 1);
        root.Children.Add(status);

        Grid.SetRow(_answer, 2);
        root.Children.Add(_answer);

        Grid.SetRow(scroll, 3);
        root.Children.Add(scroll);

        Content = root;

        // Held in a local so the very delegate that was added is the one removed on close.
        Action<string> open = MeetingUi.OpenExternal;
        _vm.OpenUrlRequested += open;
        _vm.PropertyChanged += OnVmChanged;
        _vm.Citations.CollectionChanged += OnCitationsChanged;

        Closed += (_, _) =>
        {
            _vm.OpenUrlRequested -= open;
            _vm.PropertyChanged -= OnVmChanged;
            _vm.Citations.CollectionChanged -= OnCitationsChanged;
        };

        // Called once so visibility matches the view model before any change event arrives.
        Refresh();

        Opened += (_, _) => question.Focus();
    }

    /// <summary>
    /// Posting queues the update on the UI thread whatever thread raised the event; each queued
    /// Refresh reads the current state, not the event's.
    /// </summary>
    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        Dispatcher.UIThread.Post(Refresh);

    private void OnCitationsChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        Dispatcher.UIThread.Post(RebuildCitations);

    private void Refresh()
    {
        _asking.IsVisible = _vm.IsAsking;
        _error.Text = _vm.ErrorText;
        _error.IsVisible = _vm.HasError;
        _answer.Text = _vm.Answer;
        _answer.IsVisible = _vm.HasAnswer;
    }

    /// <summary>
    /// Rebuilds the source rows from the citation list.
    /// </summary>
    private void RebuildCitations()
    {
        _citations.Children.Clear();
        // Every change, even one added item, redraws all rows; ToList copies the list first, so
        // the loop walks a fixed snapshot.
        foreach (var citation in _vm.Citations.ToList())
            _citations.Children.Add(CitationRow(citation));
    }

    private Control CitationRow(CitationDto citation)
    {
        // A quiet pill per source chat — opens that chat, so the answer
        // can be checked against the original conversation.
        var label = new TextBlock
        {
            Text = citation.Display,
            FontSize = 12,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        ToolTip.SetTip(label, citation.Display);

        // The citation travels as the command parameter, so one view model command serves every
        // row.
        var open = new Button
        {
            Content = "Open",
            Padding = new Thickness(8, 2),
            FontSize = 11,
            MinHeight = 0,
            Command = _vm.OpenCitationCommand,
            CommandParameter = citation
        };

        // The label takes the remaining width and trims with an ellipsis; the tooltip set above
        // keeps the full text reachable.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 3, 0, 0)
        };
        row.Children.Add(open);
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        return row;
    }
}
