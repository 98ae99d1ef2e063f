namespace GarvaRio.WPF.Services.RemoteControl;

using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using GarvaRio.Core.RemoteControl;

/// <summary>
/// The windows Telnotor draws on YOUR machine, and that the controller's screen capture must never see.
/// Their handles are kept here so a window can be checked against them by walking up to its root and owners.
/// </summary>
public static class RemoteControlProtectedWindows
{
    /// <summary>
    /// Type names of Telnotor's own windows; a window of one of these types is registered when it loads.
    /// </summary>
    private static readonly HashSet<string> ProtectedTypes = new(StringComparer.Ordinal)
    {
        "LiveKitCallWindow", "SelfTestCallWindow", "IncomingCallWindow", "JoinRequestWindow",
        "RemoteControlBanner", "RemoteControlConsentPrompt", "RemoteControlProbeMarker",
        "LockScreenWindow", "AppLockSettingsWindow", "LoginWindow", "SettingsWindow", "ProfileWindow",
    };

    /// <summary>
    /// Used as a thread-safe set of handles. The byte value is never read.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, byte> Handles = new();
    private static bool _registered;

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint cmd);

    private const uint GA_ROOT = 2;
    private const uint GW_OWNER = 4;

    /// <summary>
    /// Auto-tags every WPF window of a protected type once it has loaded, and drops it again when it closes.
    /// </summary>
    public static void Register()
    {
        // The class handler is attached once only. A second attach would register every loaded
        // window twice.
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
        {
            if (s is not Window w || !ProtectedTypes.Contains(w.GetType().Name)) return;
            var h = new WindowInteropHelper(w).Handle;
            // A window with no HWND yet has nothing to register.
            if (h == nint.Zero) return;
            Handles[h] = 0;
            // The handle is captured at load time and removed on close, so a later unrelated
            // window cannot match a stale entry.
            w.Closed += (_, _) => Handles.TryRemove(h, out var _);
        }));
    }

    public static void Protect(Window w)
    {
        // EnsureHandle creates the HWND before Show, so the window is in the set before it first
        // paints.
        var h = new WindowInteropHelper(w).EnsureHandle();
        Handles[h] = 0;
        w.Closed += (_, _) => Handles.TryRemove(h, out _);
    }

    /// <summary>
    /// True when the ROOT ancestor of <paramref name="hwnd"/> (GetAncestor), or one of its owners in a BOUNDED
    /// owner walk of at most 16 steps, is a registered Telnotor window.
    /// </summary>
    public static bool IsProtected(nint hwnd)
    {
        // A zero handle is never protected, so the walk never starts from the desktop.
        if (hwnd == nint.Zero) return false;
        var root = GetAncestor(hwnd, GA_ROOT);
        // GetAncestor gives zero when it finds no root, and then the handle itself is checked.
        if (root == nint.Zero) root = hwnd;
        // Bounded owner walk: it stops at the first handle without an owner or after 16 steps. For
        // example, a dropdown popup owned by a protected dialog is found on step 2. A long or
        // looping owner chain cannot hang the check.
        for (int w = 0; root != nint.Zero && w < 16; root = GetWindow(root, GW_OWNER), w++)
        {
            if (Handles.ContainsKey(root)) return true;
        }
        return false;
    }
}

/// <summary>
/// The always-visible red strip on the sharer's screen while remote control is ACTIVE.
/// WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW: it must never steal focus and must stay out of the taskbar and
/// Alt+Tab. It is centred at the top of the chosen monitor using Win32 device-pixel coordinates.
/// </summary>
internal sealed class RemoteControlBanner : Window
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOACTIVATE = 0x0010;
    private static readonly nint HWND_TOPMOST = new(-1);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    public event Action? StopClicked;
    public event Action? KeepClicked;

    private readonly TextBlock _text;
    private readonly Button _keep;
    private readonly MonitorInfo _monitor;
    private bool _allowClose;

    public RemoteControlBanner(string controllerName, MonitorInfo monitor, bool place = true)
    {
        // place=false -> the banner only paints; the Loaded/SizeChanged re-placement below is not attached.
        _text = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _keep = MakeButton("Keep control on", "#2E7D32");
        _monitor = monitor;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        Title = "Telnotor remote control";
        _text.Text = $"{controllerName} is controlling your screen";

        var stop = MakeButton("Stop  (Ctrl+Alt+Shift+S)", "#C62828");
        stop.Click += (_, _) => StopClicked?.Invoke();
        _keep.Visibility = Visibility.Collapsed;
        _keep.Click += (_, _) => { _keep.Visibility = Visibility.Collapsed; KeepClicked?.Invoke(); };

        var bar = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x8A, 0x1C, 0x1C)),
            BorderBrush = Brushes.White, BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(0, 0, 10, 10),
            Padding = new Thickness(16, 8, 10, 8),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { new TextBlock { Text = "● ", Foreground = Brushes.White, FontSize = 13, VerticalAlignment = VerticalAlignment.Center }, _text, _keep, stop },
            },
        };
        Content = bar;
        // Placing again on SizeChanged keeps the banner centred after AskToRenew or Renewed
        // changes the text width.
        if (place) Loaded += (_, _) => Place();
        if (place) SizeChanged += (_, _) => Place();
        // Every close is cancelled, including Alt+F4, until CloseForReal sets the flag.
        Closing += (_, e) => { if (!_allowClose) e.Cancel = true; };
    }

    public void AskToRenew()
    {
        // The suffix is appended to the current text. Renewed rebuilds the text and drops it.
        _text.Text += "  ·  ends in 1 minute";
        _keep.Visibility = Visibility.Visible;
    }

    public void Renewed(string controllerName) => _text.Text = $"{controllerName} is controlling your screen";

    public void KeepOnTop()
    {
        var h = new WindowInteropHelper(this).Handle;
        // Brings the banner back to the top of the topmost band without moving, resizing or
        // activating it. Before the HWND exists this does nothing.
        if (h != nint.Zero) SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
    }

    public void CloseForReal()
    {
        // The flag must be set before Close, or the Closing handler cancels it.
        _allowClose = true;
        Close();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var h = new WindowInteropHelper(this).Handle;
        // This can only run once the HWND exists. The existing extended styles are kept and the
        // no-activate and tool-window bits are OR'd in.
        SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
    }

    private void Place()
    {
        var h = new WindowInteropHelper(this).Handle;
        if (h == nint.Zero) return;
        // ActualWidth is in DIPs; convert to device pixels with the window's own DPI so the centring is right on
        // a scaled secondary monitor, then x/y (device px, Win32) are used raw.
        var dpi = VisualTreeHelper.GetDpi(this);
        // ActualWidth is in DIPs and SetWindowPos wants device pixels. For example, a 300 DIP
        // banner at 150% is 450 px, which gives x = X + (1920 - 450) / 2 = X + 735.
        var actualW = (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX);
        // Math.Max pins the banner to the monitor's left edge when it is wider than the monitor.
        // SWP_NOSIZE keeps the WPF-computed size.
        SetWindowPos(h, HWND_TOPMOST,
            _monitor.X + Math.Max(0, (_monitor.Width - actualW) / 2), _monitor.Y,
            0, 0, SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>
    /// Focusable=false lets clicks on the banner leave keyboard focus where it was. The consent
    /// prompt turns focus back on for its own buttons.
    /// </summary>
    internal static Button MakeButton(string text, string hex) => new()
    {
        Content = text, Margin = new Thickness(12, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4),
        Foreground = Brushes.White, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
        BorderBrush = Brushes.White, BorderThickness = new Thickness(1), FontSize = 12,
        FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand, Focusable = false,
    };

}

/// <summary>
/// The consent dialog. An OWN window, never a MessageBox and never a modal: it is shown with Show() and the
/// answer comes back through a task. No answer within 30 seconds counts as Deny, and so do Esc and closing it.
/// </summary>
internal sealed class RemoteControlConsentPrompt : Window
{
    private readonly TaskCompletionSource<bool> _answer;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private int _secondsLeft;

    private RemoteControlConsentPrompt(string question, string detail)
    {
        _answer = new TaskCompletionSource<bool>();
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _secondsLeft = 30;

        WindowStyle = WindowStyle.ThreeDBorderWindow;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Title = "Remote control";
        SetResourceReference(BackgroundProperty, "SurfaceBrush");

        var countdown = new TextBlock { FontSize = 11, Margin = new Thickness(0, 10, 0, 0), Opacity = 0.7 };
        countdown.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        void ShowCountdown() => countdown.Text = $"No answer in {_secondsLeft} s means No.";
        ShowCountdown();

        var allow = RemoteControlBanner.MakeButton("Allow", "#2E7D32");
        var deny = RemoteControlBanner.MakeButton("Deny", "#5F6368");
        // MakeButton makes its buttons non-focusable. Both prompt buttons need focus for keyboard
        // answers.
        allow.Focusable = deny.Focusable = true;
        // Enter and Esc both press Deny, so a stray keystroke can never allow control.
        deny.IsDefault = true; deny.IsCancel = true; // Esc / Enter = no
        allow.Click += (_, _) => Finish(true);
        deny.Click += (_, _) => Finish(false);

        var body = new TextBlock
        {
            Text = question, FontSize = 15, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 380,
        };
        body.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        var hint = new TextBlock
        {
            Text = detail,
            FontSize = 12.5, TextWrapping = TextWrapping.Wrap, MaxWidth = 380, Margin = new Thickness(0, 8, 0, 0),
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        panel.Children.Add(body);
        panel.Children.Add(hint);
        panel.Children.Add(countdown);
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0), Children = { deny, allow },
        });
        Content = panel;

        _timer.Tick += (_, _) =>
        {
            // The timer ticks once a second from 30. At tick 30 the count reaches 0 and the prompt
            // denies. Ticks 1 to 29 show 29 down to 1 s.
            if (--_secondsLeft <= 0) Finish(false); // ran out = No
            else ShowCountdown();
        };
        // Closing by any route, including the title-bar X, stops the timer and resolves the task
        // as Deny if it is still open.
        Closed += (_, _) => { _timer.Stop(); _answer.TrySetResult(false); };
        _timer.Start();
    }

    private void Finish(bool allowed)
    {
        // The answer is set before Close. The Closed handler's TrySetResult(false) is then a
        // no-op, so Allow is not overwritten.
        _answer.TrySetResult(allowed);
        Close();
    }

    internal static RemoteControlConsentPrompt Create(string controllerName, bool theyAsked)
        => new(theyAsked
                ? $"{controllerName} is asking to control your screen"
                : $"Give {controllerName} control of your screen?",
            $"{controllerName} will be able to use your mouse and keyboard on the screen you are sharing. " +
            "You can take control back at any moment: press Ctrl+Alt+Shift+S, press Esc three times, or click Stop on the red bar.");

    public static Task<bool> AskAsync(string controllerName, bool theyAsked)
    {
        var w = new RemoteControlConsentPrompt(
            theyAsked
                ? $"{controllerName} is asking to control your screen"
                : $"Give {controllerName} control of your screen?",
            $"{controllerName} will be able to use your mouse and keyboard on the screen you are sharing. " +
            "You can take control back at any moment: press Ctrl+Alt+Shift+S, press Esc three times, or click Stop on the red bar.");
        // Show is non-modal. The caller awaits the returned task instead of blocking the
        // dispatcher.
        w.Show();
        // Activate gives the prompt focus, so Enter and Esc reach Deny straight away.
        w.Activate();
        return w._answer.Task;
    }
}

/// <summary>
/// A small chromeless always-on-top window filled with a colour the controller recognises, shown for the
/// blank-capture capability probe.
/// </summary>
internal sealed class RemoteControlProbeMarker : Window
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const uint SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    private readonly MonitorInfo _monitor;

    public RemoteControlProbeMarker(MonitorInfo monitor, (byte R, byte G, byte B) colour)
    {
        _monitor = monitor;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Width = Height = 40;
        // Starting far off-screen keeps the marker from flashing at a default position before it
        // is placed.
        Left = Top = -30000; // real coordinates assigned in OnSourceInitialized
        Background = new SolidColorBrush(Color.FromRgb(colour.R, colour.G, colour.B));
        Title = "Telnotor";
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var h = new WindowInteropHelper(this).Handle;
        // This is applied after the HWND exists, like the banner, so the marker never takes focus
        // or shows up in the taskbar or Alt+Tab.
        SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        // Horizontally centred, a tenth of the way down the chosen display.
        var size = Math.Max(48, (int)(_monitor.Height * MonitorProbe.SizeOfHeight));
        var x = _monitor.X + (int)(_monitor.Width * MonitorProbe.CentreX) - size / 2;
        var y = _monitor.Y + (int)(_monitor.Height * MonitorProbe.CentreY) - size / 2;
        // -1 is HWND_TOPMOST. The size given here replaces the 40-DIP Width and Height set in the
        // constructor.
        SetWindowPos(h, new nint(-1), x, y, size, size, SWP_NOACTIVATE);
    }
}
