/*
 * Runs questions across the user's meetings against the server and shows the answer, its citations
 * and a count of the meetings searched, plus a toggle panel of usage metrics. The search button,
 * Enter in the question box and the prompt buttons all funnel into SearchAsync. SearchAsync and
 * the metrics handler each build their own short-lived HttpClient from the shared token provider.
 * The API base URL comes from SignalRChatService. RelayCommand backs the citation command that
 * opens a cited meeting in its own window.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Services;
using GarvaRio.WPF.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.WPF.Views;

/// <summary>
/// Ask your meetings: cross-meeting search over the user's meeting intelligence, with answers
/// cited back to the meeting they came from. An answer with no evidence is shown as such rather
/// than as a confident claim.
/// </summary>
public partial class MeetingSearchWindow : Window
{
    /// <summary>
    /// Web defaults match JSON property names case-insensitively and camel-case them, so the
    /// responses bind to MsAnswer and MsMetrics.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly GarvaRio.Core.Auth.IAccessTokenProvider _tokenProvider;

    private static readonly string[] Prompts =
    {
        "What did we commit to?",
        "Open risks",
        "Decisions this month",
        "What did the customer ask for?",
    };

    public MeetingSearchWindow()
    {
        InitializeComponent();
        // Resolved from the static service container during construction, so the provider must be
        // registered before this window is created.
        _tokenProvider = AppServices.Services.GetRequiredService<IAccessTokenProvider>();
        PromptsList.ItemsSource = Prompts;
    }

    /// <summary>
    /// A new client per request, disposed by the caller's using. The timeout is chosen per call:
    /// 150 seconds for search and 30 for metrics.
    /// </summary>
    private HttpClient CreateClient(int timeoutSeconds) => new(new BearerTokenHandler(_tokenProvider, null))
    {
        Timeout = TimeSpan.FromSeconds(timeoutSeconds),
    };

    private async void SearchButton_Click(object sender, RoutedEventArgs e) => await SearchAsync(QuestionBox.Text);

    private async void Prompt_Click(object sender, RoutedEventArgs e)
    {
        // A prompt button is ignored unless its Tag holds the question string.
        if (sender is Button button && button.Tag is string q)
        {
            await SearchAsync(q);
        }
    }

    private async void QuestionBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter starts a search; other keys pass through untouched.
        if (e.Key == Key.Enter)
        {
            await SearchAsync(QuestionBox.Text);
        }
    }

    private async Task SearchAsync(string question)
    {
        // Null becomes empty; blank or whitespace-only input returns before any UI changes.
        question = (question ?? "").Trim();
        if (question.Length == 0)
        {
            return;
        }

        // Writes the trimmed question back, so a clicked prompt shows up in the box.
        QuestionBox.Text = question;
        // Re-enabled in the finally block whatever the outcome.
        SearchButton.IsEnabled = false;
        AnswerPanel.Visibility = Visibility.Visible;
        // Clears the previous warning, citations and status, so stale results never sit beside the
        // new answer.
        UnevidencedText.Visibility = Visibility.Collapsed;
        CitationsList.ItemsSource = null;
        StatusText.Text = "";
        AnswerText.Text = "Searching your meetings…";

        try
        {
            var baseUrl = SignalRChatService.ApiBaseUrl.TrimEnd('/');
            using var http = CreateClient(150);
            var body = new
            {
                question,
                from = RecentOnly.IsChecked == true ? DateTime.UtcNow.AddDays(-30) : (DateTime?)null,
                to = (DateTime?)null,
            };
            // Serialized without the Web options, but the anonymous property names are already
            // lower-case, so they go out as declared.
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var resp = await http.PostAsync(baseUrl + "/api/meetings/search", content);
            var raw = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // A non-empty body under 300 characters is shown as-is; anything else becomes, for
                // example, "Server 500".
                AnswerText.Text = raw.Length is > 0 and < 300 ? raw : $"Server {(int)resp.StatusCode}";
                return;
            }

            var answer = JsonSerializer.Deserialize<MsAnswer>(raw, Json);
            // Deserializing the JSON literal null yields null, which is reported here rather than
            // rendered.
            if (answer == null)
            {
                AnswerText.Text = "Could not read the answer.";
                return;
            }

            AnswerText.Text = answer.Answer;
            CitationsList.ItemsSource = answer.Citations;
            // A count of 1 reads "Searched 1 meeting", and 3 reads "Searched 3 meetings".
            StatusText.Text = answer.MeetingsSearched == 1 ? "Searched 1 meeting" : $"Searched {answer.MeetingsSearched} meetings";
            // The warning shows only when the server says the answer has no evidence.
            UnevidencedText.Visibility = answer.Evidenced ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Any failure, including a timeout, shows its message in place of the answer.
            AnswerText.Text = "Could not search: " + ex.Message;
        }
        finally
        {
            SearchButton.IsEnabled = true;
        }
    }

    /// <summary>Opens the meeting a citation came from.</summary>
    public ICommand OpenMeetingCommand => new RelayCommand(param =>
    {
        // Anything other than a citation is ignored.
        if (param is not MsCitation citation)
        {
            return;
        }
        // Modeless and owned by this window. The meeting is identified by the string form of
        // MeetingId.
        new MeetingIntelligenceWindow(citation.MeetingId.ToString()) { Owner = this }.Show();
    });

    private async void MetricsButton_Click(object sender, RoutedEventArgs e)
    {
        // Works as a toggle: a visible panel is hidden without a request, and each reopen fetches
        // fresh figures.
        if (MetricsPanel.Visibility == Visibility.Visible)
        {
            MetricsPanel.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            var baseUrl = SignalRChatService.ApiBaseUrl.TrimEnd('/');
            using var http = CreateClient(30);
            var resp = await http.GetAsync(baseUrl + "/api/meetings/metrics?days=30");
            if (!resp.IsSuccessStatusCode)
            {
                ShowRichDialog("Metrics unavailable", $"Server {(int)resp.StatusCode}");
                return;
            }
            var m = JsonSerializer.Deserialize<MsMetrics>(await resp.Content.ReadAsStringAsync(), Json);
            // A null body leaves the panel hidden with no message.
            if (m == null)
            {
                return;
            }

            // Drops the previous rows so that reopening does not duplicate them.
            MetricsContent.Children.Clear();
            AddMetric("Meetings with a transcript", m.MeetingsWithTranscript.ToString());
            // The "0.#" format keeps at most one decimal, so 42.35 shows as "42.4%" and 50 as
            // "50%".
            AddMetric("Summary opened", $"{m.SummaryOpenedPercent:0.#}%");
            AddMetric("Ask Telnotor used", $"{m.AskUsedPercent:0.#}%");
            AddMetric("Questions asked", m.QuestionsAsked.ToString());
            AddMetric("Cross-meeting searches", m.SearchesRun.ToString());
            AddMetric("Suggested actions confirmed", $"{m.SuggestedActionsConfirmedPercent:0.#}%");
            AddMetric("Follow-ups generated", m.FollowUpsGenerated.ToString());

            // A null cost shows "Not available"; 1.5 shows "1.50".
            AddMetric("AI cost per meeting hour", m.AverageAiCostPerMeetingHour?.ToString("0.00") ?? "Not available");
            if (!string.IsNullOrWhiteSpace(m.CostNote))
            {
                MetricsContent.Children.Add(new TextBlock
                {
                    Text = m.CostNote,
                    FontSize = 10,
                    Foreground = System.Windows.Media.Brushes.Gray,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0),
                });
            }
            // The panel is shown only after all its rows are built; an error leaves it hidden.
            MetricsPanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            ShowRichDialog("Metrics unavailable", ex.Message);
        }
    }

    private void ShowRichDialog(string title, string message)
    {
        // Modal error dialog owned by this window, so it blocks until dismissed.
        new RichDialogWindow(title, message, Core.ViewModels.DialogType.Error, "") { Owner = this }.ShowDialog();
    }

    private void AddMetric(string label, string value)
    {
        // Each metric is a two-column row: the label takes the remaining width and the value sizes
        // to fit on the right.
        var row = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 4) };
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

        var labelTb = new TextBlock { Text = label, FontSize = 12, Foreground = System.Windows.Media.Brushes.Black };
        var valueTb = new TextBlock { Text = value, FontSize = 12, FontWeight = FontWeights.SemiBold };
        // Only the value needs a column set; the label stays in the default column 0.
        System.Windows.Controls.Grid.SetColumn(valueTb, 1);

        row.Children.Add(labelTb);
        row.Children.Add(valueTb);
        MetricsContent.Children.Add(row);
    }
}

/// <summary>Always-enabled command that runs the given action.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object> _execute;

    public RelayCommand(Action<object> execute)
    {
        _execute = execute;
    }

    /// <summary>
    /// Handlers are accepted and discarded, since CanExecute never changes from true.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object parameter) => true;

    public void Execute(object parameter) => _execute(parameter);
}
