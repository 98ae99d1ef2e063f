/*
 * Fills a panel with one round swatch per chat theme, each drawing the chat area colour with two
 * small bubbles in the received and sent colours. The current theme, matched by id ignoring case,
 * gets a thick ring in its primary colour, and the others get a thin grey ring. Clicking a swatch
 * applies and persists that theme, then rebuilds the whole panel so the highlight and the name
 * follow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GarvaRio.Core.Theming;
using GarvaRio.WPF.Services;

namespace GarvaRio.WPF.Views;

internal static class ThemeSwatchBuilder
{
    public static void Build(Panel panel, TextBlock? nameText, WpfThemeService themeService)
    {
        // Clearing first keeps rebuilds from stacking duplicate swatches.
        panel.Children.Clear();
        var current = themeService.GetCurrentChatTheme();
        foreach (var t in ChatThemes.All)
        {
            bool isCurrent = string.Equals(t.Id, current.Id, StringComparison.OrdinalIgnoreCase);
            // Tag carries the theme id that the click handler reads back.
            var card = new Grid
            {
                Width = 36, Height = 36, Margin = new Thickness(3),
                Cursor = Cursors.Hand, Tag = t.Id, ToolTip = t.DisplayName
            };
            var chipBase = new Ellipse
            {
                Fill = BrushFromHex(t.ChatArea),
                Stroke = BrushFromHex(isCurrent ? t.Primary : "#B0B7C3"),
                StrokeThickness = isCurrent ? 3 : 1
            };
            var bubbleTopLeft = new Ellipse
            {
                Width = 12, Height = 8, Fill = BrushFromHex(t.ReceivedBubble),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(7, 9, 0, 0)
            };
            var bubbleBottomRight = new Ellipse
            {
                Width = 14, Height = 9, Fill = BrushFromHex(t.SentBubble),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 6, 9)
            };
            card.Children.Add(chipBase);
            card.Children.Add(bubbleTopLeft);
            card.Children.Add(bubbleBottomRight);

            card.MouseLeftButtonUp += (s, _) =>
            {
                if (s is not FrameworkElement fe || fe.Tag is not string id) return;
                themeService.ApplyChatTheme(ChatThemes.ById(id), persist: true);
                Build(panel, nameText, themeService);
            };

            panel.Children.Add(card);
        }

        // The name shown is the theme that was current when this build ran; after a click, the
        // rebuild shows the new one.
        if (nameText is not null) nameText.Text = current.DisplayName;
    }

    /// <summary>
    /// Colour strings go through WPF's ColorConverter, which throws on a string it cannot parse.
    /// </summary>
    internal static SolidColorBrush BrushFromHex(string hex) => new(
        (Color)ColorConverter.ConvertFromString(hex));
}
