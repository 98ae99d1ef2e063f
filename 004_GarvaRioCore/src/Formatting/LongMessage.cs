using System.Collections.ObjectModel;
using Telnotor.Common.Models;
using GarvaRio.Core.Services;

namespace GarvaRio.Core.Formatting
{
    /// <summary>
    /// Long-message handling: a message over <see cref="CollapseAboveLines"/> typographic
    /// lines (at <see cref="WrapWidth"/> chars per line) shows only its first <see cref="PreviewLines"/> + a
    /// "View full message" bar. Send limits: >SendLimitLines or >SendLimitChars
    /// → warn-before-send offering "Send as file" (the <c>.txt</c>).
    /// </summary>
    public static class LongMessage
    {
        public const int WrapWidth = 80;   // chars per typographic line
        public const int CollapseAboveLines = 15;
        public const int PreviewLines = 8;
        public const int SendLimitLines = 100;
        public const int SendLimitChars = 10_000;
        public const int ServerLimitRawChars = 100_000; // server-side raw content limit

        /// <summary>Line/counting source text: RTF → reading order (<see cref="RtfPlainText.ToPlainText"/>), else as-is.</summary>
        public static string PlainText(string content) => RtfPlainText.ToPlainText(content, true).Trim('\n', ' ');

        /// <summary>
        /// Typographic lines = Σ max(1, ceil(paragraphLength / <see cref="WrapWidth"/>)) over all
        /// paragraphs; an empty paragraph counts as one line. No upper cap.</summary>
        public static int CountLines(string content)
        {
            var text = PlainText(content).Replace("\r\n", "\n").TrimEnd('\n');
            // Empty or whitespace-only content counts as zero lines, so it is never long and never
            // over the line limit.
            if (text.Length == 0) return 0;
            var total = 0;
            // Each paragraph rounds up to whole lines: 80 chars is 1 line, 81 is 2, 161 is 3.
            foreach (var para in text.Split('\n'))
                total += Math.Max(1, (para.Length + WrapWidth - 1) / WrapWidth); // empty → ceil(0)=0 → 1
            return total;
        }

        public static bool IsLong(string content) => CountLines(content) > CollapseAboveLines;

        /// <summary>True when the content exceeds the SEND limits — lines >SendLimitLines OR chars >SendLimitChars (strict).</summary>
        public static bool ExceedsSendLimit(string content, out int lines)
        {
            lines = CountLines(content);
            // Both limits are strict, so exactly 100 lines or 10,000 chars still pass. Chars are
            // counted on the plain text, not the raw RTF.
            return lines > SendLimitLines || PlainText(content).Length > SendLimitChars;
        }

        /// <summary>Sets IsLongMessage/IsCollapsed on every message; deleted messages are never long,
        /// and the last message in the list is never collapsed.</summary>
        public static void UpdateCollapse(IReadOnlyList<ChatMessage> messages)
        {
            for (var i = 0; i < messages.Count; i++)
            {
                var m = messages[i];
                m.IsLongMessage = !m.IsDeleted && IsLong(m.Content);
                // A message the user expanded stays open, and the last message stays open until a
                // newer one follows it.
                m.IsCollapsed = m.IsLongMessage && !m.IsExpandedByUser && i < messages.Count - 1;
            }
        }

        /// <summary>"{first-5-words}.txt" — invalid file-name chars and
        /// #, %, &amp;, {, }, $, !, ', ", @, `, =, + stripped; empty/symbol-only → "message"; cap 40 chars.</summary>
        public static string FileNameFor(string content)
        {
            var bad = new HashSet<char>(Path.GetInvalidFileNameChars().Concat(new[] { '#', '%', '&', '{', '}', '$', '!', '\'', '"', '@', '`', '=', '+' }));
            // A null separator splits on any whitespace. Words left empty after stripping are
            // dropped before Take(5), so they do not use up one of the five.
            var words = PlainText(content).Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => new string(w.Where(c => !bad.Contains(c)).ToArray()))
                .Where(w => w.Length > 0).Take(5);
            var stem = string.Join("-", words);
            if (stem.Length > 40) stem = stem[..40];
            return (string.IsNullOrWhiteSpace(stem) ? "message" : stem) + ".txt";
        }
    }

    /// <summary>Message collection that re-evaluates the long-message collapse state after every change.</summary>
    public sealed class LongMessageCollection : ObservableCollection<ChatMessage>
    {
        protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);
            // Every message is re-evaluated, not only the changed ones, because an add or remove
            // can change which message is last.
            LongMessage.UpdateCollapse(this);
        }
    }
}
