/*
 * Builds a code-only Avalonia sheet that files either a recorded meeting or a chat thread through
 * one shared view model. The constructor creates every control once, pushes user input from text
 * boxes, pickers and the combo box into the view model, and subscribes to the view model's
 * property and collection changes. Each such change goes through ScheduleRender, which merges
 * bursts of events into one dispatcher-posted Render. Render copies view-model state into the
 * controls and rebuilds the location, filing and attach-result lists. Loading starts only after
 * the window opens, and closing removes the hub and view-model subscriptions and stops the view
 * model.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Records;
using GarvaRio.Core.Services;
using GarvaRio.Core.ViewModels;
using GarvaRio.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// Compose sheet for filing a meeting or a chat transcript: searchable location tree,
/// sensitivity, date window, optional record-attach and the recommendation card, driven by
/// <see cref="FileMeetingViewModel"/>.
///
/// Two modes, one sheet: a recorded meeting (keyed by its id) or a chat thread (keyed by its
/// conversation id); the date window is only shown for chat threads.
/// </summary>
public sealed class FileMeetingWindow : Window
{
    /// <summary>
    /// Meeting mode passes the private constructor a lambda that loads the view model by meeting
    /// id; nothing is loaded until the window's Opened event.
    /// </summary>
    public FileMeetingWindow(Guid meetingId, string meetingTitle)
        : this(vm => vm.InitializeAsync(meetingId, meetingTitle), "File this meeting")
    {
    }

    /// <summary>
    /// Chat mode differs from meeting mode only in the initializer and title, and the view model's
    /// IsChatThread later decides whether the date window is shown.
    /// </summary>
    public FileMeetingWindow(string conversationId, string title)
        : this(vm => vm.InitializeForChatAsync(conversationId, title), "File this chat")
    {
    }

    /// <summary>
    /// The initializer is never stored in a field; it is captured only by the Opened handler, so
    /// each window runs it at most once per Opened event.
    /// </summary>
    private FileMeetingWindow(Func<FileMeetingViewModel, Task> initialize, string title)
    {
        // The sheet uses whatever instance the container hands out and calls Stop on it when the
        // window closes.
        _vm = DesktopServices.Services.GetRequiredService<FileMeetingViewModel>();
        DataContext = _vm;
        Title = title;
        Width = 440;
        Height = 560;
        MinWidth = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Themed(BackgroundProperty, "SidebarBrush");

        // -- Recommendation card (HasRecommendation) -----------------------------------
        _recommendation = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 5),
            Margin = new Thickness(0, 0, 0, 6),
        };
        _recommendationText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        _recommendation.Themed(Border.BackgroundProperty, "SelectedBackgroundBrush");
        _recommendationText.Themed(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        _recommendation.Child = _recommendationText;

        // -- Status / error / no-structure -------------------------------------------
        _title = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        _title.Themed(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        _error = new TextBlock { Foreground = Red, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        _noStructure = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        _noStructure.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        _aiThinking = new TextBlock
        {
            Text = "✨ Suggesting a location…",
            Foreground = MeetingUi.Hex("#8A6D1B"),
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 6),
        };
        _momCatchUp = new TextBlock { Foreground = Green, FontSize = 11, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap };
        // The status rows stack in a fixed order of error, no-structure, recommendation, thinking
        // and catch-up, and Render alone decides which of them are visible.
        var status = new StackPanel();
        status.Children.Add(_error);
        status.Children.Add(_noStructure);
        status.Children.Add(_recommendation);
        status.Children.Add(_aiThinking);
        status.Children.Add(_momCatchUp);

        // -- Location tree, filtered as you type ---------------------------------------
        _locations = new StackPanel();
        var filter = new TextBox
        {
            Margin = new Thickness(0, 0, 0, 6),
            FontSize = 12,
        };
        ToolTip.SetTip(filter, "Type to search filing locations");
        // Every keystroke writes the filter, with null text turned into an empty string, and any
        // change the view model raises in response comes back through ScheduleRender.
        filter.TextChanged += (_, _) => _vm.LocationFilter = filter.Text ?? string.Empty;
        var locationScroll = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = new ScrollViewer { Content = _locations },
        };
        locationScroll.Themed(Border.BorderBrushProperty, "DividerBrush");
        locationScroll.Themed(Border.BackgroundProperty, "SurfaceBrush");

        // -- Date window + sensitivity -------------------------------------------------
        _from = new CalendarDatePicker { FontSize = 11, Width = 120, Margin = new Thickness(0, 0, 8, 0), SelectedDate = _vm.FromDate };
        _to = new CalendarDatePicker { FontSize = 11, Width = 120, Margin = new Thickness(0, 0, 10, 0), SelectedDate = _vm.ToDate };
        // A cleared picker (null date) is ignored, so the view model keeps its last date and the
        // next render puts that date back into the picker.
        _from.SelectedDateChanged += (_, _) => { if (_from.SelectedDate is { } d) _vm.FromDate = d; };
        _to.SelectedDateChanged += (_, _) => { if (_to.SelectedDate is { } d) _vm.ToDate = d; };
        _chatRange = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _chatRange.Children.Add(Label("From:", 4));
        _chatRange.Children.Add(_from);
        _chatRange.Children.Add(Label("To:", 4));
        _chatRange.Children.Add(_to);

        _sensitivity = new ComboBox { FontSize = 12, Width = 130, ItemsSource = _vm.Sensitivities, SelectedItem = _vm.SelectedSensitivity };
        _sensitivity.SelectionChanged += (_, _) =>
        {
            // The type pattern skips a null selection, so clearing the combo box never writes null
            // into SelectedSensitivity.
            if (_sensitivity.SelectedItem is RecordSensitivity s)
                _vm.SelectedSensitivity = s;
        };
        var dateRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        dateRow.Children.Add(_chatRange);
        dateRow.Children.Add(Label("Sensitivity:", 6));
        dateRow.Children.Add(_sensitivity);

        // -- Existing filings (read-only status) --------------------------------------
        _filings = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };

        // -- Record attach (collapsed unless CanAttach) --------------------------------
        var attachQuery = new TextBox { FontSize = 12 };
        attachQuery.TextChanged += (_, _) => _vm.AttachQuery = attachQuery.Text ?? string.Empty;
        var searchBtn = new Button { Content = "Search", Padding = new Thickness(10, 3), FontSize = 11, Margin = new Thickness(6, 0, 0, 0) };
        // This button is wired by Click rather than Command, so it stays enabled at all times and
        // the CanExecute check is what keeps a search from running when the command refuses.
        searchBtn.Click += (_, _) =>
        {
            var c = _vm.SearchRecordsCommand;
            if (c.CanExecute(null)) c.Execute(null);
        };
        // The query box takes all remaining width ("*") and the Search button only as much as it
        // needs ("Auto").
        var searchRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        searchRow.Children.Add(attachQuery);
        Grid.SetColumn(searchBtn, 1);
        searchRow.Children.Add(searchBtn);
        _attachPanel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        _attachResults = new StackPanel();
        var connectRecordsHint = new TextBlock { Text = "Link to an existing record ('this call was about that thread'):", FontSize = 11, Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap };
        connectRecordsHint.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        _attachPanel.Children.Add(connectRecordsHint);
        _attachPanel.Children.Add(searchRow);
        // Results scroll once they pass 110 pixels, so a long result list cannot push the footer
        // off the sheet.
        _attachPanel.Children.Add(new ScrollViewer { Content = _attachResults, MaxHeight = 110, Margin = new Thickness(0, 4, 0, 0) });
        _attached = new TextBlock { FontSize = 11, Foreground = Green, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
        _linking = new TextBlock { Text = "Linking…", FontSize = 11 };
        _linking.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        _attachPanel.Children.Add(_attached);
        _attachPanel.Children.Add(_linking);

        // -- Footer: where it will land + actions -------------------------------------
        _destination = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), MaxWidth = 240, TextTrimming = TextTrimming.CharacterEllipsis };
        _destination.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        // Because File is bound through Command, its enabled state follows FileCommand's
        // CanExecute with no extra code here.
        var fileBtn = new Button { Content = "File", Command = _vm.FileCommand, Padding = new Thickness(18, 5), FontSize = 12, Background = MeetingUi.Hex("#1A73E8"), Foreground = Brushes.White, BorderThickness = new Thickness(0) };
        var cancelBtn = new Button { Content = "Close", Padding = new Thickness(12, 5), FontSize = 12, Margin = new Thickness(8, 0, 0, 0) };
        // Close only closes the window; all cleanup happens in the Closed handler below.
        cancelBtn.Click += (_, _) => Close();
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        footer.Children.Add(_destination);
        footer.Children.Add(fileBtn);
        footer.Children.Add(cancelBtn);

        // There are eight row definitions, and only the fourth is "*", so the location tree takes
        // all spare height while the other rows size to content.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,Auto,Auto,Auto"), Margin = new Thickness(14) };
        // The array order must match the row definitions: index 3 has to be locationScroll, or a
        // different control would receive the stretching row.
        var rows = new Control[] { _title, status, filter, locationScroll, dateRow, _filings, _attachPanel, footer };
        for (var i = 0; i < rows.Length; i++)
        {
            Grid.SetRow(rows[i], i);
            root.Children.Add(rows[i]);
        }
        Content = root;

        // These four subscriptions are undone in Closed; without that, a view model that outlives
        // the sheet would keep calling into a closed window.
        _vm.PropertyChanged += OnVmChanged;
        _vm.Locations.CollectionChanged += OnCollectionChanged;
        _vm.Filings.CollectionChanged += OnCollectionChanged;
        _vm.AttachResults.CollectionChanged += OnCollectionChanged;
        // Realtime: filing status pushes and hub reconnects refresh the sheet's status
        // while it is open.
        Action<FilingStatusChangedDto>? onPush = null;
        Action? onReconnected = null;
        // The as-cast yields null when no chat service is registered or it is another
        // implementation, and in that case the sheet simply gets no realtime refresh.
        var hub = DesktopServices.Services.GetService<IChatService>() as SignalRChatService;
        if (hub is not null)
        {
            // The handlers are kept in locals so Closed can detach the very same delegate
            // instances; a fresh lambda there would not match and would leave them attached.
            onPush = _ => _vm.OnFilingStatusChanged();
            onReconnected = () => _vm.RefreshStatusAsync();
            hub.FilingStatusChanged += onPush;
            hub.Reconnected += onReconnected;
        }

        Closed += (_, _) =>
        {
            if (hub is not null)
            {
                // The null-forgiving operators hold because both locals are always assigned
                // whenever hub is non-null.
                hub.FilingStatusChanged -= onPush!;
                hub.Reconnected -= onReconnected!;
            }
            _vm.Stop();
            _vm.PropertyChanged -= OnVmChanged;
            _vm.Locations.CollectionChanged -= OnCollectionChanged;
            _vm.Filings.CollectionChanged -= OnCollectionChanged;
            _vm.AttachResults.CollectionChanged -= OnCollectionChanged;
        };
        // This first synchronous render shows the view model's current state before Opened
        // triggers loading.
        Render();
        // Loading runs after the window is shown; any exception is logged rather than rethrown,
        // and a render is scheduled either way so the sheet shows whatever state initialization
        // reached.
        Opened += async (_, _) =>
        {
            try
            {
                await initialize(_vm);
            }
            catch (Exception ex)
            {
                Program.Log($"[Filing] sheet init failed: {ex.Message}");
            }
            ScheduleRender();
        };
    }

    private readonly FileMeetingViewModel _vm;
    /// <summary>
    /// True while a render job is queued on the dispatcher, so more change events add no second
    /// job.
    /// </summary>
    private bool _renderPending;
    private readonly TextBlock _title;
    private readonly TextBlock _error;
    private readonly TextBlock _noStructure;
    private readonly Border _recommendation;
    private readonly TextBlock _recommendationText;
    private readonly TextBlock _aiThinking;
    private readonly TextBlock _momCatchUp;
    private readonly StackPanel _locations;
    private readonly StackPanel _chatRange;
    private readonly CalendarDatePicker _from;
    private readonly CalendarDatePicker _to;
    private readonly ComboBox _sensitivity;
    private readonly StackPanel _filings;
    private readonly StackPanel _attachPanel;
    private readonly StackPanel _attachResults;
    private readonly TextBlock _attached;
    private readonly TextBlock _linking;
    private readonly TextBlock _destination;
    private static readonly IBrush Green = MeetingUi.Hex("#188038");
    private static readonly IBrush Red = MeetingUi.Hex("#C62828");

    /// <summary>
    /// The gap becomes the label's right margin, so the label sits that many pixels before the
    /// control that follows it.
    /// </summary>
    private static TextBlock Label(string text, double gap = 4)
    {
        var t = new TextBlock { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, gap, 0) };
        t.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        return t;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e) => ScheduleRender();
    private void OnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => ScheduleRender();

    /// <summary>
    /// The first change sets the flag and posts one job, and later changes return early until that
    /// job runs. For example, clearing Locations and adding 30 nodes raises 31 events but yields
    /// one Render. The flag is reset before Render, so a change raised during Render queues another
    /// pass.
    /// </summary>
    private void ScheduleRender()
    {
        if (_renderPending)
            return;
        _renderPending = true;
        Dispatcher.UIThread.Post(() =>
        {
            _renderPending = false;
            Render();
        });
    }

    private void Render()
    {
        _title.Text = _vm.MeetingTitle;
        _error.Text = _vm.ErrorText;
        _error.IsVisible = _vm.HasError;
        _noStructure.Text = _vm.NoStructureText;
        _noStructure.IsVisible = _vm.HasNoStructure;
        _recommendationText.Text = _vm.RecommendationReason;
        _recommendation.IsVisible = _vm.HasRecommendation;
        _aiThinking.IsVisible = _vm.IsAiThinking;
        _momCatchUp.Text = _vm.MomCatchUpText;
        _momCatchUp.IsVisible = _vm.HasMomCatchUpText;
        _chatRange.IsVisible = _vm.IsChatThread;
        // Assigning SelectedDate raises SelectedDateChanged, which writes back into the view
        // model, so the comparison prevents that write-back on every render where nothing differs.
        if (_from.SelectedDate != _vm.FromDate)
            _from.SelectedDate = _vm.FromDate;
        if (_to.SelectedDate != _vm.ToDate)
            _to.SelectedDate = _vm.ToDate;
        // The static Equals handles a null on either side, which covers an empty combo selection.
        if (!Equals(_sensitivity.SelectedItem, _vm.SelectedSensitivity))
            _sensitivity.SelectedItem = _vm.SelectedSensitivity;
        _destination.Text = _vm.DestinationLabel;

        // All three lists are rebuilt from scratch on each render, and enumerating a ToList copy
        // means a collection change raised while rows are built cannot break the loop.
        _locations.Children.Clear();
        foreach (var node in _vm.Locations.ToList())
            _locations.Children.Add(LocationRow(node));

        _filings.Children.Clear();
        foreach (var f in _vm.Filings.ToList())
        {
            var label = new TextBlock { Text = f.StatusText, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            // Failed takes precedence over done, so a filing flagged both ways shows red, and
            // anything neither failed nor done uses the accent brush.
            if (f.IsFailed)
                label.Foreground = Red;
            else if (f.IsDone)
                label.Foreground = Green;
            else
                label.Themed(TextBlock.ForegroundProperty, "AccentTextBrush");
            _filings.Children.Add(label);
        }

        _attachPanel.IsVisible = _vm.CanAttach;
        _attachResults.Children.Clear();
        foreach (var row in _vm.AttachResults.ToList())
        {
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 2, 0, 0) };
            var name = new TextBlock { Text = row.Display, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            ToolTip.SetTip(name, row.Display);
            line.Children.Add(name);
            // Each Link button carries its own result row as the command parameter, so
            // AttachCommand receives the row that was clicked.
            var attachBtn = new Button { Content = "Link", Padding = new Thickness(8, 1), FontSize = 10, MinHeight = 0, Margin = new Thickness(6, 0, 0, 0), Command = _vm.AttachCommand, CommandParameter = row };
            Grid.SetColumn(attachBtn, 1);
            line.Children.Add(attachBtn);
            _attachResults.Children.Add(line);
        }
        _attached.Text = _vm.AttachedText;
        _attached.IsVisible = _vm.HasAttachedText;
        _linking.IsVisible = _vm.IsAttaching;
    }

    /// <summary>
    /// The colour precedence is already filed (green), then not fileable (muted), then selected
    /// (accent), then primary. Bold depends only on IsSelected, so a selected node that is already
    /// filed is green and semibold. Indentation is Depth × 15 pixels, so a node at depth 2 starts
    /// 30 pixels in.
    /// </summary>
    private Control LocationRow(FilingLocationNode node)
    {
        var arrow = new TextBlock { Text = node.ExpanderGlyph, Width = 14, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        arrow.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        var name = new TextBlock { Text = node.Name, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        if (node.IsAlreadyFiled)
            name.Foreground = Green;
        else if (!node.CanFile)
            name.Themed(TextBlock.ForegroundProperty, "TextMutedBrush");
        else if (node.IsSelected)
            name.Themed(TextBlock.ForegroundProperty, "AccentTextBrush");
        else
            name.Themed(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        if (node.IsSelected)
            name.FontWeight = FontWeight.SemiBold;

        var content = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(node.Depth * 15, 0, 0, 0) };
        content.Children.Add(arrow);
        content.Children.Add(name);
        if (node.IsAlreadyFiled)
            content.Children.Add(new TextBlock { Text = " ✓", FontSize = 11, Foreground = Green, VerticalAlignment = VerticalAlignment.Center });

        // The whole row is a borderless, transparent, stretched button, so a click anywhere on it
        // sends this node to SelectLocationCommand.
        return new Button
        {
            Content = content,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            MinHeight = 0,
            Padding = new Thickness(6, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = MeetingUi.Hand,
            Command = _vm.SelectLocationCommand,
            CommandParameter = node,
        };
    }
}
