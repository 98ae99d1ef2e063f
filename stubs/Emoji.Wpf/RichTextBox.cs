// Stand-in for Emoji.Wpf.RichTextBox (package Emoji.Wpf, not served here): the chat's rich
// text box (composer and message bubbles). It is WPF's own RichTextBox; colour emoji rendering is not rebuilt.
namespace Emoji.Wpf;

/// <summary>A rich text box for the composer; the emoji font rendering of the package is left out.</summary>
public class RichTextBox : System.Windows.Controls.RichTextBox
{
}
