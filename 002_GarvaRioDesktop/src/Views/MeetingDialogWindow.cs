using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// Shared plumbing for the meeting dialogs: one opener and one outcome
/// contract, so creating, editing and inviting behave identically.
/// 
/// Every dialog is one content column on the surface brush, with actions on
/// the right: the primary action rightmost, cancel quieter beside it.
/// </summary>
public abstract class MeetingDialogWindow : Window
{
    protected MeetingDialogWindow(string title, double width, double height)
    {
        Title = title;
        Width = width;
        Height = height;
        CanResize = false;
        // Centres on whichever window opened it.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = ThemeExtensions.Brush("SurfaceBrush");

        // Escape dismisses every meeting dialog as a cancel.
        KeyDown += (_, e) =>
        {
            // Other keys pass through untouched so the dialog's own controls still receive them.
            if (e.Key != Avalonia.Input.Key.Escape)
                return;
            // Marked handled so the Escape press does not travel further once it has closed the
            // dialog.
            e.Handled = true;
            Close(false);
        };
    }

    /// <summary>
    /// Three bands—heading, body, footer—with the body taking the slack.
    /// The window itself is never resizable at the edge.
    /// </summary>
    protected static Grid Layout(Control header, Control body, Control footer)
    {
        // Auto rows fit heading and footer to their content, and the star row gives the body all
        // remaining height.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        grid.Margin = new Avalonia.Thickness(24);
        grid.Children.Add(header);
        // The header is left in row 0 by default, so only body and footer need a row set.
        Grid.SetRow(body, 1);
        grid.Children.Add(body);
        Grid.SetRow(footer, 2);
        grid.Children.Add(footer);
        return grid;
    }

    protected static TextBlock Heading(string text) =>
        new TextBlock { Text = text, FontSize = 18, FontWeight = Avalonia.Media.FontWeight.Bold, TextWrapping = TextWrapping.Wrap }
            .Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");

    /// <summary>
    /// Intent made visual: a tinted MDI glyph ahead of the title and the quiet
    /// line of consequence beneath it.
    /// </summary>
    protected static StackPanel IconHeading(
        Material.Icons.MaterialIconKind icon, string title, string subtitle)
    {
        var titleRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        titleRow.Children.Add(new Material.Icons.Avalonia.MaterialIcon
        {
            Kind = icon, Width = 20, Height = 20,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 8, 0)
        }.Themed(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "ThemePrimaryBrush"));
        titleRow.Children.Add(new TextBlock
        {
            Text = title, FontSize = 17, FontWeight = Avalonia.Media.FontWeight.Bold,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        }.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush"));

        var panel = new StackPanel();
        panel.Children.Add(titleRow);
        panel.Children.Add(new TextBlock
        {
            Text = subtitle, FontSize = 11,
            Margin = new Avalonia.Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap
        }.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush"));
        return panel;
    }

    /// <summary>Inline status line, meant to sit right above the action
    /// buttons so a message never scrolls out of sight.</summary>
    protected static TextBlock StatusLine() =>
        new TextBlock { Margin = new Avalonia.Thickness(0, 12, 0, 0), FontSize = 12, TextWrapping = TextWrapping.Wrap }
            .Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");

    /// <summary>The status line's brush vocabulary: red for failure, green for
    /// success, amber for outcomes the user should know about, gray for neutral.</summary>
    public static readonly IBrush ErrorBrush = new SolidColorBrush(Color.Parse("#CD5C5C"));
    public static readonly IBrush SuccessBrush = new SolidColorBrush(Color.Parse("#2E8B57"));
    public static readonly IBrush WarningBrush = new SolidColorBrush(Color.Parse("#FF8C00"));
    public static readonly IBrush NeutralBrush = Brushes.Gray;

    /// <summary>Sets the status line's text and colour.</summary>
    protected static void SetStatus(TextBlock line, string text, IBrush brush)
    {
        line.Text = text;
        line.Foreground = brush;
    }

    /// <summary>Cancel beside a primary action, aligned to the right.</summary>
    protected StackPanel Footer(Button primary, double topMargin = 16)
    {
        // Cancel is a flat, quieter button beside the primary.
        var cancel = new Button { Content = "Cancel" }
            .WithControlTheme("MaterialFlatButton")
            .Themed(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "TextSecondaryBrush");
        // Cancel always closes with false, the same outcome as Escape.
        cancel.Click += (_, _) => Close(false);
        // The left margin separates the primary from Cancel; the primary is added last so it sits
        // rightmost.
        primary.Margin = new Avalonia.Thickness(10, 0, 0, 0);

        var actions = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, topMargin, 0, 0)
        };
        actions.Children.Add(cancel);
        actions.Children.Add(primary);
        return actions;
    }

    protected static Button PrimaryButton(string text)
    {
        return new Button { Content = text, Classes = { "accent" }, MinWidth = 90 };
    }

    /// <summary>Duration as a pickable list of six lengths—15 min to two
    /// hours—with 30 minutes preselected. The minutes sit in each item's
    /// <c>Tag</c>, telling the choices apart independently of the label.</summary>
    protected static ComboBox DurationBox()
    {
        var box = new ComboBox { PlaceholderText = "Duration", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        foreach (var (label, minutes) in new[]
        {
            ("15 min", 15), ("30 min", 30), ("45 min", 45),
            ("1 hour", 60), ("1.5 hours", 90), ("2 hours", 120),
        })
        {
            box.Items.Add(new ComboBoxItem { Content = label, Tag = minutes });
        }
        // Keep this index in step with the list order: moving the 30-minute entry shifts the
        // default.
        box.SelectedIndex = 1; // 30 min
        return box;
    }

    /// <summary>
    /// Reads the minutes from Tag, not the label; with no selection, or a Tag that isn't an int, it
    /// returns 30 to match the preselected default.
    /// </summary>
    protected static int SelectedMinutes(ComboBox durationBox) =>
        durationBox.SelectedItem is ComboBoxItem { Tag: int minutes } ? minutes : 30;

    /// <summary>Selects the item whose <c>Tag</c> is <paramref name="minutes"/>,
    /// falling back to the 30-minute default when no item matches.</summary>
    protected static void SelectMinutes(ComboBox durationBox, int minutes)
    {
        for (int i = 0; i < durationBox.Items.Count; i++)
        {
            // Matches on the exact minute value, so an item only counts when its Tag is an int
            // equal to the request.
            if (durationBox.Items[i] is ComboBoxItem { Tag: int m } && m == minutes)
            {
                durationBox.SelectedIndex = i;
                return;
            }
        }
        // Index 1 is the 30-minute item; a length outside the six choices, such as 20, lands here.
        durationBox.SelectedIndex = 1;
    }

    /// <summary>Stock calendar date picker with the short date format.</summary>
    protected static CalendarDatePicker DatePickerBox(string placeholder) => new()
    {
        PlaceholderText = placeholder,
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        SelectedDateFormat = CalendarDatePickerFormat.Short,
    };

    /// <summary>Stock time picker with a 12-hour clock display.</summary>
    protected static TimePicker TimePickerBox() => new()
    {
        ClockIdentifier = "12HourClock",
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
    };

    /// <summary>Lays controls across equal columns with a 12-px spacer cell between each.</summary>
    protected static Grid Columns(params Control[] cells)
    {
        // Star columns are joined by fixed 12-px spacers, so three cells give "*,12,*,12,*" and
        // each cell takes an even index: 0, 2, 4. With no cells the string is empty and the grid
        // gets no columns.
        var definitions = string.Join(",12,", cells.Select(_ => "*"));
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(definitions) };
        for (var i = 0; i < cells.Length; i++)
        {
            // Doubling skips the spacer columns.
            Grid.SetColumn(cells[i], i * 2);
            grid.Children.Add(cells[i]);
        }
        return grid;
    }

    /// <summary>Opens over <paramref name="owner"/> and resolves with the outcome:
    /// true when the dialog's action committed, false when it was cancelled.</summary>
    public Task<bool> ShowOverAsync(Window? owner)
    {
        // When no owner is passed, the main window is tried before falling back to an unowned
        // window.
        owner ??= GarvaRio.Desktop.Services.MacPaths.MainWindow;
        // A hidden owner cannot host a modal dialog, so only a visible one takes the ShowDialog
        // path.
        if (owner != null && owner.IsVisible)
            return ShowDialog<bool>(owner);

        // No visible owner to be modal over: show the window unowned, centred
        // on the screen, and resolve with its result once it closes.
        var result = new TaskCompletionSource<bool>();
        // Show() returns at once, so the task resolves only from Closed; CloseWith stores the
        // outcome first, while Escape, Cancel and the title-bar close leave it false.
        Closed += (_, _) => result.TrySetResult(_closedResult);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Show();
        return result.Task;
    }

    /// <summary>
    /// Stays false unless CloseWith ran, so any other way of closing the unowned window reads as a
    /// cancel.
    /// </summary>
    private bool _closedResult;

    protected void CloseWith(bool result)
    {
        // Must be set before Close, since Close raises Closed synchronously and the unowned path
        // reads this field there.
        _closedResult = result;
        Close(result);
    }
}
