using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// The pieces the chat cards (event, poll, meeting) are built from: the card frame, the filled and
/// outlined buttons, the danger colour and a guarded command run.
/// </summary>
internal static class CardParts
{
    /// <summary>Red for cancelled and destructive states.</summary>
    public static readonly IBrush Danger = new SolidColorBrush(Color.Parse("#D93025"));

    /// <summary>A rounded, bordered tile on the surface colour, sized to its content.</summary>
    public static Border Frame(Control content) => new Border
    {
        Padding = new Thickness(12, 10),
        CornerRadius = new CornerRadius(10),
        BorderThickness = new Thickness(1),
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = content,
    }.Themed(Border.BackgroundProperty, "SurfaceBrush").Themed(Border.BorderBrushProperty, "DividerBrush");

    /// <summary>
    /// The card's main action. On the user's own (sent) bubble the colours are inverted, so the
    /// button stands out from the bubble's primary colour.
    /// </summary>
    public static Button Filled(string text, bool isMe, double left)
    {
        var button = Base(text, left);
        button.BorderThickness = new Thickness(0);
        return isMe
            ? button.Themed(Button.BackgroundProperty, "SentBubbleTextBrush").Themed(Button.ForegroundProperty, "SentBubbleBrush")
            : button.Themed(Button.BackgroundProperty, "ThemePrimaryBrush").Themed(Button.ForegroundProperty, "OnPrimaryBrush");
    }

    /// <summary>
    /// A secondary action: transparent with a hairline border, in the text colour of the card it
    /// sits on (<paramref name="owner"/>).
    /// </summary>
    public static Button Outlined(Control owner, string text, double left)
    {
        var button = Base(text, left);
        button.Background = Brushes.Transparent;
        button.BorderThickness = new Thickness(1);
        button.Bind(Button.ForegroundProperty, owner.GetObservable(TextElement.ForegroundProperty));
        return button.Themed(Button.BorderBrushProperty, "ControlBorderBrush");
    }

    /// <summary>Runs <paramref name="command"/> only when it accepts the parameter.</summary>
    public static void Run(ICommand command, object parameter)
    {
        if (command.CanExecute(parameter)) command.Execute(parameter);
    }

    private static Button Base(string text, double left) => new Button
    {
        Content = text,
        FontSize = 12,
        MinHeight = 28,
        Padding = new Thickness(12, 0),
        CornerRadius = new CornerRadius(14),
        VerticalContentAlignment = VerticalAlignment.Center,
        Margin = new Thickness(left, 0, 0, 0),
        Cursor = MeetingUi.Hand,
    };
}
