using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using GarvaRio.Core.Profile;
using GarvaRio.Desktop.Services;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// A round webcam preview for choosing a profile photo. The window hosts a <see cref="NativeWebView"/> running a small
/// self-contained HTML document, which asks for the camera through <c>navigator.mediaDevices.getUserMedia</c>, shows the
/// image in a circle and sends the snapshot back over the bridge.
/// </summary>
public sealed class CameraCaptureWindow : Window
{
    /// <summary>
    /// Created in the constructor after the web view exists; it routes every message from the page
    /// to OnMessage and is disposed when the window closes.
    /// </summary>
    private readonly WebBridge _bridge;
    private readonly NativeWebView _web = new();
    /// <summary>
    /// Stays null unless a "photo:" message was decoded and written; CaptureAsync returns it after
    /// the window has closed.
    /// </summary>
    private string? _photoPath;

    /// <summary>
    /// Private so windows come only from CaptureAsync, which waits for the close before reading the
    /// result.
    /// </summary>
    private CameraCaptureWindow()
    {
        Title = "Take a profile photo";
        Width = 520;
        Height = 560;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = _web;
        _bridge = new WebBridge(_web, OnMessage);

        // The document is loaded on Opened, so the page, and with it the camera request, starts
        // only once the window is shown.
        Opened += (_, _) => _bridge.Load(CameraCapturePage.Html);
        // Best effort: the handler cannot hold the close back while the script runs, so the page
        // is also told to stop the camera on beforeunload. A failure here, for example a page that
        // never loaded, is ignored.
        Closing += async (_, _) =>
        {
            try { await _web.InvokeScript("stopCamera()"); }
            catch { }
        };
        // The bridge is disposed and the web view detached only after the close, so no messages
        // arrive at a closed window.
        Closed += (_, _) =>
        {
            _bridge.Dispose();
            Content = null;
        };
    }

    private void OnMessage(string message)
    {
        // "photo:<base64 jpeg>" or "cancel"; the document already released the camera before sending either.
        if (message == "cancel")
        {
            // The bridge may call back off the UI thread, so closing is posted rather than called
            // directly.
            Dispatcher.UIThread.Post(Close);
            return;
        }
        if (message.StartsWith("photo:", System.StringComparison.Ordinal))
        {
            try
            {
                // The page sends the data URL with everything up to the first comma removed, so
                // what follows the prefix is plain base64.
                var bytes = System.Convert.FromBase64String(message["photo:".Length..]);
                // A new GUID for each capture keeps earlier photos in the temp folder from being
                // overwritten.
                var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"{CameraCapturePage.TempFilePrefix}{System.Guid.NewGuid():N}.jpg");
                System.IO.File.WriteAllBytes(file, bytes);
                _photoPath = file;
            }
            catch (System.Exception ex)
            {
                // On bad base64 or a failed write, _photoPath stays null, the window still closes
                // and the caller sees no photo.
                Program.Log("[Camera] could not save the photo: " + ex.Message);
            }
            Dispatcher.UIThread.Post(Close);
        }
    }

    /// <summary>Shows the camera window and returns the path of the saved photo in the temp folder, or null if none was taken.</summary>
    public static async Task<string?> CaptureAsync()
    {
        var window = new CameraCaptureWindow();
        var owner = MacPaths.MainWindow;
        // Without a visible main window, ShowDialog has no owner, so the window is shown modeless
        // and the method waits for its Closed event.
        if (owner is not null && owner.IsVisible)
        {
            await window.ShowDialog(owner);
        }
        else
        {
            var tcs = new TaskCompletionSource();
            // TrySetResult keeps this from throwing if Closed were ever raised twice.
            window.Closed += (_, _) => tcs.TrySetResult();
            window.Show();
            await tcs.Task;
        }
        return window._photoPath;
    }
}
