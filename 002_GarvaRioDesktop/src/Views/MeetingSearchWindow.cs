/*
 * Lets the user ask a free-text question across meetings, sends it to the server's meeting search
 * endpoint, and shows the answer, a status line and clickable excerpt cards. It can also show a
 * panel of usage figures. The constructor builds the whole layout in code. Prompt chips, Enter in
 * the text box and the Search button all feed into SearchAsync. SearchAsync resets the answer
 * area, posts the question with a bearer-token client and fills in the results. The adoption
 * metrics link toggles a card whose figures are fetched again each time it is opened.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Services;
using GarvaRio.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// Search response, read with the web-style options below. Evidenced decides whether the warning
/// line shows, and MeetingsSearched feeds the status text.
/// </summary>
public sealed class MsAnswer { public string Answer { get; set; } = ""; public List<MsCitation> Citations { get; set; } = new(); public double Confidence { get; set; } public bool Evidenced { get; set; } public int MeetingsSearched { get; set; } }
public sealed class MsCitation {
    public Guid MeetingId { get; set; }
    public string MeetingTitle { get; set; } = "";
    public DateTime MeetingStartUtc { get; set; }
    public int Ordinal { get; set; }
    public int StartOffsetMs { get; set; }
    public string SpeakerLabel { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// Integer division splits the offset into minutes and seconds without wrapping minutes into
    /// hours: 754000 ms gives 12:34, and 3723000 ms gives 62:03. The date is shown in local time as
    /// day and abbreviated month.
    /// </summary>
    public string SourceLabel => $"{MeetingTitle} · {MeetingStartUtc.ToLocalTime():d MMM} · {StartOffsetMs / 60000}:{StartOffsetMs / 1000 % 60:00}";
}
/// <summary>
/// Figures for the metrics card. Percentages are printed as received with a % sign appended, so
/// 42.35 shows as 42.4%.
/// </summary>
public sealed class MsMetrics {
    public int MeetingsWithTranscript { get; set; } public double SummaryOpenedPercent { get; set; } public double AskUsedPercent { get; set; }
    public int QuestionsAsked { get; set; } public int SearchesRun { get; set; } public int SuggestedActions { get; set; } public double SuggestedActionsConfirmedPercent { get; set; }
    public int FollowUpsGenerated { get; set; } public double? AverageAiCostPerMeetingHour { get; set; } public string? CostNote { get; set; }
}

public sealed class MeetingSearchWindow : Window
{
    /// <summary>
    /// Web defaults read camelCase server names case-insensitively. They apply to both
    /// deserializations, while the request payload is serialized with default options.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    static readonly string[] Prompts = ["What did we commit to?", "Open risks", "Decisions this month", "What did the customer ask for?"];
    /// <summary>
    /// Handed to every HttpClient's BearerTokenHandler, so each request carries the current token.
    /// </summary>
    readonly IAccessTokenProvider _tokenProvider;
    readonly TextBox _question;
    readonly Button _search;
    readonly CheckBox _recentOnly;
    readonly Border _answerPanel;
    readonly TextBlock _answerText, _statusText, _unevidenced;
    readonly StackPanel _citations;
    readonly Border _metricsPanel;
    readonly StackPanel _metricsContent;

    public MeetingSearchWindow()
    {
        Title = "Search meetings"; Width = 580; Height = 700; MinWidth = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; this.Themed(BackgroundProperty, "SidebarBrush");

        _question = new TextBox { FontSize = 13, PlaceholderText = "e.g. what did the customer commit to?" };
        _search = new Button { Content = "Search", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(16, 6) };
        _recentOnly = new CheckBox { Content = "Last 30 days only", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        _answerPanel = new Border { IsVisible = false, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 10) };
        _answerText = MeetingUi.Text("", 13, "TextPrimaryBrush"); _statusText = new TextBlock { FontSize = 11, Margin = new Thickness(0, 6, 0, 0) };
        _unevidenced = new TextBlock { Text = "No supporting moment was found in your meetings for this answer.", FontSize = 11, IsVisible = false, Foreground = MeetingUi.Hex("#8A6D1B"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        _citations = new StackPanel(); _metricsContent = new StackPanel();
        // GetRequiredService throws when the provider is not registered, so the window cannot be
        // constructed without one.
        _tokenProvider = DesktopServices.Services.GetRequiredService<IAccessTokenProvider>();
        _statusText.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        var title = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        title.Children.Add(new TextBlock { Text = "Ask across your meetings", FontSize = 18, FontWeight = FontWeight.SemiBold }.Themed(TextBlock.ForegroundProperty, "TextPrimaryBrush"));
        var badge = MeetingUi.AiBadge(); Grid.SetColumn(badge, 1); title.Children.Add(badge);

        var sub = MeetingUi.Text("Only meetings you attended are searched.", 11, "TextSecondaryBrush"); sub.Margin = new Thickness(0, 3, 0, 0);
        var chips = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var prompt in Prompts)
        {
            // Each iteration captures its own prompt, so every chip searches its own text. The
            // returned task is discarded, and SearchAsync reports failures inside its own try
            // block.
            var chip = MeetingUi.Chip(prompt, () => _ = SearchAsync(prompt), "AccentTextBrush", "SelectedBackgroundBrush", 10, 4);
            chip.Margin = new Thickness(0, 0, 6, 6); chips.Children.Add(chip);
        }

        // Enter runs the same search as the button, using whatever text is currently in the box.
        _question.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await SearchAsync(_question.Text); };
        _search.Click += async (_, _) => await SearchAsync(_question.Text);
        var searchRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 4, 0, 0) };
        searchRow.Children.Add(_question); Grid.SetColumn(_search, 1); searchRow.Children.Add(_search);

        var metricsButton = new Button { Content = "Adoption metrics", Margin = new Thickness(16, 0, 0, 0), Padding = new Thickness(0), MinHeight = 0, Background = Brushes.Transparent, BorderThickness = new Thickness(0), FontSize = 11, FontWeight = FontWeight.Bold, Cursor = MeetingUi.Hand, VerticalAlignment = VerticalAlignment.Center };
        metricsButton.Themed(ForegroundProperty, "AccentTextBrush");
        metricsButton.Click += async (_, _) => await ToggleMetricsAsync();
        var filters = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        filters.Children.Add(_recentOnly); filters.Children.Add(metricsButton);

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(title); header.Children.Add(sub); header.Children.Add(chips); header.Children.Add(searchRow); header.Children.Add(filters);

        _answerPanel.Themed(Border.BackgroundProperty, "SelectedBackgroundBrush").Themed(Border.BorderBrushProperty, "ControlBorderBrush");
        var answerStack = new StackPanel(); answerStack.Children.Add(_answerText); answerStack.Children.Add(_statusText); answerStack.Children.Add(_unevidenced); _answerPanel.Child = answerStack;
        _metricsPanel = MeetingUi.Card(_metricsContent, 12); _metricsPanel.Margin = new Thickness(0, 6, 0, 0); _metricsPanel.IsVisible = false;

        // The header sits in the Auto row and the scroll viewer in the star row, so the question
        // controls stay fixed while the answer, citations and metrics scroll.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Margin = new Thickness(16) };
        root.Children.Add(header);
        var scroll = new ScrollViewer { Content = new StackPanel { Children = { _answerPanel, _citations, _metricsPanel } } };
        Grid.SetRow(scroll, 1); root.Children.Add(scroll);
        Content = root;
    }

    /// <summary>
    /// A new client is built per request and disposed by the caller's using. The timeout is 150
    /// seconds for search and 30 for metrics.
    /// </summary>
    HttpClient CreateClient(int timeoutSeconds) => new(new BearerTokenHandler(_tokenProvider)) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
    /// <summary>
    /// Trimming the trailing slash keeps the appended "/api/..." paths from producing a double
    /// slash when the configured base ends in '/'.
    /// </summary>
    static string ApiRoot => SignalRChatService.ApiBaseUrl.TrimEnd('/');

    async Task SearchAsync(string question)
    {
        // Null or whitespace-only input returns before any UI change, so the previous answer stays
        // visible.
        question = (question ?? "").Trim(); if (question.Length == 0) return;
        // Clears the old citations, status and warning before the request so they never appear
        // next to a new answer. The Search button stays disabled until the finally block runs.
        _question.Text = question; _search.IsEnabled = false; _answerPanel.IsVisible = true; _unevidenced.IsVisible = false;
        _citations.Children.Clear(); _statusText.Text = ""; _answerText.Text = "Searching your meetings…";
        try
        {
            using var http = CreateClient(150);
            // Both branches send the same three keys, with until always null. With the box
            // checked, since is 30 days before the current UTC time; otherwise it is null and the
            // whole history is searched.
            object payload = _recentOnly.IsChecked == true ? new { question, since = DateTime.UtcNow.AddDays(-30), until = (DateTime?)null } : new { question, since = (DateTime?)null, until = (DateTime?)null };
            var body = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var resp = await http.PostAsync(ApiRoot + "/api/meetings/search", body);
            var text = await resp.Content.ReadAsStringAsync();
            // A non-empty error body shorter than 300 characters is shown verbatim. An empty or
            // longer body is replaced by the status code, for example "Server 500".
            if (!resp.IsSuccessStatusCode) { _answerText.Text = text.Length > 0 && text.Length < 300 ? text : $"Server {(int)resp.StatusCode}"; return; }
            // A JSON null body yields null here. Malformed JSON throws instead and ends up in the
            // catch below.
            var answer = JsonSerializer.Deserialize<MsAnswer>(text, Json); if (answer is null) { _answerText.Text = "Could not read the answer."; return; }
            _answerText.Text = answer.Answer;
            foreach (var citation in answer.Citations) _citations.Children.Add(CitationCard(citation));
            // Chooses singular or plural wording, so a count of 1 reads "Searched 1 meeting" and 3
            // reads "Searched 3 meetings".
            _statusText.Text = answer.MeetingsSearched == 1 ? "Searched 1 meeting" : $"Searched {answer.MeetingsSearched} meetings";
            _unevidenced.IsVisible = !answer.Evidenced;
        }
        catch (Exception ex) { _answerText.Text = "Could not search: " + ex.Message; }
        finally { _search.IsEnabled = true; }
    }

    Control CitationCard(MsCitation citation)
    {
        var source = new TextBlock { Text = citation.SourceLabel, FontSize = 11 }.Themed(TextBlock.ForegroundProperty, "AccentTextBrush");
        var body = MeetingUi.Text(citation.Text, 12, "TextPrimaryBrush"); body.Margin = new Thickness(0, 3, 0, 0);
        var stack = new StackPanel(); stack.Children.Add(source); stack.Children.Add(body);
        var card = MeetingUi.Card(stack, 10); card.Margin = new Thickness(0, 0, 0, 6); card.Cursor = MeetingUi.Hand;
        // Only a release of the left mouse button opens the meeting, passing its id as a string
        // with this window as owner.
        card.PointerReleased += (_, e) => { if (e.InitialPressMouseButton != MouseButton.Left) return; new MeetingIntelligenceWindow(citation.MeetingId.ToString()).Show(this); };
        return card;
    }

    async Task ToggleMetricsAsync()
    {
        // Hiding the panel is purely local and sends no request; the next opening fetches fresh
        // figures.
        if (_metricsPanel.IsVisible) { _metricsPanel.IsVisible = false; return; }
        try
        {
            using var http = CreateClient(30);
            var resp = await http.GetAsync(ApiRoot + "/api/meetings/metrics?days=30");
            // A failed request shows a dialog and leaves the panel hidden.
            if (!resp.IsSuccessStatusCode) { await MeetingUi.ShowMessageAsync(this, "Metrics unavailable", $"Server {(int)resp.StatusCode}"); return; }
            var m = JsonSerializer.Deserialize<MsMetrics>(await resp.Content.ReadAsStringAsync(), Json); if (m is null) return;
            // Clearing first stops rows from a previous opening being duplicated, because
            // AddMetric only appends.
            _metricsContent.Children.Clear();
            AddMetric("Meetings with a transcript", m.MeetingsWithTranscript.ToString());
            AddMetric("Summary opened", $"{m.SummaryOpenedPercent:0.#}%"); AddMetric("Ask Telnotor used", $"{m.AskUsedPercent:0.#}%");
            AddMetric("Questions asked", m.QuestionsAsked.ToString()); AddMetric("Cross-meeting searches", m.SearchesRun.ToString());
            AddMetric("Suggested actions confirmed", $"{m.SuggestedActionsConfirmedPercent:0.#}%"); AddMetric("Follow-ups generated", m.FollowUpsGenerated.ToString());
            // The cost is shown with two decimals and no currency symbol. A missing value reads
            // "Not available" rather than 0.00.
            AddMetric("AI cost per meeting hour", m.AverageAiCostPerMeetingHour?.ToString("0.00") ?? "Not available");
            // The note line is added only when the server sends non-blank text.
            if (!string.IsNullOrWhiteSpace(m.CostNote)) _metricsContent.Children.Add(new TextBlock { Text = m.CostNote, FontSize = 10, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
            _metricsPanel.IsVisible = true;
        }
        catch (Exception ex) { await MeetingUi.ShowMessageAsync(this, "Metrics unavailable", ex.Message); }
    }

    /// <summary>
    /// Appends one label/value row to the metrics card, with the value right-aligned in the Auto
    /// column. The caller is responsible for clearing earlier rows.
    /// </summary>
    void AddMetric(string label, string value)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 4) };
        row.Children.Add(new TextBlock { Text = label, FontSize = 12 }.Themed(TextBlock.ForegroundProperty, "TextPrimaryBrush"));
        var amount = new TextBlock { Text = value, FontSize = 12, FontWeight = FontWeight.SemiBold }.Themed(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        Grid.SetColumn(amount, 1); row.Children.Add(amount); _metricsContent.Children.Add(row);
    }
}
