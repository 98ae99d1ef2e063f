/*
 * Builds small dialog windows that all work the same way: Build makes a titled window with an
 * empty body panel and a right-aligned button row, and each public method fills both panels. The
 * button handlers write the user's choice into a local variable, the method awaits the window
 * closing, and then it returns that variable. Closing the window any other way leaves the variable
 * at its starting value, which callers read as the negative answer. ShowOwnedAsync either shows
 * the window modal on MacPaths.MainWindow or shows it standalone and turns its close into an
 * awaitable task.
 */
namespace GarvaRio.Desktop.Views;

using System;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>
/// Small modal windows: answering a yes/no, entering a line of text, picking an
/// expiry and choosing from a list. Each returns once the user has made their choice.
/// </summary>
public static class MessageDialog
{
    /// <summary>A yes/no confirmation. Modal when an owner is supplied.</summary>
    public static Task<bool> ShowAsync(string title, string message, string yesText)
        => ShowAsync(title, message, yesText, null);

    /// <summary>
    /// With yesText there are two buttons: an accented yes that sets true, and a No. Without
    /// yesText there is only an accented OK, so the result is always false. A visible owner passed
    /// in is used directly; otherwise ShowOwnedAsync chooses how to show the window.
    /// </summary>
    public static async Task<bool> ShowAsync(string title, string message, string? yesText = null, Window? owner = null)
    {
        var result = false;
        var dialog = Build(title, out var body, out var buttons);
        body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 });
        if (yesText is not null)
            buttons.Children.Add(Button(yesText, () => { result = true; dialog.Close(); }, accent: true));
        buttons.Children.Add(Button(yesText is null ? "OK" : "No", () => dialog.Close(), accent: yesText is null));

        if (owner is not null && owner.IsVisible)
            await dialog.ShowDialog(owner);
        else
            await ShowOwnedAsync(dialog);
        return result;
    }

    /// <summary>A labelled text box plus OK/Cancel.</summary>
    public static async Task<string> AskTextAsync(string title, string prompt, string defaultValue)
    {
        // Cancel and closing the window both leave this empty, so they return the same value as OK
        // on an empty box.
        var result = string.Empty;
        var dialog = Build(title, out var body, out var buttons);

        var box = new TextBox { Text = defaultValue, MinWidth = 360 };

        body.Children.Add(new TextBlock { Text = prompt });
        body.Children.Add(box);

        // Null text from the box is read as empty, so OK always yields a non-null string.
        buttons.Children.Add(Button("OK", () => { result = box.Text ?? string.Empty; dialog.Close(); }, accent: true));
        buttons.Children.Add(Button("Cancel", () => dialog.Close(), accent: false));

        await ShowOwnedAsync(dialog);
        return result;
    }

    /// <summary>
    /// Picks how long a message should last before clearing itself. Both "Don't clear"
    /// and Cancel return <c>null</c>.
    /// </summary>
    public static async Task<DateTime?> PickExpiryAsync(string title)
    {
        // Cancel and closing the window both leave this null, which is the same value the Don't
        // clear choice sets.
        DateTime? result = default;
        var dialog = Build(title, out var body, out var buttons);

        // Every choice is a local time from this one reading of the clock. Today and Tomorrow end
        // one minute before midnight. For This week on a Wednesday (DayOfWeek 3) the offset is 8 -
        // 3 = 5, which gives next Monday 00:00 minus one minute, so Sunday 23:59. On a Sunday the
        // offset is 8 - 7 = 1, which gives 23:59 that same day.
        var now = DateTime.Now;
        (string Label, DateTime? When)[] choices =
        [
            ("1 hour", now.AddHours(1)),
            ("4 hours", now.AddHours(4)),
            ("Today", now.Date.AddDays(1).AddMinutes(-1)),
            ("Tomorrow", now.Date.AddDays(2).AddMinutes(-1)),
            // Rest of this calendar week: through Sunday, to end of day.
            ("This week", now.Date.AddDays(8 - (now.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)now.DayOfWeek))
                                  .AddMinutes(-1)),
            ("Don't clear", null)
        ];

        var column = new StackPanel { Spacing = 6 };
        foreach (var (label, when) in choices)
        {
            var pick = new Button
            {
                Content = label,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                MinWidth = 260
            };
            // Each foreach iteration has its own deconstructed when, so every button sets its own
            // time.
            pick.Click += (_, _) => { result = when; dialog.Close(); };
            column.Children.Add(pick);
        }
        body.Children.Add(column);

        buttons.Children.Add(Button("Cancel", () => dialog.Close(), accent: false));
        await ShowOwnedAsync(dialog);
        return result;
    }

    /// <summary>Returns the index of the chosen entry, or -1 for Cancel.</summary>
    public static async Task<int> ChooseAsync(string title, string message, params string[] choices)
    {
        // Stays -1 on Cancel, on a window close, or when choices is empty and only Cancel is
        // shown.
        var result = -1;
        var dialog = Build(title, out var body, out var buttons);
        body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 });

        for (var i = 0; i < choices.Length; i++)
        {
            // The for-loop variable is shared by every closure and would read choices.Length after
            // the loop, so each iteration captures its own copy.
            var index = i;
            var pick = new Button
            {
                Content = choices[i],
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                MinWidth = 280
            };
            // Only the first choice gets the accent class.
            if (i == 0) pick.Classes.Add("accent");
            pick.Click += (_, _) => { result = index; dialog.Close(); };
            body.Children.Add(pick);
        }

        buttons.Children.Add(Button("Cancel", () => dialog.Close(), accent: false));
        await ShowOwnedAsync(dialog);
        return result;
    }

    private static Window Build(string title, out StackPanel body, out StackPanel buttons)
    {
        body = new StackPanel { Spacing = 10 };
        buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };

        var root = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 18,
            Children =
            {
                new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold },
                body,
                buttons
            }
        };
        return new Window
        {
            Title = title,
            Content = root,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
    }

    private static Button Button(string text, Action click, bool accent)
    {
        // Fully qualified because inside this class the name Button resolves to this method.
        var button = new Avalonia.Controls.Button { Content = text, MinWidth = 80 };
        if (accent) button.Classes.Add("accent");
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Owned by the main window when it is up; otherwise shown standalone.
    /// An MVVM handler has no visual root of its own.
    /// </summary>
    private static Task ShowOwnedAsync(Window dialog)
    {
        var owner = GarvaRio.Desktop.Services.MacPaths.MainWindow;
        // Shows the window standalone when there is no main window or it is not visible.
        return owner is null || !owner.IsVisible ? ShowStandaloneAsync(dialog) : dialog.ShowDialog(owner);
    }

    private static Task ShowStandaloneAsync(Window dialog)
    {
        // Show returns at once, so the Closed event completes this source, and callers await its
        // task as they would ShowDialog.
        var closed = new TaskCompletionSource();
        dialog.Closed += (_, _) => closed.TrySetResult();
        // With no owner to centre on, the window centres on the screen.
        dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.Show();
        return closed.Task;
    }
}
