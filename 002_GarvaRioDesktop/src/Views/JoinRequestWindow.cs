/*
 * Builds a dark, fixed-size window that shows who is asking to join a group call, with two pulsing
 * rings around a coloured initials avatar and Decline / Accept buttons. A button click, or the
 * 30-second timeout, sets Accepted and closes the window, and the caller reads Accepted after the
 * window closes. Two dispatcher timers start when the window opens and stop when it closes: one
 * drives the ring animation about thirty times a second, the other enforces the timeout. Closing
 * the window any other way leaves Accepted null.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Telnotor.Common.Models;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// Shown to the organiser of a group call when someone asks to join: a roomy
/// screen with a pulsing "wave" ring framing the person's avatar, and large
/// Accept / Decline buttons.
/// </summary>
public sealed class JoinRequestWindow : Window
{
    /// <summary>
    /// If the organiser has not answered within this time, the request counts as declined.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Length of one ring cycle; the second ring lags the first by half of it.
    /// </summary>
    private static readonly TimeSpan PulsePeriod = TimeSpan.FromSeconds(1.6);

    public JoinCallRequest Request { get; }

    public bool? Accepted { get; private set; }

    private readonly DispatcherTimer _timeoutTimer = new() { Interval = RequestTimeout };
    /// <summary>
    /// A 33 ms interval gives roughly 30 animation frames per second.
    /// </summary>
    private readonly DispatcherTimer _pulseTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// Field initialisers run before the constructor, so the animation clock counts from
    /// construction rather than from the Opened event.
    /// </summary>
    private readonly DateTime _pulseStart = DateTime.UtcNow;

    public JoinRequestWindow(JoinCallRequest request)
    {
        Request = request;

        Title = "Join Request";
        Width = 360;
        Height = 430;
        CanResize = false;
        Topmost = true;
        ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.Parse("#15151c"));
        Foreground = Brushes.White;

        // Blank or whitespace display names fall back to the raw requester id for the caption and
        // initials.
        var displayName = string.IsNullOrWhiteSpace(request.RequesterDisplayName)
            ? request.RequesterId
            : request.RequesterDisplayName;
        var kind = request.IsVideo ? "Video call" : "Voice call";

        // ── Header ─────────────────────────────────────────────────────────
        var callIconHeader = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 26, 0, 0),
            Children =
            {
                new TextBlock { Text = request.IsVideo ? "🎥" : "🎤", FontSize = 16, Margin = new Thickness(0, 0, 6, 0) },
                new TextBlock { Text = "Request to join call", FontSize = 14, Opacity = 0.7 }
            }
        };

        // ── Avatar with pulse rings ────────────────────────────────────────
        var pulse1 = PulseRing();
        var pulse2 = PulseRing();
        var avatarCore = new Ellipse
        {
            Width = 104,
            Height = 104,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = new SolidColorBrush(ColorFor(string.IsNullOrEmpty(request.RequesterId) ? displayName : request.RequesterId))
        };
        // Grid children overlap in order, so both rings sit behind the filled circle and the
        // initials are drawn on top.
        var avatar = new Grid
        {
            Width = 148,
            Height = 148,
            Children =
            {
                pulse1,
                pulse2,
                avatarCore,
                new TextBlock
                {
                    Text = InitialsFor(displayName),
                    FontSize = 36,
                    FontWeight = FontWeight.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };

        // ── Caption ────────────────────────────────────────────────────────
        var caption = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                avatar,
                new TextBlock
                {
                    Text = $"{displayName} wants to join",
                    FontSize = 22,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 18, 0, 0)
                },
                new TextBlock
                {
                    Text = $"{kind} (group)",
                    FontSize = 13,
                    Opacity = 0.7,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 6, 0, 0)
                }
            }
        };

        // ── Buttons ────────────────────────────────────────────────────────
        var decline = ActionButton("✖", "Decline", "#b3261e");
        decline.Margin = new Thickness(0, 0, 16, 0);
        decline.Click += (_, _) => Finish(false);
        var accept = ActionButton("✔", "Accept", "#2e7d32");
        accept.Click += (_, _) => Finish(true);
        var actionBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 28),
            Children = { decline, accept }
        };

        // The header has no row set, so it stays in row 0 (Auto) above the stretching caption row
        // and the bottom button row.
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Children = { callIconHeader, caption, actionBar }
        };
        Grid.SetRow(caption, 1);
        Grid.SetRow(actionBar, 2);

        _pulseTimer.Tick += (_, _) =>
        {
            var t = (DateTime.UtcNow - _pulseStart).TotalSeconds;
            Animate(pulse1, t);
            // For the first 0.8 s this argument is negative, so the second ring holds its resting
            // pose until its first cycle starts.
            Animate(pulse2, t - (PulsePeriod.TotalSeconds / 2));
        };
        _timeoutTimer.Tick += (_, _) =>
        {
            // The timer is stopped first so it ticks only once, and the null check keeps an answer
            // already given from being overwritten.
            _timeoutTimer.Stop();
            if (Accepted is null)
            {
                Finish(false);
            }
        };

        // Both timers start only when the window is shown, so the 30 s timeout is measured from
        // display, not construction.
        Opened += (_, _) =>
        {
            _timeoutTimer.Start();
            _pulseTimer.Start();
        };
        Closed += (_, _) =>
        {
            _timeoutTimer.Stop();
            _pulseTimer.Stop();
        };
    }

    /// <summary>
    /// Close raises Closed, which stops both timers.
    /// </summary>
    private void Finish(bool accepted)
    {
        Accepted = accepted;
        Close();
    }

    /// <summary>
    /// Each ring is as large as the avatar grid and starts scaled to 0.75 about its centre,
    /// matching phase 0 of Animate.
    /// </summary>
    private static Ellipse PulseRing()
    {
        return new Ellipse
        {
            Width = 148,
            Height = 148,
            Stroke = new SolidColorBrush(Color.Parse("#5b8def")),
            StrokeThickness = 3,
            Opacity = 0.55,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            RenderTransform = new ScaleTransform(0.75, 0.75)
        };
    }

    /// <summary>
    /// Maps elapsed seconds to a position in the 1.6 s cycle and grows the ring from 0.75 to 1.18
    /// scale while fading it from 0.55 opacity to zero.
    /// </summary>
    private static void Animate(Ellipse ring, double seconds)
    {
        // A negative time means this ring's cycle has not begun yet; it is held at full size and
        // base opacity.
        if (seconds < 0)
        {
            ring.Opacity = 0.55;
            if (ring.RenderTransform is ScaleTransform resting)
            {
                resting.ScaleX = 1;
                resting.ScaleY = 1;
            }
            return;
        }

        // Example: 2.0 s gives 2.0 % 1.6 = 0.4, so phase 0.25, scale 0.75 + 0.43 × 0.25 = 0.8575
        // and opacity 0.55 × 0.75 = 0.4125.
        var phase = (seconds % PulsePeriod.TotalSeconds) / PulsePeriod.TotalSeconds;
        var scale = 0.75 + (1.18 - 0.75) * phase;
        if (ring.RenderTransform is ScaleTransform transform)
        {
            transform.ScaleX = scale;
            transform.ScaleY = scale;
        }
        ring.Opacity = 0.55 * (1 - phase);
    }

    /// <summary>
    /// Builds a fixed 130×46 button whose content is the glyph followed by the bold label, both in
    /// white on the given background.
    /// </summary>
    private static Button ActionButton(string glyph, string label, string colour)
    {
        var button = new Button
        {
            Width = 130,
            Height = 46,
            Background = new SolidColorBrush(Color.Parse(colour)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        button.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new TextBlock
                {
                    Text = glyph,
                    FontSize = 16,
                    Foreground = Brushes.White,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                },
                new TextBlock
                {
                    Text = label,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };
        return button;
    }

    /// <summary>
    /// ColorFor picks from these eight entries by hash, so a given identity always gets the same
    /// colour.
    /// </summary>
    private static readonly string[] AvatarColors =
    {
        "#5b8def", "#e2664f", "#9c6ade", "#2bb673", "#e0a32e",
        "#3aafa9", "#c2536b", "#6f7bf7"
    };

    /// <summary>
    /// Computes a polynomial string hash (hash × 31 + character), which wraps on overflow under
    /// C#'s default unchecked arithmetic. Example: "ab" gives 97, then 97 × 31 + 98 = 3105, and
    /// 3105 % 8 = 1 selects "#e2664f".
    /// </summary>
    private static Color ColorFor(string identity)
    {
        var hash = 0;
        foreach (var ch in identity)
        {
            hash = (hash * 31) + ch;
        }
        // The remainder lies between -7 and 7, so taking its absolute value always gives a valid
        // index even when the hash is negative.
        return Color.Parse(AvatarColors[Math.Abs(hash % AvatarColors.Length)]);
    }

    private static string InitialsFor(string name)
    {
        // A null name becomes "?", and surrounding whitespace is removed before splitting.
        var trimmed = (name ?? "?").Trim();
        // Passing a null separator array splits on any whitespace, and empty entries are dropped.
        var parts = trimmed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return "?";
        }
        if (parts.Length == 1)
        {
            // A single word yields its first two letters upper-cased, for example "north" → "NO",
            // or the word itself if it has only one character.
            return parts[0].Length < 2
                ? parts[0].ToUpperInvariant()
                : parts[0].Substring(0, 2).ToUpperInvariant();
        }
        // With several words, the first letters of the first and last words are used, so "north
        // west gate" → "NG".
        return $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant();
    }
}
