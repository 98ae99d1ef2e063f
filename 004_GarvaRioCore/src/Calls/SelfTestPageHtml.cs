/*
 * Builds a standalone HTML page that runs a LiveKit loopback self test in an embedded browser. The
 * session response is serialized as JSON into the page, and inline script connects two rooms: one
 * publishes camera and mic, the other subscribes to them. The publisher starts first, and the
 * subscriber connects only after all local tracks are published; a failure in either step stops
 * the sequence and sets a failure status. Every log line is shown in the page and also posted to
 * the host through chrome.webview.postMessage, which is skipped without error when no such host
 * exists. Close disconnects both rooms, then closes the window.
 */
using System.Text.Json;
using Telnotor.Common.Models;
namespace GarvaRio.Core.Calls;

/// <summary>
/// Each Build call produces a fresh string from its argument and PinnedScripts.LiveKitScriptTag,
/// which is inserted verbatim ahead of the inline script. That script reads window.LivekitClient or
/// window.LiveKit, so the tag must have loaded one of these by then. Received audio stays muted
/// until the button sets loopbackAudioEnabled; the flag is read both when the audio track arrives
/// and on each click, so either order works.
/// </summary>
public static class SelfTestPageHtml
{
    /// <summary>
    /// The page reads RoomName, Publisher.Url, Publisher.Token, Subscriber.Url and Subscriber.Token
    /// by their exact C# names. Default serialization keeps PascalCase, so adding a camelCase
    /// naming policy here would make those lookups undefined and the connect calls fail. A null
    /// session serializes to null, so session.Publisher throws inside startPublisher, and start
    /// catches it and shows the failure status.
    /// </summary>
    public static string Build(LiveKitSelfTestResponse session)
    {
        // A string value containing </script> would otherwise end the JSON script element early
        // and break the page. The sequence <\/ is a valid JSON escape that JSON.parse turns back
        // into </, so the parsed values are unchanged. Outside string values JSON never contains
        // </, so only strings are affected.
        string sessionJson = JsonSerializer.Serialize(session)
            .Replace("</", "<\\/");

        // Literal braces for CSS and JavaScript are doubled because this is an interpolated
        // verbatim string, and quotes are doubled for the verbatim form. A single brace added
        // while editing becomes an interpolation hole or a compile error. Inside the script, the
        // WebSocket constructor is replaced by a wrapper that logs open, close and error for each
        // socket. It keeps the prototype and state constants so library code sees the usual type.
        // The audio meter averages the 128 frequency bins of a 256-point FFT against 128: an
        // average of 64 shows 50%, and anything from 128 up clamps at 100%.
        return $@"<!doctype html>
<html>
<head>
  <meta charset=""utf-8"" />
  <title>TelriRel Self Test</title>
  <style>
    html, body {{ margin:0; width:100%; height:100%; background:#111; color:#fff; font-family:sans-serif; overflow:hidden; }}
    #root {{ display:flex; flex-direction:column; height:100%; }}
    #status {{ padding:10px 16px; background:#1f1f1f; color:#ddd; font-size:13px; text-align:center; }}
    #panes {{ flex:1; display:flex; gap:12px; padding:12px; min-height:0; }}
    .pane {{ flex:1; display:flex; flex-direction:column; background:#1a1a1a; border-radius:12px; overflow:hidden; }}
    .pane h3 {{ margin:0; padding:10px 14px; font-size:13px; background:#222; color:#ccc; font-weight:normal; }}
    video {{ flex:1; width:100%; min-height:0; object-fit:cover; background:#000; }}
    .meter-row {{ padding:10px 14px; background:#161616; display:flex; align-items:center; gap:8px; font-size:12px; color:#ccc; }}
    .meter-container {{ flex:1; height:12px; background:#333; border-radius:6px; overflow:hidden; }}
    .meter {{ width:0%; height:100%; background:linear-gradient(90deg,#4caf50,#8bc34a); transition:width 0.05s ease; }}
    #controls {{ height:72px; display:flex; align-items:center; justify-content:center; gap:14px; background:#1b1b1b; }}
    button {{ height:42px; padding:0 22px; border-radius:21px; border:0; background:#343434; color:#fff; cursor:pointer; font-size:13px; }}
    button:hover {{ background:#444; }}
    button.active {{ background:#2e7d32; }}
    button.end {{ background:#c62828; }}
    #log {{ height:90px; overflow-y:auto; padding:8px 14px; background:#0c0c0c; color:#9cdcfe; font-size:11px; font-family:Consolas, monospace; }}
  </style>
</head>
<body>
  <div id=""root"">
    <div id=""status"">Initializing self test...</div>
    <div id=""panes"">
      <div class=""pane"">
        <h3>Your Camera / Mic (Publisher)</h3>
        <video id=""pub-video"" autoplay muted playsinline></video>
        <div class=""meter-row"">
          <span>Mic level</span>
          <div class=""meter-container""><div id=""pub-meter"" class=""meter""></div></div>
        </div>
      </div>
      <div class=""pane"">
        <h3>Loopback Playback (Subscriber)</h3>
        <video id=""sub-video"" autoplay playsinline></video>
        <div class=""meter-row"">
          <span>Received audio level</span>
          <div class=""meter-container""><div id=""sub-meter"" class=""meter""></div></div>
        </div>
      </div>
    </div>
    <div id=""controls"">
      <button id=""audio-btn"">Enable Loopback Audio (headphones recommended)</button>
      <button id=""close-btn"" class=""end"">Close</button>
    </div>
    <div id=""log""></div>
  </div>

  <script id=""session"" type=""application/json"">{sessionJson}</script>
  {PinnedScripts.LiveKitScriptTag}
  <script>
    (function () {{
      const status = document.getElementById('status');
      const log = document.getElementById('log');
      const pubVideo = document.getElementById('pub-video');
      const subVideo = document.getElementById('sub-video');
      const pubMeter = document.getElementById('pub-meter');
      const subMeter = document.getElementById('sub-meter');
      const audioBtn = document.getElementById('audio-btn');
      const closeBtn = document.getElementById('close-btn');

      const LK = window.LivekitClient || window.LiveKit;
      const session = JSON.parse(document.getElementById('session').textContent);

      let pubRoom = null;
      let subRoom = null;
      let loopbackAudioEnabled = false;
      let subAudioEl = null;

      function postLog(msg) {{
        try {{ window.chrome.webview.postMessage(String(msg)); }} catch (e) {{}}
        const line = document.createElement('div');
        line.textContent = msg;
        log.appendChild(line);
        log.scrollTop = log.scrollHeight;
      }}

      function setStatus(msg) {{ status.textContent = msg; postLog('STATUS: ' + msg); }}

      // livekit-client always listens for the Page Lifecycle ""freeze"" event and calls
      // room.disconnect() when it fires, regardless of the disconnectOnPageLeave option.
      // WebView2 can dispatch ""freeze"" for an occluded/background window even while the
      // window is visible to the user, which was causing the call to disconnect a few
      // seconds after connecting. Listen on window in the capture phase so stopImmediatePropagation()
      // stops the event before livekit-client's handler (registered inside room.connect()) runs.
      window.addEventListener('freeze', (e) => {{
        postLog('Ignoring page ""freeze"" event (would otherwise disconnect the room)');
        e.stopImmediatePropagation();
      }}, true);

      (function patchWebSocket() {{
        const NativeWebSocket = window.WebSocket;
        window.WebSocket = function (url, protocols) {{
          const ws = protocols === undefined ? new NativeWebSocket(url) : new NativeWebSocket(url, protocols);
          const t0 = Date.now();
          postLog('WS open: ' + url);
          ws.addEventListener('close', (ev) => {{
            postLog('WS close after ' + (Date.now() - t0) + 'ms: code=' + ev.code + ' reason=""' + ev.reason + '"" wasClean=' + ev.wasClean + ' url=' + url);
          }});
          ws.addEventListener('error', () => postLog('WS error on ' + url + ' after ' + (Date.now() - t0) + 'ms'));
          return ws;
        }};
        window.WebSocket.prototype = NativeWebSocket.prototype;
        window.WebSocket.CONNECTING = NativeWebSocket.CONNECTING;
        window.WebSocket.OPEN = NativeWebSocket.OPEN;
        window.WebSocket.CLOSING = NativeWebSocket.CLOSING;
        window.WebSocket.CLOSED = NativeWebSocket.CLOSED;
      }})();

      function attachMeter(mediaStream, meterEl) {{
        try {{
          const audioContext = new (window.AudioContext || window.webkitAudioContext)();
          const analyser = audioContext.createAnalyser();
          const source = audioContext.createMediaStreamSource(mediaStream);
          analyser.fftSize = 256;
          source.connect(analyser);

          const bufferLength = analyser.frequencyBinCount;
          const dataArray = new Uint8Array(bufferLength);

          function update() {{
            analyser.getByteFrequencyData(dataArray);
            let total = 0;
            for (let i = 0; i < bufferLength; i++) total += dataArray[i];
            const average = total / bufferLength;
            const volumePercent = Math.min(100, Math.round((average / 128) * 100));
            meterEl.style.width = volumePercent + '%';
            requestAnimationFrame(update);
          }}
          update();
        }} catch (e) {{
          postLog('Meter error: ' + e.message);
        }}
      }}

      async function startPublisher() {{
        setStatus('Connecting publisher...');
        postLog('livekit-client version: ' + (LK.version || 'unknown'));
        pubRoom = new LK.Room({{ adaptiveStream: true, dynacast: true, disconnectOnPageLeave: false }});

        pubRoom.on(LK.RoomEvent.MediaDevicesError, (err) => {{
          postLog('ERROR: Publisher media device error: ' + (err && err.message ? err.message : String(err)));
        }});
        pubRoom.on(LK.RoomEvent.ConnectionStateChanged, (state) => {{
          postLog('Publisher room connection state: ' + state);
        }});
        pubRoom.on(LK.RoomEvent.SignalReconnecting, () => {{
          postLog('Publisher signal reconnecting...');
        }});
        pubRoom.on(LK.RoomEvent.Reconnecting, () => {{
          postLog('Publisher engine reconnecting (full)...');
        }});
        pubRoom.on(LK.RoomEvent.Reconnected, () => {{
          postLog('Publisher reconnected.');
        }});
        pubRoom.on(LK.RoomEvent.Disconnected, (reason) => {{
          postLog('Publisher disconnected. reason=' + reason);
        }});

        await pubRoom.connect(session.Publisher.Url, session.Publisher.Token, {{ peerConnectionTimeout: 30000 }});
        postLog('Publisher connected to room: ' + session.RoomName);

        postLog('Requesting camera + mic tracks...');
        const t0 = Date.now();
        let tracks;
        try {{
          tracks = await LK.createLocalTracks({{ audio: true, video: true }});
        }} catch (ex) {{
          postLog('ERROR: createLocalTracks failed after ' + (Date.now() - t0) + 'ms: ' + (ex.message || String(ex)));
          throw ex;
        }}
        postLog('createLocalTracks returned ' + tracks.length + ' track(s) after ' + (Date.now() - t0) + 'ms: ' + tracks.map(t => t.kind).join(', '));

        for (const track of tracks) {{
          const tStart = Date.now();
          postLog('Publishing ' + track.kind + ' track...');
          try {{
            await pubRoom.localParticipant.publishTrack(track);
          }} catch (ex) {{
            postLog('ERROR: publishTrack(' + track.kind + ') failed after ' + (Date.now() - tStart) + 'ms: ' + (ex.message || String(ex)));
            throw ex;
          }}
          postLog('Published ' + track.kind + ' track OK after ' + (Date.now() - tStart) + 'ms.');

          if (track.kind === LK.Track.Kind.Video) {{
            track.attach(pubVideo);
          }}
          if (track.kind === LK.Track.Kind.Audio) {{
            attachMeter(track.mediaStream, pubMeter);
          }}
        }}
        postLog('Publisher is sending camera + mic.');
      }}

      async function startSubscriber() {{
        setStatus('Connecting subscriber...');
        subRoom = new LK.Room({{ adaptiveStream: true, dynacast: true, disconnectOnPageLeave: false }});

        subRoom.on(LK.RoomEvent.ConnectionStateChanged, (state) => {{
          postLog('Subscriber room connection state: ' + state);
        }});

        subRoom.on(LK.RoomEvent.TrackSubscribed, (track) => {{
          postLog('Subscriber received track: ' + track.kind);
          if (track.kind === LK.Track.Kind.Video) {{
            track.attach(subVideo);
          }} else {{
            subAudioEl = track.attach();
            subAudioEl.muted = !loopbackAudioEnabled;
            subAudioEl.style.display = 'none';
            document.body.appendChild(subAudioEl);
            attachMeter(track.mediaStream, subMeter);
          }}
        }});

        subRoom.on(LK.RoomEvent.TrackUnsubscribed, (track) => {{
          track.detach().forEach(el => el.remove());
        }});

        await subRoom.connect(session.Subscriber.Url, session.Subscriber.Token, {{ peerConnectionTimeout: 30000 }});
        postLog('Subscriber connected to room: ' + session.RoomName);
      }}

      async function start() {{
        try {{
          await startPublisher();
          await startSubscriber();
          setStatus('Self test running - you should see your camera on both sides.');
        }} catch (ex) {{
          setStatus('Self test failed');
          postLog('ERROR: ' + (ex.message || String(ex)));
        }}
      }}

      audioBtn.onclick = () => {{
        loopbackAudioEnabled = !loopbackAudioEnabled;
        audioBtn.classList.toggle('active', loopbackAudioEnabled);
        audioBtn.textContent = loopbackAudioEnabled
          ? 'Loopback Audio Enabled (click to mute)'
          : 'Enable Loopback Audio (headphones recommended)';
        if (subAudioEl) {{
          subAudioEl.muted = !loopbackAudioEnabled;
          if (loopbackAudioEnabled) subAudioEl.play().catch(() => {{}});
        }}
      }};

      closeBtn.onclick = async () => {{
        try {{ if (pubRoom) await pubRoom.disconnect(); }} catch (e) {{}}
        try {{ if (subRoom) await subRoom.disconnect(); }} catch (e) {{}}
        try {{ window.close(); }} catch (e) {{}}
      }};

      start();
    }})();
  </script>
</body>
</html>";
    }
}
