/*
 * Binds RTF or plain text to a RichTextBox through the RtfText attached property. A change to
 * RtfText loads the content into the box, and an editable box is also hooked once so its edits are
 * saved back as RTF into RtfText, the binding source and a MessageText property on the data
 * context. One static flag stops each direction from triggering the other. Read-only boxes whose
 * text has no emoji get a freshly built document swapped in.
 */
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using EmojiRtb = Emoji.Wpf.RichTextBox;
using System.Threading;
using Serilog;

namespace GarvaRio.WPF.Helpers;

public static class RichTextHelper
{
    public static readonly DependencyProperty RtfTextProperty =
        DependencyProperty.RegisterAttached("RtfText", typeof(string), typeof(RichTextHelper),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnRtfTextChanged));

    public static string GetRtfText(DependencyObject d) => (string)d.GetValue(RtfTextProperty);
    public static void SetRtfText(DependencyObject d, string value) => d.SetValue(RtfTextProperty, value);

    /// <summary>
    /// Set while content moves in either direction: loading raises TextChanged, and the handler's
    /// SetCurrentValue raises the property change again, so without it each would loop into the
    /// other. It is shared by every box.
    /// </summary>
    private static bool _isUpdating;

    /// <summary>
    /// Marks a box whose TextChanged is already hooked, so repeated property changes never attach
    /// the handler twice.
    /// </summary>
    private static readonly DependencyProperty IsHookedProperty = DependencyProperty.RegisterAttached(
        "IsHooked", typeof(bool), typeof(RichTextHelper), new PropertyMetadata(false));

    private static void OnRtfTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RichTextBox rtb)
        {
            // Read-only boxes are never hooked, so displayed messages do not write back into their
            // binding.
            if (!rtb.IsReadOnly && !(bool)rtb.GetValue(IsHookedProperty))
            {
                rtb.TextChanged += Rtb_TextChanged;
                rtb.SetValue(IsHookedProperty, true);
            }

            if (_isUpdating) return;
            _isUpdating = true;

            var sw = Stopwatch.StartNew();
            var content = e.NewValue as string ?? string.Empty;
            var r = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);

            if (string.IsNullOrEmpty(content))
            {
                rtb.Document.Blocks.Clear();
            }
            else if (!rtb.IsReadOnly || !TryLoadReadOnlyWithoutEmoji(rtb, content))
            {
                // Content counts as RTF only by its "{\rtf" prefix; if the RTF load throws, the
                // raw string is shown as plain text.
                if (content.StartsWith("{\\rtf"))
                {
                    try
                    {
                        using var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
                        r.Load(ms, DataFormats.Rtf);
                    }
                    catch
                    {
                        r.Text = content;
                    }
                }
                else
                {
                    r.Text = content;
                }
            }

            // Only loads over 50 ms are logged, with length and format, to trace slow bubbles.
            if (sw.ElapsedMilliseconds > 50)
            {
                Log.Warning("[Render] slow message bubble: {Ms} ms, content {Len} chars, rtf={Rtf}",
                    sw.ElapsedMilliseconds, content.Length, content.StartsWith("{\\rtf"));
            }
            _isUpdating = false;
        }
    }

    /// <summary>
    /// Loads the content into a fresh document and assigns it to the box only when the text holds
    /// no emoji. Returns false otherwise (or on a load error), so the caller falls back to loading
    /// into the box's own document.
    /// </summary>
    private static bool TryLoadReadOnlyWithoutEmoji(RichTextBox rtb, string content)
    {
        try
        {
            var doc = new FlowDocument();
            var range = new TextRange(doc.ContentStart, doc.ContentEnd);
            if (content.StartsWith(@"{\rtf"))
            {
                using var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
                range.Load(ms, DataFormats.Rtf);
            }
            else
            {
                range.Text = content;
            }

            // The emoji check runs on the loaded plain text, so RTF control words don't count. A
            // message with emoji returns false and is parsed again into the box's own document.
            if (ContainsEmoji(range.Text)) return false;

            rtb.Document = doc;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Warms up the emoji-aware rich text box on a background STA thread during startup, so its
    /// first real use does not stall the UI.
    /// </summary>
    public static void StartWarmUp()
    {
        var thread = new Thread(() =>
        {
            try
            {
                var sw = Stopwatch.StartNew();
                var warmRtb = new EmojiRtb { IsReadOnly = true };
                var doc = new System.Windows.Documents.FlowDocument();
                var range = new TextRange(doc.ContentStart, doc.ContentEnd);

                using (var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(
                    @"{\rtf1\ansi\deff0{\fonttbl{\f0 Segoe UI;}}\f0\fs20 Warm \b up\b0  text\par}")))
                    range.Load(ms, DataFormats.Rtf);

                warmRtb.Document = doc;
                // Reading Text walks the assigned document once; the value itself is discarded.
                _ = new TextRange(warmRtb.Document.ContentStart, warmRtb.Document.ContentEnd).Text;
                Log.Debug("[Render] warm-up {Ms} ms", sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[Render] warm-up skipped");
            }
        })
        { IsBackground = true, Name = "RichTextWarmUp" };
        // WPF controls need an STA thread, and as a background thread it never keeps the process
        // alive at exit.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    internal static bool ContainsEmoji(string text)
    {
        // Any surrogate char counts, so every character outside the BMP is treated as emoji. "ok
        // ✓" returns true because U+2713 lies in U+2460–U+27BF, while "Hello" returns false.
        foreach (char c in text)
        {
            // Surrogate pairs cover the emoji planes wholesale; BMP emoji live in a few blocks and code points.
            if (char.IsSurrogate(c) || c is >= '\u2190' and <= '\u21FF' or >= '\u2300' and <= '\u23FF'
                or >= '\u2460' and <= '\u27BF' or >= '\u2900' and <= '\u297F' or >= '\u2B00' and <= '\u2BFF'
                or '\u2122' or '\u2139' or '\u00A9' or '\u00AE'
                or '\u203C' or '\u2049' or '\u3030' or '\u303D' or '\u3297' or '\u3299' or '\uFE0F' or '\u200D')
                return true;
        }
        return false;
    }

    private static void Rtb_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is RichTextBox rtb && !_isUpdating)
        {
            _isUpdating = true;
            var r = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
            var rtf = string.Empty;
            // An empty document reads as "\r\n"; that and whitespace-only text are written back as
            // an empty string, not as an RTF document.
            if (r.Text != string.Empty + '\r' + '\n' && !string.IsNullOrWhiteSpace(r.Text))
            {
                try
                {
                    using var ms = new MemoryStream();
                    r.Save(ms, DataFormats.Rtf);
                    ms.Position = 0;
                    using var sr = new StreamReader(ms);
                    rtf = sr.ReadToEnd();
                }
                catch
                {
                    rtf = r.Text;
                }
            }

            // SetCurrentValue keeps any binding on RtfText in place, and UpdateSource then pushes
            // the new value to the source at once.
            rtb.SetCurrentValue(RtfTextProperty, rtf);
            rtb.GetBindingExpression(RtfTextProperty)?.UpdateSource();

            // Also push the content to the view model's MessageText property via reflection
            if (rtb.DataContext is not null)
            {
                // Only a public writable property named exactly MessageText is set; a data context
                // without one is skipped silently.
                var vmProp = rtb.DataContext.GetType().GetProperty("MessageText");
                if (vmProp != null && vmProp.CanWrite)
                {
                    vmProp.SetValue(rtb.DataContext, rtf);
                }
            }
            _isUpdating = false;
        }
    }
}
