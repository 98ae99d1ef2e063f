/*
 * Loads a meeting's summary from the API, renders it, then fetches its action items, and handles
 * the window's actions: changing an item's status, due date or assignee, copying a follow-up draft
 * to the clipboard, asking questions answered with citations, and jumping to transcript segments.
 * Every request goes through CreateClient with the same token provider and the meeting id. Render
 * must run before the action and transcript features work, because it shows the content panel and
 * fills the transcript list that ScrollTranscriptTo searches.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Services;
using GarvaRio.Core.ViewModels;
using GarvaRio.WPF.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.WPF.Views
{
    public partial class MeetingIntelligenceWindow : Window
    {
        /// <summary>
        /// Web defaults match JSON property names case-insensitively with camelCase, so the
        /// response shapes deserialize into the PascalCase view classes. These options are used
        /// only for reading responses.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// Kept as the raw string and placed into every request URL as is; only the file-meeting
        /// button needs it to parse as a Guid.
        /// </summary>
        private readonly string _meetingId;
        private readonly IAccessTokenProvider _tokenProvider;

        public MeetingIntelligenceWindow(string meetingId)
        {
            InitializeComponent();
            _meetingId = meetingId;
            _tokenProvider = AppServices.Services.GetRequiredService<IAccessTokenProvider>();
            // Loading waits for the Loaded event so the named controls exist. LoadAsync catches
            // its own exceptions, so the async void lambda does not fault.
            Loaded += async (_, _) => await LoadAsync();
        }

        /// <summary>
        /// Each request builds and disposes its own client. The timeout depends on the call: 30
        /// seconds for loads and updates, 60 for the follow-up draft and 120 for questions.
        /// </summary>
        private HttpClient CreateClient(int timeoutSeconds)
        {
            return new HttpClient(new BearerTokenHandler(_tokenProvider, null))
            {
                Timeout = TimeSpan.FromSeconds(timeoutSeconds)
            };
        }

        private async Task LoadAsync()
        {
            try
            {
                var baseUrl = SignalRChatService.ApiBaseUrl.TrimEnd('/');
                using var http = CreateClient(30);
                var response = await http.GetAsync($"{baseUrl}/api/meetings/{_meetingId}/intelligence");
                if (!response.IsSuccessStatusCode)
                {
                    // A 404 gets its own message; any other failure shows the numeric code, so a
                    // 503 reads "(server 503)". The content panel stays hidden because Render
                    // never runs.
                    LoadingText.Text = response.StatusCode == HttpStatusCode.NotFound
                        ? "This meeting is no longer available."
                        : $"Could not load this meeting (server {(int)response.StatusCode}).";
                    return;
                }

                var json = await response.Content.ReadAsStringAsync();
                var view = JsonSerializer.Deserialize<MiView>(json, Json);
                if (view is null)
                {
                    LoadingText.Text = "Could not read this meeting.";
                    return;
                }

                // Actions load only after a successful render, and a failure there leaves the
                // summary in place.
                Render(view);
                await LoadActionsAsync();
            }
            catch (Exception ex)
            {
                LoadingText.Text = "Could not load this meeting: " + ex.Message;
            }
        }

        private void FileMeetingButton_Click(object sender, RoutedEventArgs e)
        {
            // An id that is not a Guid makes the button do nothing, with no message.
            if (!Guid.TryParse(_meetingId, out var id))
            {
                return;
            }

            // Passes the title shown on screen, which Render has replaced with the meeting title
            // or "Meeting".
            var window = new FileMeetingWindow(id, TitleText.Text) { Owner = this };
            window.Show();
        }

        private void AskTelnotorButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new AskTelnotorWindow { Owner = this };
            window.Show();
        }

        private void Render(MiView view)
        {
            TitleText.Text = string.IsNullOrWhiteSpace(view.Title) ? "Meeting" : view.Title;

            var access = AppServices.Services.GetRequiredService<FeatureAccessService>();
            FileMeetingButton.Visibility = access.CanFileMeetings
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Ask Telnotor needs both records enabled and AI recommendations.
            AskTelnotorButton.Visibility = access.Records == FeatureMode.Enabled &&
                                             access.CanRecommendWithAi
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Local time in the current culture, so a meeting starting at 14:05 on a Tuesday reads
            // like "Tue 4 Mar, 14:05".
            var when = view.StartUtc.ToLocalTime().ToString("ddd d MMM, HH:mm");
            // Two participants A and B add " · A, B"; an empty list adds nothing, so no dangling
            // separator appears.
            var people = view.Participants.Count > 0
                ? " · " + string.Join(", ", view.Participants)
                : "";
            SubtitleText.Text = when + people;

            SetSection(GlancePanel, GlanceText, view.AtAGlance);
            SetSection(DecisionsPanel, DecisionsText, view.Decisions);

            PromptsList.ItemsSource = view.SuggestedPrompts;

            // The text is still set when the list is empty, which gives an empty string under a
            // hidden panel.
            TopicsPanel.Visibility = view.Topics.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            TopicsText.Text = string.Join(", ", view.Topics);

            TranscriptList.ItemsSource = view.Transcript;

            LoadingText.Visibility = Visibility.Collapsed;
            ContentPanel.Visibility = Visibility.Visible;
        }

        private static void SetSection(StackPanel panel, TextBlock text, string content)
        {
            // Text made only of whitespace counts as empty and collapses the panel; shown text is
            // trimmed.
            var has = !string.IsNullOrWhiteSpace(content);
            panel.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            text.Text = has ? content.Trim() : "";
        }

        /// <summary>
        /// Replaces the whole list each time it is called; PatchActionAsync calls it again after
        /// every successful change.
        /// </summary>
        private async Task LoadActionsAsync()
        {
            try
            {
                var baseUrl = SignalRChatService.ApiBaseUrl.TrimEnd('/');
                using var http = CreateClient(30);
                var response = await http.GetAsync($"{baseUrl}/api/meetings/{_meetingId}/actions");
                if (!response.IsSuccessStatusCode)
                {
                    return;
                }

                var json = await response.Content.ReadAsStringAsync();
                // A body of literal null gives an empty list, which shows the no-actions message.
                var items = JsonSerializer.Deserialize<List<MiActionItem>>(json, Json) ?? [];
                ActionsList.ItemsSource = items;
                // On any failure this line is not reached, so the list and the no-actions message
                // keep whatever state they had.
                NoActionsText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
                // Action items are a bonus on this screen; a failed load leaves the empty state.
            }
        }

        /// <summary>
        /// The payload is serialized with default options, so the anonymous type's lowercase
        /// property names go out exactly as written.
        /// </summary>
        private async Task PatchActionAsync(MiActionItem item, object payload)
        {
            try
            {
                var baseUrl = SignalRChatService.ApiBaseUrl.TrimEnd('/');
                using var http = CreateClient(30);
                var content = new StringContent(
                    JsonSerializer.Serialize(payload),
                    Encoding.UTF8,
                    "application/json");
                var resp = await http.PatchAsync(
                    $"{baseUrl}/api/meetings/{_meetingId}/actions/{item.Id}",
                    content);
                if (!resp.IsSuccessStatusCode)
                {
                    var text = await resp.Content.ReadAsStringAsync();
                    // The server's text is shown only when it is between 1 and 299 characters; an
                    // empty 409 body shows "Server 409" instead.
                    ShowRichDialog("Could not update", text.Length > 0 && text.Length < 300 ? text : $"Server {(int)resp.StatusCode}");
                    return;
                }

                // The list is fetched again rather than edited in place, so it shows the state the
                // server holds.
                await LoadActionsAsync();
            }
            catch (Exception ex)
            {
                ShowRichDialog("Could not update", ex.Message);
            }
        }

        private void ShowRichDialog(string title, string message, DialogType type = DialogType.Info)
        {
            var dialog = new RichDialogWindow(title, message, type, "") { Owner = this };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Each row's buttons carry their action item in Tag, and a button without one is ignored.
        /// The same pattern is used by the reject, done and due-date handlers below.
        /// </summary>
        private async void ConfirmAction_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: MiActionItem action })
            {
                await PatchActionAsync(action, new { status = "Confirmed" });
            }
        }

        private async void RejectAction_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: MiActionItem action })
            {
                await PatchActionAsync(action, new { status = "Rejected" });
            }
        }

        private async void MarkDone_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: MiActionItem action })
            {
                await PatchActionAsync(action, new { status = "Done" });
            }
        }

        private async void DueNextWeek_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: MiActionItem action })
            {
                // Today's UTC midnight plus seven days: a click at 23:30 UTC on the 4th sets the
                // 11th at 00:00 UTC.
                await PatchActionAsync(action, new { dueDateUtc = DateTime.UtcNow.Date.AddDays(7) });
            }
        }

        private async void AssignToMe_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: MiActionItem action })
            {
                return;
            }

            var session = AppServices.Services.GetRequiredService<GarvaRio.Core.Interfaces.IUserSession>();
            // The signed-in user id must parse as a Guid, or no request is sent.
            if (!Guid.TryParse(session.CurrentUserId, out var me))
            {
                ShowRichDialog("Assign", "Could not determine the signed-in user.");
                return;
            }

            await PatchActionAsync(action, new { assignedToUserId = me });
        }

        private void ActionTimestamp_Click(object sender, RoutedEventArgs e)
        {
            // Reacts only when the item has a source segment ordinal; a null ordinal does nothing.
            if (sender is Button { Tag: MiActionItem { SourceSegmentOrdinal: { } ordinal } })
            {
                ScrollTranscriptTo(ordinal);
            }
        }

        private async void FollowUpButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var baseUrl = SignalRChatService.ApiBaseUrl.TrimEnd('/');
                using var http = CreateClient(60);
                var content = new StringContent(
                    JsonSerializer.Serialize(new { recipientsAreExternal = true }),
                    Encoding.UTF8,
                    "application/json");
                var resp = await http.PostAsync($"{baseUrl}/api/meetings/{_meetingId}/followup", content);
                if (!resp.IsSuccessStatusCode)
                {
                    ShowRichDialog("Could not draft follow-up", $"Server {(int)resp.StatusCode}");
                    return;
                }

                var json = await resp.Content.ReadAsStringAsync();
                var draft = JsonSerializer.Deserialize<MiFollowUpDraft>(json, Json);
                // A null draft ends the handler silently with no dialog.
                if (draft is null)
                {
                    return;
                }

                // Subject, then a blank line, then body, as one clipboard string.
                Clipboard.SetText($"{draft.Subject}\n\n{draft.Body}");
                ShowRichDialog("Draft ready", "Follow-up draft copied to the clipboard.\n\nReview it before sending — nothing has been sent.", DialogType.Success);
            }
            catch (Exception ex)
            {
                ShowRichDialog("Could not draft follow-up", ex.Message);
            }
        }

        private async void AskButton_Click(object sender, RoutedEventArgs e)
        {
            await AskAsync(QuestionBox.Text);
        }

        private async void PromptChip_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: string prompt })
            {
                await AskAsync(prompt);
            }
        }

        private async void QuestionBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter triggers a question; other keys pass through.
            if (e.Key == Key.Enter)
            {
                await AskAsync(QuestionBox.Text);
            }
        }

        private async Task AskAsync(string question)
        {
            // A null or whitespace-only question is dropped before any UI change.
            question = (question ?? "").Trim();
            if (question.Length == 0)
            {
                return;
            }

            // Writes the trimmed text back, so a clicked prompt chip also appears in the box.
            QuestionBox.Text = question;
            // The button stays disabled until the finally block re-enables it, whatever the
            // outcome.
            AskButton.IsEnabled = false;
            AnswerPanel.Visibility = Visibility.Visible;
            UnevidencedText.Visibility = Visibility.Collapsed;
            // Clears the previous answer's citations so they are not shown under the new one.
            CitationsList.ItemsSource = null;
            AnswerText.Text = "Thinking…";

            try
            {
                var baseUrl = SignalRChatService.ApiBaseUrl.TrimEnd('/');
                using var http = CreateClient(120);
                var content = new StringContent(
                    JsonSerializer.Serialize(new { question }),
                    Encoding.UTF8,
                    "application/json");
                var response = await http.PostAsync($"{baseUrl}/api/meetings/{_meetingId}/intelligence/ask", content);
                // The body is read before the status check so that error text can be displayed.
                var json = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    // Same rule as for failed updates: server text from 1 to 299 characters is
                    // shown, otherwise "Server " and the code.
                    AnswerText.Text = json.Length > 0 && json.Length < 300 ? json : $"Server {(int)response.StatusCode}";
                    UnevidencedText.Visibility = Visibility.Collapsed;
                    return;
                }

                var answer = JsonSerializer.Deserialize<MiAnswer>(json, Json);
                if (answer is null)
                {
                    AnswerText.Text = "Could not read the answer.";
                    return;
                }

                AnswerText.Text = answer.Answer;
                CitationsList.ItemsSource = answer.Citations;
                // The warning appears only when there are no citations and the server also reports
                // the answer as not evidenced.
                UnevidencedText.Visibility = answer.Citations.Count == 0 && !answer.Evidenced
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                AnswerText.Text = "Could not answer that question: " + ex.Message;
            }
            finally
            {
                AskButton.IsEnabled = true;
            }
        }

        private void Citation_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: MiCitation citation })
            {
                ScrollTranscriptTo(citation.Ordinal);
            }
        }

        /// Jumps the embedded transcript to the segment with the given ordinal, and
        /// opens it if it was collapsed.
        private void ScrollTranscriptTo(int ordinal)
        {
            // Before Render has set the transcript, this does nothing.
            if (TranscriptList.ItemsSource is not IEnumerable<MiTranscriptLine> lines)
            {
                return;
            }

            // The transcript opens even when no segment matches the ordinal.
            SetTranscriptOpen(true);
            var line = System.Linq.Enumerable.FirstOrDefault(lines, l => l.Ordinal == ordinal);
            if (line is null)
            {
                return;
            }

            TranscriptList.SelectedItem = line;
            TranscriptList.ScrollIntoView(line);
        }

        private void TranscriptToggle_Click(object sender, RoutedEventArgs e)
        {
            // Opens the list when it is hidden and hides it when it is visible.
            SetTranscriptOpen(TranscriptList.Visibility != Visibility.Visible);
        }

        private void SetTranscriptOpen(bool open)
        {
            TranscriptList.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            TranscriptToggle.Content = open ? "▾ Transcript" : "▸ Transcript";
        }
    }
}
