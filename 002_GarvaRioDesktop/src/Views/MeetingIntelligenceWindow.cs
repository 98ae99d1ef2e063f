/*
 * Builds a desktop window that loads one meeting's intelligence view from the server and lets the
 * user act on it. On open, LoadAsync fetches the view, and Render fills the header, the summary
 * sections, the prompt chips, the topics and the transcript list. LoadActionsAsync then fetches
 * the action items and builds one card for each. Card buttons send PATCH requests through
 * PatchActionAsync, which reloads the action list on success. The follow-up button posts a draft
 * request and copies the result to the clipboard. AskAsync posts a question and turns the returned
 * citations into chips that, like action timestamps, call ScrollTranscriptTo to find a line in the
 * _lines list that Render stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Services;
using GarvaRio.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// The Meeting Intelligence screen on desktop: at a glance, decisions, action items, suggested
/// prompts, the evidence-backed question box whose answers link citations straight to the
/// transcript, and the transcript itself.
///
/// All data comes from the server intelligence APIs.
/// </summary>
public sealed class MeetingIntelligenceWindow : Window
{
    /// <summary>
    /// Web defaults match properties case-insensitively and use camelCase, so server JSON maps onto
    /// the Mi* types. Only responses are read with these options; request payloads are anonymous
    /// objects whose lowercase property names are sent as written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Meeting id exactly as passed in. It is inserted verbatim into every API route and is parsed
    /// as a Guid only when filing the meeting.
    /// </summary>
    private readonly string _meetingId;
    /// <summary>
    /// Resolved once in the constructor. Each HttpClient from CreateClient wraps it in a
    /// BearerTokenHandler, so every request below carries the same token source.
    /// </summary>
    private readonly IAccessTokenProvider _tokenProvider;

    // ── UI ──
    private readonly TextBlock _title;
    private readonly TextBlock _subtitle;
    private readonly Button _askTelnotor;
    private readonly Button _fileMeeting;
    /// <summary>
    /// Shows until Render succeeds. On any load failure it stays visible and its text is replaced
    /// with the error, while _content stays hidden.
    /// </summary>
    private readonly TextBlock _loading;
    private readonly StackPanel _content;
    private readonly StackPanel _glancePanel;
    private readonly TextBlock _glanceText;
    private readonly StackPanel _decisionsPanel;
    private readonly TextBlock _decisionsText;
    private readonly StackPanel _actionsList;
    private readonly TextBlock _noActions;
    private readonly WrapPanel _prompts;
    private readonly TextBox _question;
    private readonly Button _askButton;
    /// <summary>
    /// Stays hidden until the first question is asked, then stays visible for later answers.
    /// </summary>
    private readonly Border _answerPanel;
    private readonly TextBlock _answerText;
    /// <summary>
    /// Shown only when an answer comes back with no citations and is not marked evidenced.
    /// </summary>
    private readonly TextBlock _unevidenced;
    private readonly WrapPanel _citations;
    private readonly StackPanel _topicsPanel;
    private readonly TextBlock _topicsText;
    private readonly Button _transcriptToggle;
    /// <summary>
    /// Bound to _lines in Render. It starts hidden and opens through SetTranscriptOpen, either from
    /// the toggle or when a citation or timestamp chip is clicked.
    /// </summary>
    private readonly ListBox _transcript;

    /// <summary>
    /// Starts empty, so a chip clicked before loading finishes makes ScrollTranscriptTo return at
    /// once. Render replaces it with the server's transcript.
    /// </summary>
    private List<MiTranscriptLine> _lines = [];

    public MeetingIntelligenceWindow(string meetingId)
    {
        _meetingId = meetingId;
        // GetRequiredService throws if no provider is registered, so the window cannot be built
        // without one.
        _tokenProvider = DesktopServices.Services.GetRequiredService<IAccessTokenProvider>();

        Title = "Meeting Intelligence";
        Width = 560;
        Height = 720;
        MinWidth = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        this.Themed(BackgroundProperty, "SidebarBrush");

        _title = new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        _title.Themed(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        _subtitle = new TextBlock { FontSize = 12, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap };
        _subtitle.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        _loading = new TextBlock { Text = "Loading…", FontSize = 13, Margin = new Thickness(0, 8), TextWrapping = TextWrapping.Wrap };
        _loading.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        _content = new StackPanel { IsVisible = false };

        // ── At a glance / Decisions ──
        _glanceText = MeetingUi.Text("", 13, "TextPrimaryBrush");
        // SetSection hides this whole panel, heading included, when the server's summary text is
        // blank.
        _glancePanel = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 14),
            Children = { MeetingUi.Section("AT A GLANCE"), Spaced(MeetingUi.Card(_glanceText, 10)) }
        };
        _decisionsText = MeetingUi.Text("", 13, "TextPrimaryBrush");
        _decisionsPanel = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 14),
            Children = { MeetingUi.Section("DECISIONS"), Spaced(MeetingUi.Card(_decisionsText, 10)) }
        };

        // ── Action items ──
        _actionsList = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        _noActions = new TextBlock
        {
            Text = "No action items for this meeting.",
            FontSize = 12,
            FontStyle = FontStyle.Italic,
            Foreground = MeetingUi.Hex("#8A8A8A"),
            IsVisible = false
        };

        // ── Ask Telnotor ──
        _prompts = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        _question = new TextBox
        {
            FontSize = 13,
            PlaceholderText = "Ask about this meeting…"
        };
        _askButton = new Button
        {
            Content = "Ask",
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(16, 6)
        };
        // Only Enter triggers a question; any other key falls through to the TextBox.
        _question.KeyDown += async (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                // Text may be null for an untouched box; AskAsync treats null as empty and returns
                // without a request.
                await AskAsync(_question.Text);
            }
        };
        // The button and the Enter key share one path, so both get the same trimming, the same
        // disabling of the button and the same error handling.
        _askButton.Click += async (_, _) => await AskAsync(_question.Text);
        _answerText = MeetingUi.Text("", 13, "TextPrimaryBrush");
        _unevidenced = new TextBlock
        {
            Text = "No supporting moment was found in the transcript for this answer.",
            FontSize = 11,
            Foreground = MeetingUi.Hex("#8A6D1B"),
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };
        _citations = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Holds the answer text, the no-evidence warning and the citation chips. It stays hidden
        // until AskAsync makes it visible.
        _answerPanel = new Border
        {
            IsVisible = false,
            Margin = new Thickness(0, 8, 0, 0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Child = new StackPanel { Children = { _answerText, _unevidenced, _citations } }
        };
        _answerPanel.Themed(Border.BackgroundProperty, "SelectedBackgroundBrush");
        _answerPanel.Themed(Border.BorderBrushProperty, "ControlBorderBrush");

        // ── Topics ──
        _topicsText = MeetingUi.Text("", 13, "TextPrimaryBrush");
        // Sets its own top gap because this text is not wrapped by Spaced like the other sections.
        _topicsText.Margin = new Thickness(0, 5, 0, 0);
        // Stays hidden until Render finds at least one topic.
        _topicsPanel = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 14),
            IsVisible = false,
            Children = { MeetingUi.Section("TOPICS"), _topicsText }
        };

        // ── Transcript ──
        _transcript = new ListBox
        {
            IsVisible = false,
            Margin = new Thickness(0, 6, 0, 0),
            MaxHeight = 300,
            BorderThickness = new Thickness(1)
        };
        _transcriptToggle = new Button
        {
            Content = "▸ Transcript",
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(0),
            MinHeight = 0,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Cursor = MeetingUi.Hand
        };
        _transcriptToggle.Themed(TemplatedControl.ForegroundProperty, "AccentTextBrush");
        // Flips the current visibility through SetTranscriptOpen, so the arrow glyph always
        // matches whether the list is showing.
        _transcriptToggle.Click += (_, _) => SetTranscriptOpen(!_transcript.IsVisible);
        _transcript.Themed(TemplatedControl.BorderBrushProperty, "DividerBrush");
        // Each transcript row is a three-column grid holding the time, the speaker and the text.
        // The two Auto columns size to their content, and the text column takes the remaining
        // width.
        _transcript.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<MiTranscriptLine>((line, _) =>
        {
            Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"), Margin = new Thickness(2) };
            // The template can be handed a null item; a bare grid is returned so the list still
            // gets a control.
            if (line is null)
            {
                return grid;
            }

            TextBlock time = new() { Text = line.TimeLabel, FontSize = 11, Margin = new Thickness(0, 0, 8, 0) };
            time.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            grid.Children.Add(time);

            TextBlock speaker = new() { Text = line.SpeakerLabel, FontSize = 11, Margin = new Thickness(0, 0, 8, 0) };
            speaker.Themed(TextBlock.ForegroundProperty, "AccentTextBrush");
            Grid.SetColumn(speaker, 1);
            grid.Children.Add(speaker);

            TextBlock text = MeetingUi.Text(line.Text, 12, "TextPrimaryBrush");
            Grid.SetColumn(text, 2);
            grid.Children.Add(text);
            return grid;
        });

        // Assemble the content.
        _content.Children.Add(_glancePanel);
        _content.Children.Add(_decisionsPanel);
        _content.Children.Add(ActionsSection());
        _content.Children.Add(AskSection());
        _content.Children.Add(_topicsPanel);
        _content.Children.Add(TranscriptSection());

        // Hidden at first; Render shows it once feature access has been checked.
        Button askTelnotor = MeetingUi.Chip("✨ Ask", () => new AskTelnotorWindow().Show(this),
            foreground: "AccentTextBrush", background: "SelectedBackgroundBrush", hPad: 10, vPad: 3);
        askTelnotor.Margin = new Thickness(0, 0, 8, 0);
        askTelnotor.IsVisible = false;
        Avalonia.Controls.ToolTip.SetTip(askTelnotor, "Ask TelnoTor — a question answered from your filed records");
        _askTelnotor = askTelnotor;

        // The chip calls OpenFileMeeting, which does nothing if the meeting id is not a GUID.
        Button fileMeeting = MeetingUi.Chip("🗄 File meeting", OpenFileMeeting, foreground: "AccentTextBrush",
            background: "SelectedBackgroundBrush", hPad: 10, vPad: 3);
        fileMeeting.Margin = new Thickness(0, 0, 8, 0);
        fileMeeting.IsVisible = false;
        _fileMeeting = fileMeeting;

        StackPanel header = new()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top,
            Children = { askTelnotor, fileMeeting, MeetingUi.AiBadge() }
        };

        // Row 0 sizes to the header, and row 1 gives the scroll area all the remaining height.
        Grid root = new()
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(16),
            Children =
            {
                new Grid
                {
                    // The title stack takes the free width, and the header chips stay
                    // right-aligned in the Auto column.
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(0, 0, 0, 12),
                    Children =
                    {
                        new StackPanel { Children = { _title, _subtitle } },
                        SetColumnOf(header, 1)
                    }
                }
            }
        };
        // After loading, exactly one of these is visible: Render swaps them on success, and on
        // failure _loading keeps the error text.
        ScrollViewer scroll = new()
        {
            Content = new StackPanel { Children = { _loading, _content } }
        };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        Content = root;

        // Loading starts only once the window has opened. LoadAsync catches its own exceptions, so
        // this async handler does not rethrow.
        Opened += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Overwrites any existing margin with a 5-pixel top gap and returns the same control, so it
    /// can be used inside collection initializers.
    /// </summary>
    private static Avalonia.Controls.Control Spaced(Avalonia.Controls.Control c)
    {
        c.Margin = new Thickness(0, 5, 0, 0);
        return c;
    }

    /// <summary>
    /// Returns the control it was given, so the column can be set inline within a Children
    /// initializer.
    /// </summary>
    private static Avalonia.Controls.Control SetColumnOf(Avalonia.Controls.Control c, int column)
    {
        Grid.SetColumn(c, column);
        return c;
    }

    // ════════════════════════════════════════════════════════════════════════
    // Sections
    // ════════════════════════════════════════════════════════════════════════

    private Avalonia.Controls.Control ActionsSection()
    {
        // The returned task is discarded. FollowUpAsync catches its own failures and reports them
        // in a message box.
        Button followUp = MeetingUi.Chip("Draft follow-up", () => _ = FollowUpAsync(), foreground: "AccentTextBrush",
            background: "SelectedBackgroundBrush", hPad: 10, vPad: 3);
        Grid header = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                MeetingUi.Section("ACTION ITEMS"),
                SetColumnOf(followUp, 1)
            }
        };
        return new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 14),
            Children = { header, _actionsList, _noActions }
        };
    }

    /// <summary>
    /// Places the shared _question and _askButton fields in a two-column grid, so it must run after
    /// the constructor has created them, as it does.
    /// </summary>
    private Avalonia.Controls.Control AskSection()
    {
        Grid input = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 4, 0, 0) };
        input.Children.Add(_question);
        Grid.SetColumn(_askButton, 1);
        input.Children.Add(_askButton);

        return new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 14),
            Children =
            {
                MeetingUi.Section("ASK TELNOTOR"),
                _prompts,
                input,
                _answerPanel
            }
        };
    }

    /// <summary>
    /// The toggle button sits above the list, so opening the list pushes nothing above it.
    /// </summary>
    private Avalonia.Controls.Control TranscriptSection()
    {
        return new StackPanel
        {
            Children = { _transcriptToggle, _transcript }
        };
    }

    // ════════════════════════════════════════════════════════════════════════
    // Data
    // ════════════════════════════════════════════════════════════════════════

    private HttpClient CreateClient(int timeoutSeconds) => new(new BearerTokenHandler(_tokenProvider))
    {
        Timeout = TimeSpan.FromSeconds(timeoutSeconds)
    };

    private static string ApiRoot => SignalRChatService.ApiBaseUrl.TrimEnd('/');

    /// <summary>
    /// A 404 gets its own message. Any other failure status is shown with its code, for example
    /// "Could not load this meeting (server 500).", and the content stays hidden.
    /// </summary>
    private async System.Threading.Tasks.Task LoadAsync()
    {
        try
        {
            using HttpClient http = CreateClient(30);
            HttpResponseMessage resp = await http.GetAsync($"{ApiRoot}/api/meetings/{_meetingId}/intelligence");
            if (!resp.IsSuccessStatusCode)
            {
                _loading.Text = resp.StatusCode == HttpStatusCode.NotFound
                    ? "This meeting is no longer available."
                    : $"Could not load this meeting (server {(int)resp.StatusCode}).";
                return;
            }
            string body = await resp.Content.ReadAsStringAsync();
            MiView? view = JsonSerializer.Deserialize<MiView>(body, Json);
            if (view is null)
            {
                _loading.Text = "Could not read this meeting.";
                return;
            }
            Render(view);
            // Action items load only after the view has rendered. Because LoadActionsAsync
            // swallows its own errors, a failure there leaves the rest of the screen in place.
            await LoadActionsAsync();
        }
        catch (Exception ex)
        {
            // Covers network errors, the 30-second timeout and malformed JSON. The message
            // replaces the loading text.
            _loading.Text = $"Could not load this meeting: {ex.Message}";
        }
    }

    private void OpenFileMeeting()
    {
        // An id that is not a GUID leaves the button doing nothing. Otherwise the filing window
        // gets the displayed title, which is "Meeting" when the server sent a blank one.
        if (!Guid.TryParse(_meetingId, out Guid meetingRecordId)) return;
        new FileMeetingWindow(meetingRecordId, _title.Text).Show(this);
    }

    private void Render(MiView view)
    {
        _title.Text = string.IsNullOrWhiteSpace(view.Title) ? "Meeting" : view.Title;
        // Resolved on each render. The visibility of both header chips depends only on these
        // access flags.
        FeatureAccessService access = DesktopServices.Services.GetRequiredService<FeatureAccessService>();
        _fileMeeting.IsVisible = access.CanFileMeetings;
        // Ask TelnoTor is shown only with records enabled and AI recommendation access;
        // file meeting needs only filing access.
        _askTelnotor.IsVisible = access.Records == FeatureMode.Enabled && access.CanRecommendWithAi;
        // With participants ["A", "B"] this gives " · A, B"; with none it adds nothing to the
        // subtitle.
        string participants = view.Participants.Count > 0 ? " · " + string.Join(", ", view.Participants) : "";
        // The UTC start is converted to local time and formatted as abbreviated weekday, day,
        // abbreviated month, then 24-hour time.
        _subtitle.Text = view.StartUtc.ToLocalTime().ToString("ddd d MMM, HH:mm") + participants;

        SetSection(_glancePanel, _glanceText, view.AtAGlance);
        SetSection(_decisionsPanel, _decisionsText, view.Decisions);

        // Clearing first means a repeated render replaces the chips instead of appending
        // duplicates.
        _prompts.Children.Clear();
        foreach (string prompt in view.SuggestedPrompts)
        {
            // Each chip captures its own prompt, because the foreach variable is new for each
            // iteration. Clicking sends that prompt through AskAsync, which also copies it into
            // the question box.
            Button chip = MeetingUi.Chip(prompt, () => _ = AskAsync(prompt),
                foreground: "AccentTextBrush", background: "SelectedBackgroundBrush", hPad: 10, vPad: 4);
            chip.Margin = new Thickness(0, 0, 6, 6);
            _prompts.Children.Add(chip);
        }

        // Topics are joined with commas, and the panel shows only when the list is non-empty.
        _topicsPanel.IsVisible = view.Topics.Count > 0;
        _topicsText.Text = string.Join(", ", view.Topics);

        // The same list instance becomes the ItemsSource, so ScrollTranscriptTo can find lines in
        // _lines and select them as the very items the ListBox holds.
        _lines = view.Transcript;
        _transcript.ItemsSource = _lines;

        // Swapping these two flags is the only step that reveals the loaded content.
        _loading.IsVisible = false;
        _content.IsVisible = true;
    }

    /// <summary>
    /// Blank or whitespace-only content hides the whole panel. Otherwise the trimmed text is shown.
    /// </summary>
    private static void SetSection(StackPanel panel, TextBlock text, string content)
    {
        bool has = !string.IsNullOrWhiteSpace(content);
        panel.IsVisible = has;
        text.Text = has ? content.Trim() : "";
    }

    /// <summary>
    /// Runs after Render and again after every successful PATCH. A failed status or an exception
    /// keeps the cards already on screen.
    /// </summary>
    private async System.Threading.Tasks.Task LoadActionsAsync()
    {
        try
        {
            using HttpClient http = CreateClient(30);
            HttpResponseMessage resp = await http.GetAsync($"{ApiRoot}/api/meetings/{_meetingId}/actions");
            if (!resp.IsSuccessStatusCode)
            {
                return;
            }
            string body = await resp.Content.ReadAsStringAsync();
            // A JSON "null" body becomes an empty list, which clears the cards and shows the "No
            // action items" note.
            List<MiActionItem> items = JsonSerializer.Deserialize<List<MiActionItem>>(body, Json) ?? [];
            // The list is cleared only after the body has parsed, so a parse failure keeps the
            // previous cards.
            _actionsList.Children.Clear();
            foreach (MiActionItem item in items)
            {
                _actionsList.Children.Add(ActionCard(item));
            }
            _noActions.IsVisible = items.Count == 0;
        }
        catch
        {
            // Keep the currently rendered items.
        }
    }

    /// <summary>
    /// Builds one card in three rows: the text with an optional AI badge, then a meta row, then
    /// buttons that depend on whether the item is still suggested.
    /// </summary>
    private Avalonia.Controls.Control ActionCard(MiActionItem item)
    {
        Grid note = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { MeetingUi.Text(item.Text, 13, "TextPrimaryBrush") }
        };
        // The badge goes in the Auto column, so long item text wraps before reaching it.
        if (item.AiSuggested)
        {
            TextBlock badge = new() { Text = "✨", FontSize = 11 };
            badge.Margin = new Thickness(6, 0, 0, 0);
            Avalonia.Controls.ToolTip.SetTip(badge, "Suggested by AI");
            Grid.SetColumn(badge, 1);
            note.Children.Add(badge);
        }

        WrapPanel meta = new() { Margin = new Thickness(0, 6, 0, 0) };
        // A timestamp chip appears only when the server sent a label. Clicking it does nothing
        // unless the item also has a source segment ordinal.
        if (item.TimestampLabel is string stamp)
        {
            Button playTo = MeetingUi.Chip(stamp, () =>
            {
                if (item.SourceSegmentOrdinal is int ordinal)
                {
                    ScrollTranscriptTo(ordinal);
                }
            }, foreground: "TextPrimaryBrush", background: "SelectedBackgroundBrush",
                hPad: 7, vPad: 2);
            playTo.Margin = new Thickness(0, 0, 6, 0);
            meta.Children.Add(playTo);
        }
        // Owner and due labels are always added, even when empty, and each carries a 10-pixel
        // right margin.
        meta.Children.Add(Meta(item.OwnerLabel));
        meta.Children.Add(Meta(item.DueLabel));
        if (item.IsOverdue)
        {
            meta.Children.Add(new TextBlock
            {
                Text = "OVERDUE",
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = MeetingUi.Hex("#C5221F"),
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        WrapPanel actions = new() { Margin = new Thickness(0, 8, 0, 0) };
        // Suggested items offer Confirm or Reject; all other items offer assign, reschedule and
        // done. Each button sends a one-field PATCH payload.
        if (item.IsSuggested)
        {
            actions.Children.Add(WithGap(MeetingUi.FixedChip("Confirm", () => _ = PatchActionAsync(item,
                new { status = "Confirmed" }), "#1A73E8", "#FFFFFF")));
            actions.Children.Add(MeetingUi.Chip("Reject", () => _ = PatchActionAsync(item,
                new { status = "Rejected" }), foreground: "TextSecondaryBrush", background: "HoverBackgroundBrush",
                hPad: 10, vPad: 3));
        }
        else
        {
            actions.Children.Add(WithGap(MeetingUi.Chip("Assign to me", () => _ = AssignToMeAsync(item),
                foreground: "TextPrimaryBrush", background: "HoverBackgroundBrush", hPad: 10, vPad: 3)));
            // The date is computed when the button is clicked: UTC midnight seven days after the
            // current UTC date.
            actions.Children.Add(WithGap(MeetingUi.Chip("Due in a week", () => _ = PatchActionAsync(item,
                new { dueDate = DateTime.UtcNow.Date.AddDays(7) }), foreground: "TextPrimaryBrush",
                background: "HoverBackgroundBrush", hPad: 10, vPad: 3)));
            actions.Children.Add(MeetingUi.FixedChip("Mark done", () => _ = PatchActionAsync(item,
                new { status = "Done" }), "#E6F4EA", "#137333"));
        }

        // Small local helper for the grey meta labels. Themed returns the same TextBlock, so it
        // can be returned directly.
        static TextBlock Meta(string text)
        {
            TextBlock t = new() { Text = text, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            return t.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        }
        // Adds a 6-pixel right gap between buttons; the last button in each row is left without
        // one.
        static Button WithGap(Button b)
        {
            b.Margin = new Thickness(0, 0, 6, 0);
            return b;
        }

        StackPanel inner = new() { Children = { note, meta, actions } };
        Border card = MeetingUi.Card(inner, 10);
        card.Margin = new Thickness(0, 0, 0, 6);
        return card;
    }

    // ── Actions: confirm / reject / assign ──

    private async System.Threading.Tasks.Task PatchActionAsync(MiActionItem item, object payload)
    {
        try
        {
            using HttpClient http = CreateClient(30);
            // With the default serializer options the anonymous payload goes out with its names as
            // written, for example {"status":"Confirmed"}.
            StringContent content = new(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            // The item's Id selects which action item the server updates.
            HttpResponseMessage resp = await http.PatchAsync(new Uri($"{ApiRoot}/api/meetings/{_meetingId}/actions/{item.Id}"), content);
            if (!resp.IsSuccessStatusCode)
            {
                string detail = await resp.Content.ReadAsStringAsync();
                // The server's body is shown only when it is 1 to 299 characters long. Otherwise
                // the status is shown instead; for example, an empty 400 response shows "Server
                // 400".
                await MeetingUi.ShowMessageAsync(this, "Could not update",
                    detail.Length > 0 && detail.Length < 300 ? detail : $"Server {(int)resp.StatusCode}");
                return;
            }
            // Reloading rebuilds every card from the server's state, so the clicked card shows its
            // new status and buttons.
            await LoadActionsAsync();
        }
        catch (Exception ex)
        {
            await MeetingUi.ShowMessageAsync(this, "Could not update", ex.Message);
        }
    }

    private async System.Threading.Tasks.Task AssignToMeAsync(MiActionItem item)
    {
        IUserSession session = DesktopServices.Services.GetRequiredService<IUserSession>();
        // CurrentUserId must parse as a Guid. If it does not, the user sees a message and no
        // request is sent.
        if (!Guid.TryParse(session.CurrentUserId, out Guid myId))
        {
            await MeetingUi.ShowMessageAsync(this, "Assign", "Could not determine the signed-in user.");
            return;
        }
        await PatchActionAsync(item, new { assignedToUserId = myId });
    }

    // ── Draft follow-up ──

    private async System.Threading.Tasks.Task FollowUpAsync()
    {
        try
        {
            using HttpClient http = CreateClient(60);
            // Asks the server to save the draft as well as return it, and allows 60 seconds
            // because generation is slower than the other calls.
            StringContent content = new(JsonSerializer.Serialize(new { save = true }), Encoding.UTF8, "application/json");
            HttpResponseMessage resp = await http.PostAsync($"{ApiRoot}/api/meetings/{_meetingId}/followup", content);
            if (!resp.IsSuccessStatusCode)
            {
                await MeetingUi.ShowMessageAsync(this, "Could not draft follow-up", $"Server {(int)resp.StatusCode}");
                return;
            }
            MiFollowUpDraft? draft = JsonSerializer.Deserialize<MiFollowUpDraft>(await resp.Content.ReadAsStringAsync(), Json);
            // A null body ends the method quietly, with no clipboard write and no message.
            if (draft is null)
            {
                return;
            }
            // Clipboard comes from the window and can be null, in which case the copy is skipped.
            if (Clipboard is { } clipboard)
            {
                // The clipboard text is the subject, a blank line, then the body.
                await clipboard.SetTextAsync($"{draft.Subject}\n\n{draft.Body}");
            }
            await MeetingUi.ShowMessageAsync(this, "Draft ready",
                "Follow-up draft copied to the clipboard.\n\nReview it before sending — nothing has been sent.");
        }
        catch (Exception ex)
        {
            await MeetingUi.ShowMessageAsync(this, "Could not draft follow-up", ex.Message);
        }
    }

    // ── Ask (evidence-backed Q&A) ──

    private async System.Threading.Tasks.Task AskAsync(string question)
    {
        // Null becomes empty and surrounding whitespace is trimmed. A question that is empty after
        // this sends nothing and changes no UI.
        question = (question ?? "").Trim();
        if (question.Length == 0)
        {
            return;
        }
        // Writing the trimmed question back makes a clicked prompt chip appear in the box as well.
        _question.Text = question;
        // The Ask button stays disabled until the finally block re-enables it, whatever the
        // outcome.
        _askButton.IsEnabled = false;
        _answerPanel.IsVisible = true;
        _unevidenced.IsVisible = false;
        // Citations from the previous answer are removed before the new request starts.
        _citations.Children.Clear();
        _answerText.Text = "Thinking…";
        try
        {
            using HttpClient http = CreateClient(120);
            StringContent content = new(JsonSerializer.Serialize(new { question }), Encoding.UTF8, "application/json");
            HttpResponseMessage resp = await http.PostAsync($"{ApiRoot}/api/meetings/{_meetingId}/intelligence/ask", content);
            // The body is read before the status check so that a server error message can be shown
            // as the answer.
            string body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // Uses the same 1-to-299-character rule as PatchActionAsync; otherwise it falls
                // back to "Server <code>".
                _answerText.Text = body.Length > 0 && body.Length < 300 ? body : $"Server {(int)resp.StatusCode}";
                _unevidenced.IsVisible = false;
                return;
            }
            MiAnswer? answer = JsonSerializer.Deserialize<MiAnswer>(body, Json);
            if (answer is null)
            {
                _answerText.Text = "Could not read the answer.";
                return;
            }
            _answerText.Text = answer.Answer;
            foreach (MiCitation citation in answer.Citations)
            {
                // Each chip scrolls the transcript to its citation's ordinal, and its tooltip
                // shows the cited text.
                Button chip = MeetingUi.Chip(citation.Label, () => ScrollTranscriptTo(citation.Ordinal),
                    foreground: "TextPrimaryBrush", background: "SelectedBackgroundBrush",
                    hPad: 8, vPad: 3);
                chip.Margin = new Thickness(0, 0, 6, 6);
                Avalonia.Controls.ToolTip.SetTip(chip, citation.Text);
                _citations.Children.Add(chip);
            }
            // The warning shows only when there are no citations and the server did not mark the
            // answer as evidenced.
            _unevidenced.IsVisible = answer.Citations.Count == 0 && !answer.Evidenced;
        }
        catch (Exception ex)
        {
            _answerText.Text = $"Could not answer that question: {ex.Message}";
        }
        finally
        {
            _askButton.IsEnabled = true;
        }
    }

    // ── Transcript ──

    private void ScrollTranscriptTo(int ordinal)
    {
        // Before Render has supplied a transcript there is nothing to show, so the list is not
        // even opened.
        if (_lines.Count == 0)
        {
            return;
        }
        // The list opens before the lookup, so an ordinal with no matching line still leaves the
        // transcript open.
        SetTranscriptOpen(true);
        // Takes the first line whose Ordinal matches. If none matches, nothing is selected.
        MiTranscriptLine? line = _lines.FirstOrDefault(l => l.Ordinal == ordinal);
        if (line is null)
        {
            return;
        }
        _transcript.SelectedItem = line;
        // Selecting the line and then scrolling to it keeps the cited line highlighted and in view
        // inside the 300-pixel list.
        _transcript.ScrollIntoView(line);
    }

    /// <summary>
    /// The only place that changes the transcript's visibility, keeping the ▸/▾ glyph in step with
    /// whether the list is open.
    /// </summary>
    private void SetTranscriptOpen(bool open)
    {
        _transcript.IsVisible = open;
        _transcriptToggle.Content = open ? "▾ Transcript" : "▸ Transcript";
    }
}
