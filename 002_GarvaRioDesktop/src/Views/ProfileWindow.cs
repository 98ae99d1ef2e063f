/*
 * Builds a fixed-width, non-resizable window that shows one ChatUser: an avatar, the display name,
 * a status dot with its name, an optional status message, and a read-only email field with a copy
 * button. The constructor builds every control, top to bottom, into a single StackPanel.
 * BuildAvatar uses the user's picture when the converter returns a Bitmap; otherwise it draws a
 * coloured circle with an initial, using AvatarColorFor and InitialFor. CopyEmailAsync puts the
 * email on the clipboard and shows a notice, which a one-shot timer hides two seconds later.
 * Escape, the corner button and the bottom button each close the window.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Telnotor.Common.Models;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// Lightweight profile panel for a single user. We surface what we have and stay quiet
/// about the rest rather than inventing fields.
/// </summary>
public sealed class ProfileWindow : Window
{
    /// <summary>
    /// Twelve-entry palette indexed by hash modulo its length, so adding, removing or reordering
    /// entries changes the colour every existing name maps to.
    /// </summary>
    private static readonly string[] AvatarColors =
    {
        "#3F6FA6", "#B0506A", "#2E8B84", "#C0673A", "#6F5AA8", "#3E8FB0",
        "#4F8F4F", "#B8862B", "#4A5FA5", "#2F94A6", "#7A9A3E", "#7B5E50",
    };

    /// <summary>
    /// Kept so CopyEmailAsync can read the email when the button is clicked.
    /// </summary>
    private readonly ChatUser _user;
    /// <summary>
    /// Created hidden in the constructor; CopyEmailAsync makes it visible after a copy and its
    /// timer hides it again.
    /// </summary>
    private readonly TextBlock _copiedNotice;

    public ProfileWindow(ChatUser user)
    {
        _user = user;
        DataContext = user;
        Title = "Profile";
        Width = 340;
        // Width stays at 340 while height follows the body, so a long name or status message makes
        // the window taller rather than adding a scroll bar.
        SizeToContent = SizeToContent.Height;
        CanResize = false;

        // The body is a custom StackPanel, so we paint it the same way every other surface
        // in the app does.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Themed(Window.BackgroundProperty, "SurfaceBrush");
        // Keyboard counterpart to the two close buttons.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };

        // Close button in the corner.
        var closeButton = new Button
        {
            Width = 28, Height = 28, Padding = new Thickness(0), CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Right,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand), Content = new MaterialIcon
            {
                Kind = MaterialIconKind.Close, Width = 16, Height = 16,
            }.Themed(ForegroundProperty, "TextSecondaryBrush"),
        };
        closeButton.Themed(BackgroundProperty, "HoverBackgroundBrush");
        ToolTip.SetTip(closeButton, "Close (Esc)");
        closeButton.Click += (_, _) => Close();

        var body = new StackPanel { Margin = new Thickness(24, 18, 24, 22) };
        // Added first, and right-aligned inside the vertical stack, so it sits in the top-right
        // corner above the avatar.
        body.Children.Add(closeButton);
        body.Children.Add(BuildAvatar(user));

        body.Children.Add(new TextBlock
        {
            Text = user.DisplayName,
            FontSize = 19,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        }.Themed(TextBlock.ForegroundProperty, "TextPrimaryBrush"));

        // Status: a coloured dot + name, with the user's own status message as an italic detail.
        var statusBrush = Conv.StatusColour(user.Status);
        // The same brush fills the dot and colours the status text, so the two always match.
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 2),
            Children =
            {
                new Ellipse { Width = 9, Height = 9, Fill = statusBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) },
                new TextBlock { Text = Conv.StatusName(user.Status), FontSize = 13, Foreground = statusBrush },
            },
        });

        // Null or empty messages add no row, but a whitespace-only message still adds one.
        if (!string.IsNullOrEmpty(user.StatusMessage))
            body.Children.Add(new TextBlock
            {
                Text = user.StatusMessage,
                FontSize = 12,
                FontStyle = FontStyle.Italic,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 270,
                Margin = new Thickness(0, 4, 0, 0),
            }.Themed(TextBlock.ForegroundProperty, "AccentTextBrush"));

        // Email lives in a soft, rounded chip with its own copy button.
        var emailText = new TextBox
        {
            Text = user.Email,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            MinHeight = 0,
        }.Themed(ForegroundProperty, "TextPrimaryBrush");
        var copyButton = new Button
        {
            Width = 32, Height = 32, Padding = new Thickness(0), CornerRadius = new CornerRadius(16),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand), Content = new MaterialIcon
            {
                Kind = MaterialIconKind.ContentCopy, Width = 16, Height = 16,
            }.Themed(ForegroundProperty, "TextSecondaryBrush"),
        };
        ToolTip.SetTip(copyButton, "Copy email address");
        copyButton.Click += async (_, _) => await CopyEmailAsync();
        // The "*,Auto" columns give the copy button its own 32 px on the right and leave the rest
        // of the width to the email text.
        var emailGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        emailGrid.Children.Add(emailText);
        Grid.SetColumn(copyButton, 1);
        emailGrid.Children.Add(copyButton);

        // Its green is a fixed colour rather than a theme resource, so it looks the same in every
        // theme.
        _copiedNotice = new TextBlock
        {
            Text = "Copied to clipboard", FontSize = 11,
            Foreground = new SolidColorBrush(Color.Parse("#34A853")),
            Margin = new Thickness(2, 4, 0, 0),
            IsVisible = false,
        };

        body.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, 20, 0, 0),
            Children =
            {
                new TextBlock { Text = "EMAIL ADDRESS", FontSize = 10.5, FontWeight = FontWeight.SemiBold, Margin = new Thickness(2, 0, 0, 6) }
                    .Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush"),
                new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 2), Child = emailGrid }
                    .Themed(Border.BackgroundProperty, "HoverBackgroundBrush"),
                _copiedNotice,
            },
        });

        // The next statement reaches this button as body.Children[^1] to attach Close, so this
        // must stay the last child added before that line.
        body.Children.Add(new Button { Content = "Close", Classes = { "Flat" }, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) }
            .Themed(ForegroundProperty, "TextSecondaryBrush"));
        ((Button)body.Children[^1]).Click += (_, _) => Close();

        Content = body;
    }

    /// <summary>
    /// Returns an 88 px square grid holding a circle: the profile picture if one loads, else a
    /// palette colour with a white initial.
    /// </summary>
    private static Control BuildAvatar(ChatUser user)
    {
        const double size = 88;
        var grid = new Grid { Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 14) };

        // The converter is called directly. Any result that is not a Bitmap, including null, falls
        // through to the initial-based avatar.
        if (Conv.LocalBitmap.Convert(user.FullProfilePictureUrl, typeof(Bitmap), null, System.Globalization.CultureInfo.CurrentCulture) is Bitmap img)
        {
            // UniformToFill scales the image to cover the whole circle without distortion and
            // crops the overflow.
            grid.Children.Add(new Ellipse { Fill = new ImageBrush(img) { Stretch = Stretch.UniformToFill } });
            return grid;
        }

        var initial = InitialFor(user.DisplayName);
        grid.Children.Add(new Ellipse { Fill = new SolidColorBrush(Color.Parse(AvatarColorFor(user.DisplayName))) });
        grid.Children.Add(new TextBlock
        {
            Text = initial, FontSize = 34, FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
        return grid;
    }

    /// <summary>
    /// Null or empty names all share the first palette colour.
    /// </summary>
    private static string AvatarColorFor(string? name)
    {
        if (string.IsNullOrEmpty(name)) return AvatarColors[0];
        // Stable hash so the same user always gets the same shade across sessions and machines.
        unchecked
        {
            // 32-bit FNV-1a: the offset basis 2166136261 is XORed with each UTF-16 char and then
            // multiplied by the prime 16777619, wrapping modulo 2^32 because of unchecked. For
            // "A", this gives 3289118412; 3289118412 % 12 is 0, so "A" also gets "#3F6FA6". The
            // hash is case-sensitive, so "a" can land on a different shade.
            uint hash = 2166136261;
            foreach (var c in name) hash = (hash ^ c) * 16777619;
            return AvatarColors[hash % (uint)AvatarColors.Length];
        }
    }

    /// <summary>
    /// Picks the first letter anywhere in the name, so "  #42 bob" gives "B". A name with no
    /// letters falls back to its first character after leading quotes and spaces are stripped, so
    /// "'7" gives "7". Null or whitespace-only names give "?".
    /// </summary>
    private static string InitialFor(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        var first = name.FirstOrDefault(char.IsLetter);
        if (first != default) return first.ToString().ToUpper();
        var trimmed = name.TrimStart('"', '\'', ' ');
        // A name made only of quotes and spaces trims to empty here and also gets "?".
        return trimmed.Length > 0 ? trimmed[0].ToString().ToUpper() : "?";
    }

    /// <summary>
    /// Returns without doing anything when there is no email or the window has no clipboard. The
    /// notice appears only after the clipboard write has completed.
    /// </summary>
    private async System.Threading.Tasks.Task CopyEmailAsync()
    {
        if (string.IsNullOrEmpty(_user.Email)) return;
        // Clipboard comes from the window's TopLevel and can be null, so the pattern both checks
        // it and binds the non-null instance.
        if (Clipboard is not { } clipboard) return;
        await ClipboardExtensions.SetTextAsync(clipboard, _user.Email);
        _copiedNotice.IsVisible = true;
        // A one-shot dispatcher timer hides the notice on the UI thread after two seconds, with no
        // timer field to keep or stop.
        DispatcherTimer.RunOnce(() => _copiedNotice.IsVisible = false, TimeSpan.FromSeconds(2));
    }
}
