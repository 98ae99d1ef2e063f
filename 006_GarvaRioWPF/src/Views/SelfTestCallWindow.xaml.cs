using System;
using System.IO;
using System.Text;
using System.Windows;
using Telnotor.Common.Models;
using Microsoft.Web.WebView2.Core;
using GarvaRio.Core.Calls;
using GarvaRio.Core.ViewModels;

namespace GarvaRio.WPF.Views;

/// <summary>
/// Pre-call network self-test: a WebView2 hosts the self-test page built for
/// the given session, and every message the page posts is appended to a log.
/// </summary>
public partial class SelfTestCallWindow : Window
{
    // Shared across instances on purpose: the file tells whether a relaunched
    // build picked up the current page HTML (stale-HTML diagnosis). Reset at
    // the start of each test.
    private static readonly string LogFilePath =
        Path.Combine(Path.GetTempPath(), "telrirel-selftest.log");

    /// <summary>
    /// Kept for the window's lifetime because the self-test page is built from it once the window
    /// has loaded, not in the constructor.
    /// </summary>
    private readonly LiveKitSelfTestResponse _session;

    public SelfTestCallWindow(LiveKitSelfTestResponse session)
    {
        _session = session;
        InitializeComponent();
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Truncates the shared log so each run starts clean. A locked or unwritable temp file
            // must not stop the test from running, so failures are swallowed.
            try { File.WriteAllText(LogFilePath, $"=== Self test started {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} ==={Environment.NewLine}"); }
            catch { }

            // Stage the embedded HTML onto disk — virtual host maps must point at an existing folder.
            string localFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Telnotor", "WebAssets");
            if (!Directory.Exists(localFolder))
                Directory.CreateDirectory(localFolder);

            string html = BuildHtml(_session);
            // Rewritten on every launch, so the page always matches the session passed to this
            // window rather than a previous run's file.
            File.WriteAllText(Path.Combine(localFolder, "selftest.html"), html, Encoding.UTF8);

            var webViewOptions = new CoreWebView2EnvironmentOptions(
                // Field-observed behavior:
                //  - mDNS hostname sanitization lets one peer resolve the other's
                //    machine.local name while advertising a doesn't-resolve name:
                //    "PeerLocalIdHasError" one-way loss with a single-sided reflexive
                //    host candidate and a cryptic SDP. Disable it.
                //  - Backgrounded/occluded tab: Chromium's timer and renderer
                //    throttling starved QUIC-idle ping/pong — reliable paths died.
                additionalBrowserArguments:
                    "--disable-features=WebRtcHideLocalIpsWithMdns" +
                    " --autoplay-policy=no-user-gesture-required" +
                    " --force-webrtc-ip-handling-policy=default_public_interface_only" +
                    // WebView2 is an embedded silent browser with no tab strip, so
                    // disable Chromium's auto timer/render throttling itself. Keyed
                    // to this dedicated process — not a site switch.
                    " --disable-background-timer-throttling" +
                    " --disable-backgrounding-occluded-windows" +
                    " --disable-renderer-backgrounding");

            // Persistent user data folder. A fresh per-session folder hid
            // media-permission prompts (no stored grants) and defeats the field
            // test purpose. Single-window app, so one shared folder is safe.
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Telnotor", "WebView2");
            // Browser arguments only take effect when the environment is created. They are ignored
            // if another environment on the same user data folder is already running with
            // different arguments.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(
                null, userDataFolder, webViewOptions);

            // Must finish before anything touches CoreWebView2, which is null until initialisation
            // completes.
            await TestBrowser.EnsureCoreWebView2Async(env);

            TestBrowser.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "app.telnotor.local", localFolder, CoreWebView2HostResourceAccessKind.Allow);

            // Auto-accept mic/camera permission.
            // We do not preselect, validate, or fall back to a specific device —
            // this test exists to observe what the field machine's defaults find.
            TestBrowser.CoreWebView2.PermissionRequested += OnPermissionRequested;
            // Lets the page end the test by calling window.close(). Without this the request would
            // do nothing to the WPF window.
            TestBrowser.CoreWebView2.WindowCloseRequested += OnWindowCloseRequested;
            TestBrowser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            TestBrowser.CoreWebView2.Settings.IsStatusBarEnabled = true;
            // Subscribed before Source is set, so messages posted while the page first loads are
            // not missed.
            TestBrowser.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            TestBrowser.CoreWebView2.NavigationCompleted += (_, _) =>
            {
            };

            // Navigation is started only after the mapping and all handlers are in place. Setting
            // it earlier could load the page before the virtual host resolves.
            TestBrowser.Source = new Uri("https://app.telnotor.local/selftest.html");
            Activate();
        }
        catch (Exception ex)
        {
            // Any failure in setup, such as a missing WebView2 runtime or an unwritable folder,
            // ends up here. The window is closed rather than left showing a blank browser.
            var dlg = new RichDialogWindow("TelriRel Self Test",
                "Failed to start self-test window:\n" + ex.Message,
                DialogType.Error) { Owner = this };
            dlg.ShowDialog();
            Close();
        }
    }

    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Logs a line per message. A message posted as JSON rather than a string makes this call
        // throw, and that throw is not caught here.
        string message = args.TryGetWebMessageAsString();
        try { File.AppendAllText(LogFilePath, $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}"); }
        catch { }
    }

    private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Grants only these kinds. Every other request keeps its default state, so it falls back
        // to WebView2's usual prompt or denial.
        if (e.PermissionKind == CoreWebView2PermissionKind.Microphone ||
            e.PermissionKind == CoreWebView2PermissionKind.Camera ||
            e.PermissionKind == CoreWebView2PermissionKind.WindowManagement)
        {
            e.State = CoreWebView2PermissionState.Allow;
        }
    }

    private void OnWindowCloseRequested(object? sender, object e) => Close();

    private void OnClosed(object? sender, EventArgs e)
    {
        try
        {
            // Null when the window closes before initialisation finished, for example after the
            // error path in OnLoaded.
            if (TestBrowser.CoreWebView2 != null)
            {
                TestBrowser.CoreWebView2.PermissionRequested -= OnPermissionRequested;
                TestBrowser.CoreWebView2.WindowCloseRequested -= OnWindowCloseRequested;
                TestBrowser.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                TestBrowser.CoreWebView2.ClearVirtualHostNameToFolderMapping(
                    "app.telnotor.local");
            }
        }
        catch { }
        // Dispose can throw if the control was never initialised or is already torn down. Closing
        // must still complete.
        try { TestBrowser.Dispose(); } catch { }
    }

    private static string BuildHtml(LiveKitSelfTestResponse session)
        => SelfTestPageHtml.Build(session);
}
