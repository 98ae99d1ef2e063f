/*
 * Renders a formatted string as styled inline runs in a SelectableTextBlock through an attached
 * property. Each change of the property parses the string with RichText.Parse and rebuilds the
 * block's inlines. Text without formatting becomes one plain run; otherwise each parsed run gets
 * its own weight, style, underline and colours.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using GarvaRio.Core.Formatting;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// Attached property: rendert Formatcodes als formatierte Inlines in einem SelectableTextBlock.
/// </summary>
public static class RichTextView
{
    public static readonly AttachedProperty<string?> ContentProperty =
        AvaloniaProperty.RegisterAttached<SelectableTextBlock, string?>(
            "Content", typeof(RichTextView));

    static RichTextView()
    {
        // Runs on every change of the property, including to null, so the block always reflects
        // its current value.
        ContentProperty.Changed.AddClassHandler<SelectableTextBlock>(
            (block, e) => Render(block, e.NewValue as string));
    }

    public static string? GetContent(SelectableTextBlock block)
        => block.GetValue(ContentProperty);

    public static void SetContent(SelectableTextBlock block, string? value)
        => block.SetValue(ContentProperty, value);

    private static void Render(SelectableTextBlock block, string? content)
    {
        var runs = RichText.Parse(content);

        // Inlines may start out null; clearing it afterwards keeps runs from an earlier value from
        // piling up.
        block.Inlines ??= new Avalonia.Controls.Documents.InlineCollection();
        block.Inlines.Clear();

        if (!RichText.HasFormatting(runs))
        {
            // Joins all run texts into one unstyled run.
            block.Inlines.Add(new Run(string.Concat(runs.Select(r => r.Text))));
            return;
        }

        foreach (var r in runs)
        {
            var run = new Run(r.Text);

            if (r.Bold)
                run.FontWeight = FontWeight.Bold;
            if (r.Italic)
                run.FontStyle = FontStyle.Italic;
            if (r.Underline)
                run.TextDecorations = TextDecorations.Underline;

            var color = r.Color;
            // The colour is used only if it parses and is not near black; otherwise the theme's
            // foreground stays.
            if (color is not null
                && Avalonia.Media.Color.TryParse(color, out var c)
                && !IsNearBlack(c)) // <c> auf dunklem Theme nicht unsichtbar machen
            {
                run.Foreground = new SolidColorBrush(c);
            }

            var hl = r.Highlight;
            if (hl is not null && Avalonia.Media.Color.TryParse(hl, out var h))
            {
                run.Background = new SolidColorBrush(h);
                // Keeps text readable on light highlights: white (255,255,255) gives luminance
                // 1.0, so text without its own colour turns black.
                if (r.Color is null && Luminance(h) > 0.6)
                    run.Foreground = Brushes.Black;
            }

            block.Inlines.Add(run);
        }
    }

    private static bool IsNearBlack(Avalonia.Media.Color c)
        => c.R < 40 && c.G < 40 && c.B < 40;

    private static double Luminance(Avalonia.Media.Color c)
        => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
}
