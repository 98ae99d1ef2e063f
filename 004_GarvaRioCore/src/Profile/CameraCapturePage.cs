/*
 * Holds a complete HTML page, as a constant string, that a host displays to take a square photo
 * with the camera. The page's script starts the camera as soon as it loads, lets the user take,
 * review and retake a shot, and reports the outcome by calling mxSend, which the page itself does
 * not define. It sends 'cancel' when the user backs out, or 'photo:' followed by the base64 JPEG
 * data. TempFilePrefix is a separate constant for naming capture files; the page does not refer to
 * it.
 */
namespace GarvaRio.Core.Profile;

/// <summary>
/// HTML/JS page for capturing a profile photo from the camera.
///
/// The finished capture is base64-encoded JPEG data.
/// </summary>
public static class CameraCapturePage
{
    /// <summary>
    /// Prefix of the files a camera capture is written to.
    /// </summary>
    public const string TempFilePrefix = "telnotor-profile-";

    /// <summary>
    /// take() ignores clicks until the video reports a width, then copies the largest centred
    /// square of the frame onto a 720x720 canvas; for a 1280x720 stream, side is 720 and the source
    /// offset is (280, 0), so nothing is scaled. The canvas is flipped so the saved JPEG (quality
    /// 0.9) matches the mirrored preview, and the review image's CSS mirror is cleared so it is not
    /// flipped twice. Retake only swaps the views, since the stream keeps running; use() and Cancel
    /// stop every track first, and the payload is the data URL minus everything up to its first
    /// comma.
    /// </summary>
    public const string Html = """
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
