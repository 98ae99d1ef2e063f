using System.Windows;
using Telnotor.Common.Models;

namespace GarvaRio.WPF.Views;

/// <summary>
/// Who answered a chat card: a poll's votes per option with the voters' names, or an event's
/// Going / Maybe / Can't go lists. Read-only; the card in the chat is where people vote or reply.
/// </summary>
public partial class CardDetailsWindow : Window
{
    private CardDetailsWindow(string title, string heading, string summary, IEnumerable<Row> rows)
    {
        InitializeComponent();
        Title = title;
        HeadingText.Text = heading;
        SummaryText.Text = summary;
        RowList.ItemsSource = rows.ToList();
    }

    /// <summary>One option per row, in the poll's order: its votes and share, then who chose it.</summary>
    public static CardDetailsWindow ForPoll(PollView poll) => new(
        "Poll votes",
        poll.Question,
        poll.Summary,
        poll.Options.Select(o => new Row(
            $"{o.Text} — {(o.Count == 1 ? "1 vote" : $"{o.Count} votes")} ({o.Percent}%)",
            o.Voters.Count == 0 ? "No votes yet" : o.VotersText)));

    /// <summary>The event's time and place, then one row per answer with the names behind it.</summary>
    public static CardDetailsWindow ForEvent(EventView ev) => new(
        "Responses",
        ev.Title,
        ev.HasLocation ? $"{ev.WhenText} · {ev.Location}" : ev.WhenText,
        new[]
        {
            new Row($"Going ({ev.GoingCount})", ev.GoingCount == 0 ? "Nobody yet" : ev.GoingNames),
            new Row($"Maybe ({ev.MaybeCount})", ev.MaybeCount == 0 ? "Nobody yet" : ev.MaybeNames),
            new Row($"Can't go ({ev.NotGoingCount})", ev.NotGoingCount == 0 ? "Nobody yet" : ev.NotGoingNames),
        });

    private sealed record Row(string Heading, string Detail);
}
