/*
 * Lets a RichTextBox take part in a two-way binding of plain text through the attached Text
 * property. Changes from the binding rebuild the document as one black paragraph, and each user
 * edit writes the document text back through SetText.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace GarvaRio.WPF.Helpers;

public class RichTextBoxHelper
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(RichTextBoxHelper),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

    public static string? GetText(DependencyObject obj) => (string?)obj.GetValue(TextProperty);

    public static void SetText(DependencyObject obj, string? value) => obj.SetValue(TextProperty, value);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RichTextBox rtb)
        {
            return;
        }

        // A null value is treated as empty text.
        var newText = (string?)e.NewValue ?? "";
        var range = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
        // Trailing line breaks that the document adds are ignored; when a user edit echoes back
        // through SetText the texts match, so the document and caret are left alone.
        if (range.Text.TrimEnd('\r', '\n') != newText)
        {
            rtb.Document.Blocks.Clear();
            var p = new Paragraph();
            var run = new Run(newText)
            {
                Foreground = Brushes.Black
            };

            p.Inlines.Add(run);
            rtb.Document.Blocks.Add(p);
        }

        // Keep the bound message in sync as the user types. Detaching first so
        // repeated changes can never double-subscribe.
        rtb.TextChanged -= Rtb_TextChanged;
        rtb.TextChanged += Rtb_TextChanged;
    }

    private static void Rtb_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is RichTextBox rtb)
        {
            var range = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
            SetText(rtb, range.Text.TrimEnd('\r', '\n'));
        }
    }
}
