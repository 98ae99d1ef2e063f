using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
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
        Opened += (_, _) => _bridge.Load(DocumentHtml);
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
                var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"telnotor-profile-{System.Guid.NewGuid():N}.jpg");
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

    /// <summary>The preview document.</summary>
    private const string DocumentHtml = """
        <!doctype html>
        <html>
        <head>
        <meta charset="utf-8" />
        <style>
          html, body { margin: 0; height: 100%; background: #111; color: #fff; font-family: -apple-system, sans-serif; overflow: hidden; }
          #wrap { display: flex; flex-direction: column; align-items: center; justify-content: center; height: 100%; gap: 16px; }
          #frame { position: relative; width: 340px; height: 340px; border-radius: 50%; overflow: hidden; background: #222; box-shadow: 0 0 0 3px #2A78B0; }
          video, img { width: 100%; height: 100%; object-fit: cover; transform: scaleX(-1); }
          img { display: none; }
          .row { display: flex; gap: 12px; }
          button { font-size: 14px; padding: 9px 20px; border-radius: 18px; border: 0; cursor: pointer; }
          .primary { background: #2A78B0; color: #fff; }
          .plain { background: #333; color: #ddd; }
          #msg { font-size: 13px; color: #bbb; min-height: 18px; }
        </style>
        </head>
        <body>
        <div id="wrap">
          <div id="frame"><video id="video" autoplay playsinline muted></video><img id="shot" /></div>
          <div id="msg">Starting the camera…</div>
          <div class="row" id="live"><button class="plain" onclick="stopCamera(); mxSend('cancel')">Cancel</button><button class="primary" onclick="take()">Take photo</button></div>
          <div class="row" id="review" style="display:none"><button class="plain" onclick="retake()">Retake</button><button class="primary" onclick="use()">Use photo</button></div>
        </div>
        <script>
          let stream = null, dataUrl = null;
          const video = document.getElementById('video'), shot = document.getElementById('shot'), msg = document.getElementById('msg');
          async function start() {
            try {
              stream = await navigator.mediaDevices.getUserMedia({ video: { width: 1280, height: 720 }, audio: false });
              video.srcObject = stream;
              msg.textContent = 'Centre your face in the circle';
            } catch (e) {
              msg.textContent = 'The camera is not available: ' + e.message;
            }
          }
          function take() {
            if (!video.videoWidth) return;
            const side = Math.min(video.videoWidth, video.videoHeight);
            const canvas = document.createElement('canvas');
            canvas.width = canvas.height = 720;
            const ctx = canvas.getContext('2d');
            ctx.translate(720, 0); ctx.scale(-1, 1);   // save it the way the user saw it (mirrored)
            ctx.drawImage(video, (video.videoWidth - side) / 2, (video.videoHeight - side) / 2, side, side, 0, 0, 720, 720);
            dataUrl = canvas.toDataURL('image/jpeg', 0.9);
            shot.src = dataUrl; shot.style.transform = 'none';
            shot.style.display = 'block'; video.style.display = 'none';
            document.getElementById('live').style.display = 'none';
            document.getElementById('review').style.display = 'flex';
            msg.textContent = 'Use this photo?';
          }
          function retake() {
            shot.style.display = 'none'; video.style.display = 'block';
            document.getElementById('review').style.display = 'none';
            document.getElementById('live').style.display = 'flex';
            msg.textContent = 'Centre your face in the circle';
          }
          function stopCamera() {
            if (stream) { stream.getTracks().forEach(t => t.stop()); stream = null; }
            video.srcObject = null;
          }
          function use() {
            if (!dataUrl) return;
            stopCamera();
            mxSend('photo:' + dataUrl.substring(dataUrl.indexOf(',') + 1));
          }
          window.addEventListener('beforeunload', stopCamera);
          start();
        </script>
        </body>
        </html>
        """;
}
