using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using GarvaRio.Core.Interfaces;
using GarvaRio.Desktop.Services;
using Telnotor.Common.enums;
using Telnotor.Common.Models;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// The incoming-call screen: a small window asking the recipient to accept or
/// refuse. Shown instead of launching LiveKit – accepting happens here, and
/// only then is the native LiveKit window opened.
/// </summary>
public sealed class IncomingCallWindow : Window
{
    /// <summary>True once the recipient accepted; false for a refusal
    /// or a timeout. Null while the window is still open or when the caller
    /// cancelled.</summary>
    public bool? Accepted { get; private set; }
    /// <summary>
    /// Set only by the timeout tick, so a decline can report no answer instead of an explicit
    /// refusal.
    /// </summary>
    public bool TimedOut { get; private set; }

    /// <summary>
    /// An unanswered invite is refused after 45 seconds; the clock starts when the window opens,
    /// not when it is constructed.
    /// </summary>
    private readonly DispatcherTimer _timeout = new() { Interval = TimeSpan.FromSeconds(45) };

    public IncomingCallWindow(CallInvite invite)
    {
        Title = "Incoming call";
        Width = 360;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Takes the first letter of at most two space-separated words, so "Ana Maria Lopez" gives
        // "AM". A null name shows "?", but a name of only spaces gives an empty string.
        var initials = string.Concat((invite.CallerDisplayName ?? "?")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpperInvariant(p[0])));

        var avatar = new Border
        {
            Width = 72,
            Height = 72,
            CornerRadius = new CornerRadius(36),
            Background = new SolidColorBrush(Color.Parse("#1565C0")),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = initials,
                Foreground = Brushes.White,
                FontSize = 26,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        // The accept icon reflects the call type so the recipient can tell video from voice before
        // answering.
        var accept = RoundButton(invite.IsVideo ? MaterialIconKind.Video : MaterialIconKind.Phone, "#2E7D32", "Accept");
        var decline = RoundButton(MaterialIconKind.PhoneHangup, "#C62828", "Decline");
        accept.Click += (_, _) => Finish(true);
        decline.Click += (_, _) => Finish(false);

        Content = new StackPanel
        {
            Margin = new Thickness(28),
            Spacing = 14,
            Children =
            {
                avatar,
                new TextBlock
                {
                    Text = invite.CallerDisplayName,
                    FontSize = 18,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                new TextBlock
                {
                    Text = invite.IsVideo ? "Incoming video call…" : "Incoming voice call…",
                    Opacity = 0.7,
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 40,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 10, 0, 0),
                    Children = { decline, accept }
                }
            }
        };

        // TimedOut must be set before Finish, because Finish closes the window and the
        // orchestrator reads both values after Closed fires.
        _timeout.Tick += (_, _) => { TimedOut = true; Finish(false); };
        // Starting on Opened keeps the full 45 seconds visible to the user even if showing the
        // window is delayed.
        Opened += (_, _) => _timeout.Start();
        // Stopping on every close, including a remote cancel, keeps a late tick from firing Finish
        // on a closed window.
        Closed += (_, _) => _timeout.Stop();
        // Closing the window from its title bar is a refusal, as the Decline button is; only Finish
        // and CloseRemotely close it from code.
        Closing += (_, e) => { if (!e.IsProgrammatic) Accepted = false; };
    }

    /// <summary>Called when the caller cancelled before we answered.</summary>
    public void CloseRemotely()
    {
        // Null tells the orchestrator to send neither an accept nor a decline for a call the
        // caller already withdrew.
        Accepted = null;
        Close();
    }

    /// <summary>
    /// Every local outcome goes through here so Accepted is set before Closed is raised.
    /// </summary>
    private void Finish(bool accepted)
    {
        Accepted = accepted;
        Close();
    }

    private static Button RoundButton(MaterialIconKind kind, string colour, string tip)
    {
        var button = new Button
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(28),
            Background = new SolidColorBrush(Color.Parse(colour)),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = new MaterialIcon { Kind = kind, Width = 26, Height = 26, Foreground = Brushes.White }
        };
        ToolTip.SetTip(button, tip);
        return button;
    }
}
