namespace GarvaRio.Desktop.Views;

using System;
using System.Diagnostics;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using System.Threading.Tasks;

/// <summary>
/// Helpers shared by the meeting surfaces. Keeps the UI consistent: the same small
/// bordered panels, section headings and action chips wherever they appear.
/// </summary>
internal static class MeetingUi
{
    /// <summary>Solid brush from a hex string.</summary>
    public static IBrush Hex(string hex) => new SolidColorBrush(Color.Parse(hex));

    /// <summary>
    /// One shared cursor instance, reused by every chip.
    /// </summary>
    public static readonly Cursor Hand = new(StandardCursorType.Hand);

    /// <summary>The small heading every panel in the meeting UI uses.</summary>
    public static TextBlock Section(string text) => new TextBlock
    {
        Text = text,
        FontSize = 11,
        FontWeight = FontWeight.Bold,
        VerticalAlignment = VerticalAlignment.Center
    }.Themed(TextBlock.ForegroundProperty, "AccentTextBrush");

    /// <summary>
    /// A wrapping themed text block; brush names a theme resource key, not a colour.
    /// </summary>
    public static TextBlock Text(string text, double size = 13, string brush = "TextPrimaryBrush") => new TextBlock
    {
        Text = text,
        FontSize = size,
        TextWrapping = TextWrapping.Wrap
    }.Themed(TextBlock.ForegroundProperty, brush);

    /// <summary>A themed rounded panel wrapping one report or one group of related fields.</summary>
    public static Border Card(Control child, double padding = 10) => new Border
    {
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(padding),
        Child = child
    }.Themed(Border.BackgroundProperty, "SurfaceBrush").Themed(Border.BorderBrushProperty, "DividerBrush");

    /// <summary>A small label used for the action chips along each report's edge.</summary>
    public static Button Chip(string text, Action click, string foreground = "AccentTextBrush",
                              string background = "SelectedBackgroundBrush", double hPad = 10, double vPad = 3)
    {
        // MinHeight is zeroed so the small padding governs the height instead of the default
        // button minimum.
        var chip = new Button { Content = text, FontSize = 11, Padding = new Thickness(hPad, vPad),
                                BorderThickness = new Thickness(0), Cursor = Hand, CornerRadius = new CornerRadius(4),
                                MinHeight = 0, VerticalAlignment = VerticalAlignment.Center }
            .Themed(Button.BackgroundProperty, background).Themed(Button.ForegroundProperty, foreground);
        // The handler takes no sender or event arguments, so one callback can be shared by chips
        // without caring which raised it.
        chip.Click += (_, _) => click();
        return chip;
    }

    /// <summary>A chip with a FIXED colour pair, for the handful of caption colours that
    /// mean something specific (green present, red absent, ...) regardless of theme.</summary>
    public static Button FixedChip(string text, Action click, string background, string foreground)
    {
        // Colours are parsed from hex and set directly rather than themed, so they stay the same
        // in every theme; a malformed hex string throws here at build time.
        var chip = new Button { Content = text, FontSize = 11, Padding = new Thickness(10, 3),
                                BorderThickness = new Thickness(0), Cursor = Hand, CornerRadius = new CornerRadius(4),
                                MinHeight = 0, Background = Hex(background), Foreground = Hex(foreground) };
        chip.Click += (_, _) => click();
        return chip;
    }

    /// <summary>The "AI-generated" badge shown on every report, so the note is never
    /// mistaken for a human-recorded fact.</summary>
    public static Border AiBadge() => new Border
    {
        Background = Hex("#FFF8E1"), BorderBrush = Hex("#E0B84D"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 3),
        VerticalAlignment = VerticalAlignment.Top,
        Child = new TextBlock { Text = "✨ AI-generated", FontSize = 10, Foreground = Hex("#8A6D1B") }
    };

    /// <summary>Opens a url or file in the OS's own handler.</summary>
    public static void OpenExternal(string target)
    {
        try
        {
            // On macOS the target goes to the "open" command as a single argument; elsewhere shell
            // execution hands it to the OS's default handler.
            if (OperatingSystem.IsMacOS())
                Process.Start("open", new[] { target });
            else
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failed launch is logged and swallowed, so callers never see an exception and get
            // no signal that nothing opened.
            Program.Log($"[Open] {target}: {ex.Message}");
        }
    }

    /// <summary>A single-button notice.</summary>
    public static Task ShowMessageAsync(Window owner, string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        }.Themed(Window.BackgroundProperty, "AppBackgroundBrush");

        var ok = new Button { Content = "OK", MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right };
        ok.Classes.Add("accent");
        ok.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 18,
            Children =
            {
                new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 },
                ok
            }
        };
        // Only shows the dialog modally when the owner is on screen; ShowDialog on a hidden owner
        // would fail, so a hidden owner gets a completed task and the notice is dropped without
        // being shown.
        return owner.IsVisible ? dialog.ShowDialog(owner) : Task.CompletedTask;
    }
}
