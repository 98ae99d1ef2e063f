/*
 * Hosts a self-test page in a native web view and records the messages the page sends back. When
 * the window opens, it builds the page from the session, injects the bridge shim, and loads it.
 * Each incoming message either requests a close or becomes a log line in the program log and a
 * temp file. Closing the window disposes the bridge.
 */
using Avalonia;
using Avalonia.Controls;

using GarvaRio.Core.Calls;

using Telnotor.Common.Models;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// In-app audio/video self test. Loads the shared LiveKit self-test page into a native web view and
/// logs the page's diagnostics.
/// </summary>
public sealed class SelfTestCallWindow : Window
{
    /// <summary>
    /// The file is overwritten at each start, so it holds only the latest run.
    /// </summary>
    private static readonly string LogFilePath =
        Path.Combine(Path.GetTempPath(), "telrirel-selftest.log");

    private readonly LiveKitSelfTestResponse _session;
    private readonly WebBridge _bridge;
    private readonly NativeWebView _web = new();

    public SelfTestCallWindow(LiveKitSelfTestResponse session)
    {
        _session = session;

        Title = "GarvaRio - Audio/Video Self Test";
        Width = 1100;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#111111"));
        Content = _web;

        _bridge = new WebBridge(_web, OnWebMessage);
        _web.NavigationCompleted += (_, e) => Program.Log($"[SelfTest Nav] success={e.IsSuccess}");

        // Loading waits until the window has opened. If the start fails, a dialog owned by this
        // window is shown, and then the window closes.
        Opened += async (_, _) => await StartAsync();
        Closed += (_, _) => _bridge.Dispose();
    }

    private async Task StartAsync()
    {
        try
        {
            // The page's diagnostics go to the native log over the bridge; also keep a file in the
            // temp folder.
            try
            {
                File.WriteAllText(LogFilePath, $"=== Self test started {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} ==={Environment.NewLine}");
            }
            catch
            {
                // Diagnostics never fail the UI.
            }

            string html = SelfTestPageHtml.Build(_session);
            int headOpen = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
            // The shim goes right after the first head tag, ahead of the rest of the head. With no
            // head tag, it is prepended to the whole document.
            html = headOpen >= 0 ? html.Insert(headOpen + "<head>".Length, CallWindow.BridgeShim) : CallWindow.BridgeShim + html;
            _bridge.Load(html);
            Activate();
        }
        catch (Exception ex)
        {
            Program.Log($"[SelfTest] start failed: {ex}");
            await MessageDialog.ShowAsync("TelriRel Self Test", "Failed to start self-test window:\n" + ex.Message, null, this);
            Close();
        }
    }

    private void OnWebMessage(string raw)
    {
        // This is a plain substring check: any message that contains the quoted close token closes
        // the window instead of being logged. The close is posted to the UI thread.
        if (raw.Contains("\"__WINDOW_CLOSE\"", StringComparison.Ordinal))
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(Close);
            return;
        }

        Program.Log("[SelfTest JS] " + raw);
        try
        {
            File.AppendAllText(LogFilePath, $"{DateTime.Now:HH:mm:ss.fff} {raw}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics never fail the navigation.
        }
    }
}
