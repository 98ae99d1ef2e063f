/*
 * Builds a popup menu in code through chained calls, each appending one control to a single
 * vertical stack that is hosted in a transient flyout; ShowAt then opens it against an anchor
 * control. Clickable rows and emoji cells are plain borders that track the pointer themselves:
 * they highlight on enter, clear on exit, and on release mark the event handled, hide the flyout
 * and only then run the caller's action. The command-based overloads wrap an ICommand in a
 * CanExecute check and reuse the same row builder. Theme brushes are looked up once per menu
 * instance, when it is constructed.
 */
namespace GarvaRio.Desktop.Views;

using System;
using System.Collections.Generic;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

using Material.Icons;
using Material.Icons.Avalonia;

public sealed class WpfMenu
{
    /// <summary>
    /// Static and shared by every menu, so callers can pass it as the colour argument of Item or
    /// Dot.
    /// </summary>
    public static readonly IBrush Danger = new SolidColorBrush(Color.Parse("#E53935"));

    private readonly Flyout _flyout;
    private readonly IBrush Hover = ThemeExtensions.Brush("HoverBackgroundBrush");
    private readonly IBrush Muted = ThemeExtensions.Brush("TextSecondaryBrush");
    private readonly IBrush Divider = ThemeExtensions.Brush("DividerBrush");
    private readonly IBrush Text = ThemeExtensions.Brush("TextPrimaryBrush");
    private readonly StackPanel _rows = new();

    /// <summary>
    /// The width is fixed on the stack, not the flyout. At the default 200, a checked row leaves
    /// 200 − 30 padding − 24 leading − 16 tick = 130 px for its label.
    /// </summary>
    public WpfMenu(double width = 200)
    {
        _rows.Width = width;
        _flyout = new Flyout
        {
            ShowMode = FlyoutShowMode.Transient,
            Content = new Border
            {
                Background = ThemeExtensions.Brush("SurfaceBrush"),
                CornerRadius = new CornerRadius(8),
                BorderBrush = Divider,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0, 4),
                BoxShadow = BoxShadows.Parse("0 4 16 0 #33000000"),
                Child = _rows
            }
        };
        // Tags the presenter with a style class so styles can target this menu's popup chrome.
        _flyout.FlyoutPresenterClasses.Add("wpfMenu");
    }

    public WpfMenu Header(string text)
    {
        _rows.Children.Add(new TextBlock
        {
            Text = text.ToUpperInvariant(),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = Muted,
            Margin = new Thickness(15, 8, 15, 6)
        });
        return this;
    }

    public WpfMenu Emojis(IEnumerable<string> emojis, Action<string> onPick)
    {
        var wrap = new WrapPanel { Margin = new Thickness(8, 4) };
        foreach (var emoji in emojis)
        {
            var cell = new Border
            {
                Width = 32, Height = 32,
                CornerRadius = new CornerRadius(16),
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock
                {
                    Text = emoji, FontSize = 18,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            cell.PointerEntered += (_, _) => cell.Background = Hover;
            cell.PointerExited += (_, _) => cell.Background = Brushes.Transparent;
            // The cell closes the menu before running onPick, and marking the release handled
            // stops ancestors from reacting to it.
            cell.PointerReleased += (_, e) => { e.Handled = true; _flyout.Hide(); onPick(emoji); };
            wrap.Children.Add(cell);
        }
        _rows.Children.Add(wrap);
        return this;
    }

    public WpfMenu Separator()
    {
        _rows.Children.Add(new Border
        {
            Height = 1, Background = Divider, Margin = new Thickness(5, 4)
        });
        return this;
    }

    public WpfMenu Item(string text, MaterialIconKind icon, Action onClick,
                        IBrush? colour = null, bool isChecked = false)
    {
        // The icon falls back to the muted brush, while the label in Add falls back to primary
        // text, so uncoloured items show a dimmer icon beside a normal label.
        var leading = new MaterialIcon
        {
            Kind = icon, Width = 16, Height = 16,
            Foreground = colour ?? Muted
        };
        return Add(text, leading, onClick, colour, isChecked);
    }

    public WpfMenu Item(string text, MaterialIconKind icon, System.Windows.Input.ICommand command,
                        object? parameter = null, IBrush? colour = null, bool isChecked = false)
        => Item(text, icon, () =>
        {
            // If CanExecute returns false, the command is skipped silently, but releasing the row
            // still closes the menu.
            if (command.CanExecute(parameter)) command.Execute(parameter);
        }, colour, isChecked);

    public WpfMenu Dot(string text, IBrush dot, System.Windows.Input.ICommand command,
                       object? parameter, bool isChecked)
    {
        // A 10 px dot plus 3 px on each side takes up 16 px, the same width as the icons.
        var leading = new Ellipse { Width = 10, Height = 10, Fill = dot, Margin = new Thickness(3, 0) };
        return Add(text, leading, () =>
        {
            if (command.CanExecute(parameter)) command.Execute(parameter);
        }, null, isChecked);
    }

    // Leading column is fixed (24px) so every label aligns whether or not it has an icon.
    private WpfMenu Add(string text, Control leading, Action onClick,
                        IBrush? colour, bool isChecked)
    {
        var label = new TextBlock
        {
            Text = text, FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = colour ?? Text
        };
        var tick = new MaterialIcon
        {
            Kind = MaterialIconKind.Check, Width = 16, Height = 16,
            Foreground = ThemeExtensions.Brush("AccentTextBrush"),
            IsVisible = isChecked
        };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("24,*,Auto") };
        grid.Children.Add(leading);
        grid.Children.Add(label);
        grid.Children.Add(tick);
        Grid.SetColumn(label, 1);
        Grid.SetColumn(tick, 2);
        // This is set here because the leading control is supplied by the caller; it centres the
        // control vertically in the 36 px row.
        leading.VerticalAlignment = VerticalAlignment.Center;

        // Border (not Button) so pointer and press land on the same element;
        // menu closes on release, as a native menu does.
        var row = new Border
        {
            Height = 36,
            Padding = new Thickness(15, 0),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = grid
        };
        row.PointerEntered += (_, _) => row.Background = Hover;
        row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
        row.PointerReleased += (_, e) => { e.Handled = true; _flyout.Hide(); onClick(); };

        _rows.Children.Add(row);
        return this;
    }

    public void ShowAt(Control anchor, PlacementMode placement = PlacementMode.BottomEdgeAlignedLeft)
    {
        // Placement is reassigned on every call, so each ShowAt uses its own argument or the
        // default.
        _flyout.Placement = placement;
        _flyout.ShowAt(anchor);
    }
}
