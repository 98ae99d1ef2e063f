using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// The message composer. A contenteditable region hosted in the native WebView: typing,
/// selection, IME and spell-check are all the browser's.
/// </summary>
public sealed class RichComposer : UserControl
{
    // Formatting is applied through execCommand.
    private const string Page = @"<!doctype html>
<html>
<head>
<meta charset=""utf-8"" />
<style>
  html, body { margin: 0; padding: 0; background: transparent; overflow: hidden; }
  #ed { box-sizing: border-box; min-height: 36px; max-height: 140px; overflow-y: auto; outline: none;
        padding: 8px 4px; font: 14px -apple-system, ""Segoe UI"", sans-serif; line-height: 1.4;
        color: var(--fg, #1f1f1f); word-wrap: break-word; white-space: pre-wrap; }
  #ed:empty:before { content: attr(data-placeholder); color: var(--muted, #8a8a8a); pointer-events: none; }
</style>
</head>
<body>
<div id=""ed"" contenteditable=""true"" data-placeholder=""Type a message"" spellcheck=""true""></div>
<script>
  const ed = document.getElementById('ed');
  let saved = null, lastH = 0;
  document.addEventListener('selectionchange', () => {
    const s = window.getSelection();
    if (s.rangeCount && ed.contains(s.anchorNode)) saved = s.getRangeAt(0).cloneRange();
  });
  function restore() {
    ed.focus();
    if (saved) { const s = window.getSelection(); s.removeAllRanges(); s.addRange(saved); }
  }
  function report() {
    const h = Math.min(Math.max(ed.scrollHeight, 36), 140);
    if (h !== lastH) { lastH = h; mxSend('h:' + h); }
    mxSend('t:' + (ed.innerText.trim().length > 0 ? '1' : '0'));
  }
  ed.addEventListener('input', report);
  ed.addEventListener('keydown', e => {
    if (e.key === 'Enter' && !e.shiftKey && !e.isComposing) { e.preventDefault(); mxSend('send'); return; }
    if (e.metaKey && !e.shiftKey && !e.altKey) {
      const k = e.key.toLowerCase();
      if (k === 'b') { e.preventDefault(); document.execCommand('bold'); }
      else if (k === 'i') { e.preventDefault(); document.execCommand('italic'); }
      else if (k === 'u') { e.preventDefault(); document.execCommand('underline'); }
    }
  });
  // Paste as plain text: formatting from web pages would not survive the RTF round trip anyway.
  ed.addEventListener('paste', e => {
    e.preventDefault();
    const text = (e.clipboardData || window.clipboardData).getData('text/plain');
    document.execCommand('insertText', false, text);
  });
  window.fmt = cmd => { restore(); document.execCommand(cmd); report(); };
  window.foreColor = c => { restore(); document.execCommand('styleWithCSS', false, false); document.execCommand('foreColor', false, c); report(); };
  window.hilite = c => { restore(); document.execCommand('styleWithCSS', false, true); document.execCommand('hiliteColor', false, c); document.execCommand('styleWithCSS', false, false); report(); };
  window.insertText = t => { restore(); document.execCommand('insertText', false, t); report(); };
  window.getHtml = () => ed.innerHTML;
  window.setHtml = h => { ed.innerHTML = h; saved = null; report(); placeEnd(); };
  window.focusEnd = () => { ed.focus(); placeEnd(); };
  window.setTheme = (fg, muted) => { document.documentElement.style.setProperty('--fg', fg); document.documentElement.style.setProperty('--muted', muted); };
  function placeEnd() {
    const r = document.createRange(); r.selectNodeContents(ed); r.collapse(false);
    const s = window.getSelection(); s.removeAllRanges(); s.addRange(r); saved = r.cloneRange();
  }
  report();
  mxSend('ready');
</script>
</body>
</html>";

    /// <summary>
    /// Hosts the contenteditable page; all text editing happens inside it.
    /// </summary>
    private readonly NativeWebView _web;
    private readonly WebBridge _bridge;
    /// <summary>
    /// Scripts issued before the page is ready wait here and are replayed in order.
    /// </summary>
    private readonly List<string> _pending = new();
    /// <summary>
    /// Guards the load so attaching to the tree again does not reload the page and lose its
    /// content.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Until this is set, Exec queues scripts instead of running them.
    /// </summary>
    private bool _ready;

    public RichComposer()
    {
        _web = new NativeWebView();
        _bridge = new WebBridge(_web, OnMessage);
        Content = _web;
        // One line until the page reports its height.
        Height = 36;
        AttachedToVisualTree += OnAttachedToTree;
        DetachedFromVisualTree += OnDetachedFromTree;
    }

    /// <summary>Raised on Enter (shift-enter adds a line break).</summary>
    public event Action? SendRequested;

    /// <summary>True when there is something besides styling - empty/whitespace-only sends nothing.</summary>
    public bool HasText { get; private set; }

    /// <summary>The editor grows with its content instead of using a fixed-height scroll region.</summary>
    private void OnMessage(string message)
    {
        // Bridge messages can arrive off the UI thread, so state and events are changed on the
        // dispatcher.
        Dispatcher.UIThread.Post(() =>
        {
            if (message == "send")
            {
                SendRequested?.Invoke();
                return;
            }
            if (message == "ready")
            {
                OnPageReady();
                return;
            }
            // The page already clamps the height to 36..140 and only reports it when it changes,
            // so the control follows the content between those limits.
            if (message.StartsWith("h:", StringComparison.Ordinal) &&
                double.TryParse(message[2..], out var height))
            {
                Height = height;
                return;
            }
            // The page always sends "t:1" or "t:0"; "1" means the trimmed text is not empty, so
            // text that only carries styling counts as empty.
            if (message.StartsWith("t:", StringComparison.Ordinal))
                HasText = message[2] == '1';
        });
    }

    private Task<string?> Run(string script) => _web!.InvokeScript(script);

    private void Exec(string script)
    {
        // The result is discarded; callers who need a value call Run directly.
        if (_ready) _ = Run(script);
        else _pending.Add(script);
    }

    /// <summary>
    /// JSON string encoding escapes quotes, backslashes and newlines, so any value can be embedded
    /// as a JavaScript string literal.
    /// </summary>
    private static string Js(string value) => JsonSerializer.Serialize(value);

    public void ApplyTheme()
    {
        var fg = (ThemeExtensions.Brush("TextPrimaryBrush") as ISolidColorBrush)?.Color ?? Colors.Black;
        var muted = (ThemeExtensions.Brush("TextSecondaryBrush") as ISolidColorBrush)?.Color ?? Colors.Gray;
        // Sends colours as #RRGGBB without alpha for the CSS variables; a non-solid brush falls
        // back to black and gray.
        Exec($"setTheme('#{fg.R:X2}{fg.G:X2}{fg.B:X2}', '#{muted.R:X2}{muted.G:X2}{muted.B:X2}')");
    }

    // --- formatting commands from the toolbar ---

    public void Format(string command) => Exec("fmt(" + Js(command) + ")");
    public void ForeColor(string hex) => Exec("foreColor(" + Js(hex) + ")");
    public void Highlight(string hex) => Exec("hilite(" + Js(hex) + ")");

    public void InsertText(string text) => Exec("insertText(" + Js(text) + ")");

    public void SetHtml(string html) => Exec("setHtml(" + Js(html) + ")");
    /// <summary>
    /// setHtml also resets the saved selection and puts the caret at the end.
    /// </summary>
    public void Clear() => SetHtml(string.Empty);

    // Moves keyboard focus into the editor and puts the caret at the end.
    public void FocusEnd()
    {
        // Native focus goes to the web view first, then the script moves the caret inside the
        // page.
        _web.Focus();
        Exec("focusEnd()");
    }

    /// <summary>Current content as contenteditable HTML.</summary>
    public async Task<string> GetHtmlAsync()
    {
        // Called directly instead of through Exec, so it runs even before the page is ready. A
        // null result becomes empty.
        var raw = await Run("getHtml()") ?? string.Empty;
        // The bridge hands the value back JSON-encoded; empty/null both mean "no content".
        if (raw.StartsWith('"'))
        {
            // A string that only starts with a quote but is not valid JSON is returned unchanged.
            try
            {
                raw = JsonSerializer.Deserialize<string>(raw) ?? string.Empty;
            }
            catch
            {
                // Not JSON after all - use it verbatim.
            }
        }
        return raw;
    }

    // Loads the page once, then flushes the commands queued while it was starting up.
    private void OnAttachedToTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Attached again: the page is still loaded, so only the drain that the detach stopped
        // starts again.
        if (_loaded)
        {
            _bridge.Resume();
            return;
        }
        _loaded = true;
        // The bridge is loaded only once per control.
        _bridge.Load(Page);
        // The page reports "ready" once its script has run; the queue is flushed then.
    }

    private void OnPageReady()
    {
        // While _ready is still false this goes into the queue, so the theme runs after the
        // commands queued earlier.
        ApplyTheme();
        foreach (var script in _pending) _ = Run(script);
        _pending.Clear();
        // Set only after the queue is empty, so later Exec calls run immediately and do not
        // interleave with the replay.
        _ready = true;
    }

    private void OnDetachedFromTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // The bridge is disposed on detach, but _loaded stays true, so attaching again resumes it
        // instead of loading the page a second time.
        _bridge.Dispose();
    }
}
