/*
 * Switches one WPF window into a borderless, non-resizable, topmost view that covers its monitor,
 * and restores it later. Set is the only public way in. Enter snapshots style, resize mode, state,
 * topmost flag and normal bounds into fields. Leave writes that snapshot back. The _on flag makes
 * Leave run only after an Enter.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GarvaRio.WPF.Services.RemoteControl;

/// <summary>
/// Toggles a window into a chromeless, topmost, cover-the-monitor
/// fullscreen view and back again.
/// </summary>
internal sealed class WindowFullScreen
{
    private readonly Window _window;
    /// <summary>
    /// True between Enter and Leave; Set compares against it, so repeated calls with the same value
    /// do nothing.
    /// </summary>
    private bool _on;
    private WindowStyle _style;
    private ResizeMode _resize;
    private WindowState _state;
    private bool _topmost;
    /// <summary>
    /// Normal-state rectangle that Leave reapplies; it comes from RestoreBounds when the window was
    /// maximized.
    /// </summary>
    private Rect _bounds;

    public WindowFullScreen(Window window)
    {
        _window = window;
    }

    public bool IsOn => _on;

    public void Set(bool on)
    {
        if (on == _on)
        {
            return;
        }

        if (on)
        {
            Enter();
        }
        else
        {
            Leave();
        }
    }

    private void Enter()
    {
        // Remember where we were so we can drop back into the app.
        _style = _window.WindowStyle;
        _resize = _window.ResizeMode;
        _state = _window.WindowState;
        _topmost = _window.Topmost;
        _bounds = new Rect(_window.Left, _window.Top, _window.Width, _window.Height);
        // When the window is maximized, RestoreBounds gives the size it had before maximizing, so
        // Leave can return to that rather than the maximized frame.
        if (_state == WindowState.Maximized)
        {
            _bounds = _window.RestoreBounds;
        }

        // The window is made Normal so the monitor-sized placement below becomes its normal
        // rectangle.
        _window.WindowState = WindowState.Normal;
        _window.WindowStyle = WindowStyle.None;
        _window.ResizeMode = ResizeMode.NoResize;
        _window.Topmost = true;

        var hwnd = new WindowInteropHelper(_window).Handle;
        // Chooses the monitor holding most of the window, falling back to the nearest one.
        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info))
        {
            // rcMonitor is the whole monitor in device pixels, taskbar included; e.g. Left=1920,
            // Top=0, Right=3840, Bottom=1080 places the window at (1920,0) sized 1920×1080.
            // SWP_FRAMECHANGED makes the removed border take effect.
            SetWindowPos(
                hwnd,
                HWND_TOPMOST,
                info.rcMonitor.Left,
                info.rcMonitor.Top,
                info.rcMonitor.Right - info.rcMonitor.Left,
                info.rcMonitor.Bottom - info.rcMonitor.Top,
                SWP_NOACTIVATE | SWP_FRAMECHANGED);
        }

        // Set even when the monitor lookup fails, so Leave still undoes the style changes made
        // above.
        _on = true;
    }

    private void Leave()
    {
        _on = false;
        // Saved values are restored in reverse of Enter: styles first, then geometry.
        _window.Topmost = _topmost;
        _window.WindowStyle = _style;
        _window.ResizeMode = _resize;
        // The saved normal bounds are reapplied first: Enter resized the normal window to the
        // monitor, so a maximized window would otherwise un-maximize to the monitor's size.
        _window.WindowState = WindowState.Normal;
        _window.Left = _bounds.Left;
        _window.Top = _bounds.Top;
        _window.Width = _bounds.Width;
        _window.Height = _bounds.Height;
        // Maximizing again after the bounds are set keeps _bounds as the restore rectangle.
        if (_state == WindowState.Maximized)
        {
            _window.WindowState = WindowState.Maximized;
        }
    }

    // --- Win32 plumbing -----------------------------------------------

    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_FRAMECHANGED = 0x0020;
    private static readonly IntPtr HWND_TOPMOST = new(-1);

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        /// <summary>
        /// Must hold the struct size before GetMonitorInfo is called, as Enter does.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
}
