/*
 * Holds, as one JavaScript string, the PoorNet module, which reacts to LiveKit connection-quality
 * reports the page passes to onQuality. For the local participant, Poor or Lost shows a bar
 * offering voice only, and Good or Excellent hides it. Voice only turns the local camera off
 * through cfg and unsubscribes every remote camera publication. onTrackPublished keeps cameras
 * published later unsubscribed, and restoreVideo resubscribes them. A remote participant triggers
 * a toast only on Poor, at most once a minute each. init must run first, and LK must expose
 * LiveKit's Track and ConnectionQuality enums.
 */
namespace GarvaRio.Core.Calls;

/// <summary>
/// Poor-connection awareness for the call. LiveKit already measures each connection (its
/// ConnectionQuality connection quality value), so this reads that and offers the one change that
/// genuinely helps a weak connection: voice only, with video paused until it is turned back on,
/// because a call that is mostly voice stays usable where a video call breaks up.
///
/// Nothing here loads anything extra: the indicator, the notice and the switch are all part of
/// the call page that is already running.
/// </summary>
public static class PoorConnectionScript
{
    /// <summary>
    /// Not now sets snoozeUntil two minutes ahead, which only suppresses new offers: after Not now
    /// at t, a Lost report at t + 60 s shows nothing, while one at t + 130 s shows the bar again. A
    /// Fair local report leaves the bar as it is. While voice only is on, every local report just
    /// rewrites the bar, which reads as recovered for Good or Excellent, yet video comes back only
    /// when its button is pressed. A failure to turn the camera off is swallowed, and the switch
    /// still goes ahead.
    /// </summary>
    public const string Js = """
      const PoorNet = (() => {
        let cfg = null, bar = null, voiceOnly = false, snoozeUntil = 0, myQuality = null;
        const lastRemoteNote = new Map();
        const room = () => cfg && cfg.getRoom();
        const toast = m => { try { cfg.toast(m); } catch (_) {} };

        function ensureBar() {
          if (bar) return bar;
          bar = document.createElement('div');
          bar.id = 'poornet-bar';
          bar.setAttribute('role', 'status');
          bar.style.cssText = 'position:fixed;top:12px;left:50%;transform:translateX(-50%);z-index:60;display:none;' +
            'align-items:center;gap:10px;max-width:92%;padding:8px 10px 8px 14px;border-radius:12px;' +
            'background:rgba(122,74,10,0.96);color:#fff;font:13px/1.35 system-ui,-apple-system,"Segoe UI",sans-serif;' +
            'box-shadow:0 4px 16px rgba(0,0,0,0.35);';
          bar.innerHTML = '<span id="poornet-text"></span>' +
            '<button id="poornet-main" type="button" style="border:0;border-radius:8px;padding:6px 12px;font-weight:600;cursor:pointer;background:#fff;color:#5a3608;white-space:nowrap"></button>' +
            '<button id="poornet-close" type="button" aria-label="Not now" style="border:0;background:transparent;color:#fff;cursor:pointer;font-size:12px;opacity:0.85;white-space:nowrap">Not now</button>';
          document.body.appendChild(bar);
          bar.querySelector('#poornet-close').onclick = () => { hide(); if (!voiceOnly) snoozeUntil = Date.now() + 120000; };
          return bar;
        }

        function show(text, buttonText, onClick, closable) {
          const b = ensureBar();
          b.querySelector('#poornet-text').textContent = text;
          const main = b.querySelector('#poornet-main');
          main.textContent = buttonText;
          main.onclick = onClick;
          b.querySelector('#poornet-close').style.display = closable ? '' : 'none';
          b.style.display = 'flex';
        }
        function hide() { if (bar) bar.style.display = 'none'; }

        function isCamera(pub) { return pub && pub.kind === 'video' && pub.source === LK.Track.Source.Camera; }

        function eachRemoteCamera(fn) {
          const r = room(); if (!r) return;
          for (const p of r.remoteParticipants.values())
            for (const pub of p.trackPublications.values())
              if (isCamera(pub)) { try { fn(pub); } catch (_) {} }
        }

        async function switchToVoiceOnly() {
          voiceOnly = true;
          try { if (cfg.cameraOn()) await cfg.setCamera(false); } catch (_) {}
          eachRemoteCamera(pub => pub.setSubscribed(false));
          showVoiceOnlyBar();
          toast('Voice only: video paused to keep your voice clear');
        }

        function restoreVideo() {
          voiceOnly = false;
          eachRemoteCamera(pub => pub.setSubscribed(true));
          hide();
          toast('Video is back. Turn your camera on when you are ready.');
        }

        function showVoiceOnlyBar() {
          const good = myQuality === LK.ConnectionQuality.Good || myQuality === LK.ConnectionQuality.Excellent;
          show(good ? 'Your connection is better now.' : 'Voice only — video is paused to keep your voice clear.',
               'Turn video back on', restoreVideo, false);
        }

        function onQuality(quality, participant) {
          if (!cfg || !participant) return;
          if (participant.isLocal) {
            myQuality = quality;
            if (voiceOnly) { showVoiceOnlyBar(); return; }
            if (quality === LK.ConnectionQuality.Poor || quality === LK.ConnectionQuality.Lost) {
              if (Date.now() < snoozeUntil) return;
              show('Your internet connection is weak. Switch to voice only to keep the call clear.',
                   'Switch to voice only', switchToVoiceOnly, true);
            } else if (quality === LK.ConnectionQuality.Good || quality === LK.ConnectionQuality.Excellent) {
              hide();
            }
            return;
          }
          if (quality !== LK.ConnectionQuality.Poor) return;
          const last = lastRemoteNote.get(participant.identity) || 0;
          if (Date.now() - last < 60000) return;
          lastRemoteNote.set(participant.identity, Date.now());
          toast((participant.name || participant.identity || 'Someone') + ' has a poor connection');
        }

        // A camera published after switching to voice only stays paused too.
        function onTrackPublished(pub) { if (voiceOnly && isCamera(pub)) { try { pub.setSubscribed(false); } catch (_) {} } }

        return {
          init: c => { cfg = c; },
          onQuality,
          onTrackPublished,
          get voiceOnly() { return voiceOnly; },
        };
      })();
""";
}
