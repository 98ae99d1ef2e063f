/*
 * Supplies a JavaScript module, kept as a C# string, that adds remote control of a shared screen
 * to a call page. The script builds one RC object. Its init must run first, because every handler
 * reads the config it stores: the room getter, the stage element, toast and the optional
 * callbacks. A page given postToHost acts as the sharer, relaying RC_ data messages from viewers
 * to the native host and the host's answers back to them. A viewer requests or accepts control,
 * then sends pointer, keyboard and touch input from an overlay as RC_INPUT batches. Zoom, pan and
 * full screen work on any remote share.
 */
#nullable enable

namespace GarvaRio.Core.RemoteControl;

/// <summary>
/// Has no C# behaviour of its own: its single member is the script text, so any change to remote
/// control is an edit inside the string. The constant is a verbatim literal, so every double quote
/// in the script must be written twice, as in the ""immersive"" and ""still here"" comments. A lone
/// double quote would end the C# string early.
/// </summary>
public static class RemoteControlScript
{
    #region Script
    /// <summary>
    /// seq resets to 0 in startControlling and is pre-incremented for each batch, so the first
    /// batch carries 1. An empty batch every 2000 ms serves as the heartbeat. Pointer moves are
    /// coalesced to one per 33 ms, and sendNow puts any pending move first so a click never arrives
    /// before its move. Coordinates are fractions of the letter-boxed picture. A 1920x1080 video in
    /// a 1000x1000 element scales to 1000x562.5, so a point in the top 218.75 px gives null and
    /// nothing is sent. zoomBy keeps zoom between 1 and 6 and holds the pointer still: at px 100
    /// with tx 0, zooming from 1 to 1.25 gives tx -25.
    /// </summary>
    public const string Js = @"      const RC = (() => {
        const enc = new TextEncoder();
        let cfg = null;

        // Sharer side (Windows host present).
        let shareAvailable = false, controller = null, controllerName = '';
        const helloPeers = new Set();

        // Viewer / controller side.
        let sharerIdentity = null, sharerName = '', sharerOffers = false, stateController = null, stateControllerName = '';
        let stageVideo = null, mySession = null, seq = 0, requestPending = false, acceptPending = false;
        let localShareTrack = null;
        const lastNak = new Map();
        let ui = null, heartbeatTimer = null, moveTimer = null, pendingMove = null, rightClickNext = false, lastTouch = null, twoFinger = null;

        const room = () => cfg && cfg.getRoom();
        const me = () => room() && room().localParticipant.identity;
        const toast = m => { try { cfg.toast(m); } catch (_) {} };
        const host = (action, data) => { if (cfg.postToHost) cfg.postToHost(action, data || {}); };

        function send(obj, to) {
          const r = room();
          if (!r || r.state !== 'connected') return;
          try { r.localParticipant.publishData(enc.encode(JSON.stringify(obj)), { reliable: true, destinationIdentities: to ? [to] : undefined }); } catch (_) {}
        }

        // ── sharer ──────────────────────────────────────────────────────────────────────────────────
        function stateMessage() {
          return { type: 'RC_STATE', available: shareAvailable, controller, controllerName,
                   sharerName: (room() && room().localParticipant.name) || 'The presenter' };
        }

        function onLocalShareStarted(track) {
          if (!cfg.postToHost) return;
          localShareTrack = track;
          let s = {}; try { s = track.mediaStreamTrack.getSettings() || {}; } catch (_) {}
          // QA 2026-11-15: getSettings() reports the capture *limits* (1920x1920 with max-only constraints), not the
          // picture's shape, so the host could not match a monitor. Measure a real frame instead; settings are only
          // the fallback when no frame arrives in time.
          measureFrame(track.mediaStreamTrack).then(f => {
            if (localShareTrack !== track) return;
            host('RC_SHARE_STARTED', { surface: s.displaySurface || '', label: (track.mediaStreamTrack && track.mediaStreamTrack.label) || '',
                                       width: (f && f.w) || s.width || 0, height: (f && f.h) || s.height || 0 });
          });
        }

        async function measureFrame(mst) {
          if (!mst) return null;
          const v = document.createElement('video');
          v.muted = true; v.playsInline = true;
          try {
            v.srcObject = new MediaStream([mst]);
            await v.play();
            for (let i = 0; i < 20 && !v.videoWidth; i++) await new Promise(r => setTimeout(r, 100));
            return v.videoWidth ? { w: v.videoWidth, h: v.videoHeight } : null;
          } catch (_) { return null; }
          finally { try { v.pause(); v.srcObject = null; } catch (_) {} }
        }

        function onLocalShareStopped() {
          if (!cfg.postToHost) return;
          host('RC_SHARE_STOPPED'); localShareTrack = null;
          shareAvailable = false; controller = null; controllerName = ''; helloPeers.clear();
          send(stateMessage());
          rosterChanged();
        }

        function onHostMessage(data) {
          if (!data || typeof data.type !== 'string' || data.type.indexOf('RC_') !== 0) return false;
          if (data.type === 'RC_AVAILABLE') {
            shareAvailable = data.available === true;
            send(stateMessage());
            if (!shareAvailable && data.reason === 'not-entire-screen') toast('Remote control is available only when you share your entire screen.');
          } else if (data.type === 'RC_PROBE') {
            probeSharedMonitor(data.x, data.y);
            return true;
          } else if (data.type === 'RC_OFFERED') {
            send({ type: 'RC_OFFER', offerId: data.offerId }, data.to);
            toast('Waiting for ' + (data.name || 'them') + ' to take control…');
          } else if (data.type === 'RC_GRANTED') {
            controller = data.to; controllerName = data.name || '';
            send({ type: 'RC_GRANT', sessionId: data.sessionId }, data.to);
            send(stateMessage());
          } else if (data.type === 'RC_DENIED') {
            send({ type: 'RC_DENY', reason: data.reason || 'denied' }, data.to);
          } else if (data.type === 'RC_ENDED') {
            send({ type: 'RC_END', sessionId: data.sessionId, reason: data.reason || '' }, data.to);
            controller = null; controllerName = '';
            send(stateMessage());
            toast('Remote control ended.');
          }
          rosterChanged();
          return true;
        }

        /// With several same-shaped monitors the host shows a differently coloured marker on each and asks which colour
        /// is in the picture we are actually sending. Reads a few pixels of our own outgoing share; never shown anywhere.
        async function probeSharedMonitor(fx, fy) {
          let video = null;
          try {
            const mst = localShareTrack && localShareTrack.mediaStreamTrack;
            if (!mst) return;
            video = document.createElement('video');
            video.muted = true; video.playsInline = true;
            video.srcObject = new MediaStream([mst]);
            await video.play();
            const canvas = document.createElement('canvas'); canvas.width = canvas.height = 8;
            const ctx = canvas.getContext('2d', { willReadFrequently: true });
            for (let attempt = 0; attempt < 6; attempt++) {
              await new Promise(r => setTimeout(r, 450));            // the marker needs a frame or two to reach the capture
              if (!video.videoWidth) continue;
              ctx.drawImage(video, Math.round(fx * video.videoWidth) - 4, Math.round(fy * video.videoHeight) - 4, 8, 8, 0, 0, 8, 8);
              const px = ctx.getImageData(0, 0, 8, 8).data;
              let r = 0, g = 0, b = 0; for (let i = 0; i < px.length; i += 4) { r += px[i]; g += px[i + 1]; b += px[i + 2]; }
              const n = px.length / 4; r = Math.round(r / n); g = Math.round(g / n); b = Math.round(b / n);
              const strong = Math.max(r, g, b) > 200 && Math.min(r, g, b) < 60;   // looks like a marker, not a desktop
              if (strong || attempt === 5) { host('RC_PROBE_RESULT', { r, g, b }); return; }
            }
          } catch (_) { host('RC_PROBE_RESULT', { r: -1, g: -1, b: -1 }); }
          finally { if (video) { try { video.pause(); video.srcObject = null; } catch (_) {} } }
        }

        function rosterChanged() { try { if (cfg.onRosterChanged) cfg.onRosterChanged(); } catch (_) {} }

        /// What the People list should show next to a participant: '', 'give' or 'stop'.
        function rosterAction(identity) {
          if (!cfg || !cfg.postToHost || !shareAvailable) return '';
          if (controller === identity) return 'stop';
          return helloPeers.has(identity) ? 'give' : '';
        }

        function give(identity, name) { host('RC_GIVE', { to: identity, name: name || '' }); }
        function stopFromSharer() { host('RC_STOP'); }

        // ── data channel ────────────────────────────────────────────────────────────────────────────
        function onData(msg, participant) {
          if (!msg || typeof msg.type !== 'string' || msg.type.indexOf('RC_') !== 0) return false;
          const from = participant && participant.identity;
          if (!from) return true;

          switch (msg.type) {
            // to the sharer
            case 'RC_QUERY': if (cfg.postToHost) send(stateMessage(), from); break;
            case 'RC_HELLO': if (cfg.postToHost) { helloPeers.add(from); rosterChanged(); } break;
            case 'RC_REQUEST':
              if (!cfg.postToHost) break;
              if (shareAvailable) host('RC_REQUESTED', { from, name: participant.name || '' });
              else send({ type: 'RC_DENY', reason: 'unavailable' }, from);
              break;
            case 'RC_INPUT':
              if (!cfg.postToHost) break;
              if (controller === from) host('RC_INPUT', { from, sessionId: msg.sessionId, seq: msg.seq, events: msg.events });
              else { const now = Date.now(); if (now - (lastNak.get(from) || 0) > 2000) { lastNak.set(from, now);   // they think they have control and do not: say so
                       send({ type: 'RC_END', sessionId: msg.sessionId || '', reason: 'not-active' }, from); } }
              break;
            case 'RC_RELEASE': if (cfg.postToHost) host('RC_RELEASED', { from }); break;
            case 'RC_ACCEPT': if (cfg.postToHost && typeof msg.offerId === 'string') host('RC_ACCEPTED', { from, offerId: msg.offerId }); break;
            case 'RC_DECLINE': if (cfg.postToHost) host('RC_DECLINED', { from }); break;

            // to a viewer: only ever from the participant whose screen we are watching
            case 'RC_STATE':
              if (from !== sharerIdentity) break;
              sharerOffers = msg.available === true;
              sharerName = msg.sharerName || sharerName;
              stateController = msg.controller || null;
              stateControllerName = msg.controllerName || '';
              if (sharerOffers) send({ type: 'RC_HELLO' }, from);
              if (mySession && stateController !== me()) stopControlling();
              renderViewerUi();
              break;
            case 'RC_GRANT':
              if (from !== sharerIdentity || !stageVideo || typeof msg.sessionId !== 'string') break;
              if (mySession) break;                                  // already controlling: a repeated grant changes nothing
              if (requestPending || acceptPending) { requestPending = acceptPending = false; startControlling(msg.sessionId); }
              break;                                                 // a grant we neither asked for nor accepted is ignored
            case 'RC_OFFER':
              if (from !== sharerIdentity || !stageVideo || mySession || typeof msg.offerId !== 'string') break;
              offerControl(msg.offerId);                             // nothing is captured until Take control
              break;
            case 'RC_DENY':
              if (from !== sharerIdentity) break;
              requestPending = acceptPending = false; if (ui) ui.offered = null;
              toast(msg.reason === 'cooldown' ? 'Please wait a minute before asking again.'
                  : msg.reason === 'busy' ? (sharerName + ' is answering another request.')
                  : msg.reason === 'denied' ? (sharerName + ' did not allow control.')
                  : 'Remote control is not available right now.');
              renderViewerUi();
              break;
            case 'RC_END':
              if (from !== sharerIdentity) break;
              if (mySession) toast('Remote control ended.');
              stopControlling();
              break;
          }
          return true;
        }

        function onParticipantJoined(p) { if (cfg.postToHost && shareAvailable && p) setTimeout(() => send(stateMessage(), p.identity), 1200); }

        function onParticipantLeft(p) {
          if (!p) return;
          if (cfg.postToHost) { helloPeers.delete(p.identity); host('RC_PEER_LEFT', { identity: p.identity }); rosterChanged(); }
          if (p.identity === sharerIdentity) onRemoteShareEnded();
        }

        // ── viewer ──────────────────────────────────────────────────────────────────────────────────
        function onRemoteShare(participant, videoEl) {
          onRemoteShareEnded();
          sharerIdentity = participant.identity;
          sharerName = participant.name || 'The presenter';
          stageVideo = videoEl;
          send({ type: 'RC_QUERY' }, sharerIdentity);
          renderViewerUi();                                       // zoom and full screen are offered for any shared screen
        }

        function onRemoteShareEnded() {
          stopControlling(true);
          view.full = false; view.controls = false; view.pan = false; view.zoom = 1; view.tx = view.ty = 0; panning = null;
          try { if (stageVideo) stageVideo.style.transform = ''; } catch (_) {}
          syncMode();
          sharerIdentity = null; sharerOffers = false; stateController = null; stageVideo = null; requestPending = acceptPending = false;
          if (ui) { ui.bar.remove(); ui.layer.remove(); ui = null; }
        }

        // ── how the shared screen is looked at: zoom, pan, full screen, and getting the call's own chrome out of the way ──
        // While controlling, the call's top bar, participant strip and control bar all sit on top of the very screen
        // being operated (the Start button, the taskbar, menus). So control switches the page into ""immersive"" mode:
        // the shared screen fills the window and the call controls are hidden until asked for (the Call controls button).
        let immersiveOn = false, fullscreenOn = false, collapseTimer = null, panning = null;
        const view = { zoom: 1, tx: 0, ty: 0, pan: false, full: false, controls: false, collapsed: false };

        function fitScale() {
          const v = stageVideo, st = cfg && cfg.stage; if (!v || !st || !v.videoWidth || !v.videoHeight) return 1;
          const r = st.getBoundingClientRect();
          return Math.min(r.width / v.videoWidth, r.height / v.videoHeight) || 1;
        }

        function applyView() {
          const v = stageVideo, st = cfg && cfg.stage; if (!v || !st) return;
          const r = st.getBoundingClientRect(), z = view.zoom;
          view.tx = Math.min(0, Math.max(r.width * (1 - z), view.tx));       // the picture always covers the window
          view.ty = Math.min(0, Math.max(r.height * (1 - z), view.ty));
          v.style.transformOrigin = '0 0';
          v.style.transform = z === 1 ? '' : 'translate(' + view.tx + 'px, ' + view.ty + 'px) scale(' + z + ')';
          if (ui) {
            ui.zoomLabel.textContent = z === 1 ? 'Fit' : Math.round(fitScale() * z * 100) + '%';
            ui.pan.style.display = z > 1 ? '' : 'none';
            ui.pan.style.background = view.pan ? '#2b6cb0' : '#3a4150';
            ui.layer.style.cursor = view.pan ? 'grab' : 'crosshair';
          }
        }

        function zoomBy(factor, cx, cy) {
          const st = cfg && cfg.stage; if (!stageVideo || !st) return;
          const r = st.getBoundingClientRect();
          const px = (cx == null ? r.left + r.width / 2 : cx) - r.left, py = (cy == null ? r.top + r.height / 2 : cy) - r.top;
          const nz = Math.max(1, Math.min(6, view.zoom * factor));
          if (nz === view.zoom) return;
          view.tx = px - (px - view.tx) * nz / view.zoom;                    // the point under the pointer stays put
          view.ty = py - (py - view.ty) * nz / view.zoom;
          view.zoom = nz;
          if (nz === 1) { view.tx = view.ty = 0; view.pan = false; }
          applyView();
        }

        function zoomFit() { view.zoom = 1; view.tx = view.ty = 0; view.pan = false; applyView(); }

        function syncMode() {
          const wantImmersive = !!mySession || view.full;
          if (wantImmersive !== immersiveOn) {
            immersiveOn = wantImmersive;
            if (!immersiveOn) view.controls = false;
            try { if (cfg.setImmersive) cfg.setImmersive(immersiveOn); } catch (_) {}
          }
          const wantFull = view.full && !!stageVideo;
          if (wantFull !== fullscreenOn) { fullscreenOn = wantFull; try { if (cfg.setFullscreen) cfg.setFullscreen(fullscreenOn); } catch (_) {} }
          try { if (cfg.setCallControls) cfg.setCallControls(immersiveOn ? view.controls : true); } catch (_) {}
          setTimeout(applyView, 60);                                           // the stage has just changed size
        }

        function setCollapsed(c) {
          if (!ui) return;
          view.collapsed = c;
          ui.body.style.display = c ? 'none' : 'flex';
          ui.tab.style.display = c ? '' : 'none';
          ui.bar.style.background = c ? 'transparent' : 'rgba(20,22,30,0.88)';
          ui.bar.style.borderColor = c ? 'transparent' : '#3a4150';
          ui.bar.style.padding = c ? '0' : '3px 8px 3px 12px';
        }

        // While controlling, the bar shrinks to a small tab after a few seconds so it stops covering the top of their screen.
        function scheduleCollapse() {
          clearTimeout(collapseTimer);
          if (!mySession) return;
          collapseTimer = setTimeout(() => { if (mySession && ui && !ui.offered) setCollapsed(true); }, 5000);
        }

        function ensureUi() {
          if (ui || !cfg.stage) return ui;
          const font = 'font:600 12px Segoe UI,Roboto,sans-serif;';
          const bar = document.createElement('div');
          bar.style.cssText = 'position:absolute;top:6px;left:50%;transform:translateX(-50%);width:max-content;z-index:40;display:none;align-items:center;' +
            'background:rgba(20,22,30,0.88);color:#fff;border:1px solid #3a4150;border-radius:16px;padding:3px 8px 3px 12px;max-width:96%;' + font;
          const body = document.createElement('div');
          body.style.cssText = 'display:flex;align-items:center;gap:6px;flex-wrap:wrap;justify-content:center;';
          const label = document.createElement('span');
          label.style.cssText = 'white-space:nowrap;overflow:hidden;text-overflow:ellipsis;max-width:40vw;';
          const mk = (text, bg, title) => { const b = document.createElement('button'); b.textContent = text; if (title) b.title = title;
            b.style.cssText = 'width:auto;height:auto;min-width:0;min-height:0;flex:none;line-height:1.25;border:0;border-radius:11px;padding:5px 10px;color:#fff;cursor:pointer;white-space:nowrap;' + font + 'background:' + bg + ';'; return b; };
          const tool = (text, title) => { const b = mk(text, '#3a4150', title); b.style.padding = '4px 8px'; return b; };
          const ask = mk('Request control', '#2b6cb0'), release = mk('Release control', '#c62828'),
                keys = mk('Keyboard', '#3a4150'), right = mk('Right-click', '#3a4150'),
                take = mk('Take control', '#2e7d32'), decline = mk('No thanks', '#3a4150');
          const sep = document.createElement('span'); sep.style.cssText = 'width:1px;height:16px;background:#3a4150;';
          const zoomOut = tool('\u2212', 'Zoom out (Ctrl + mouse wheel)'), zoomLabel = tool('Fit', 'Fit to window / actual size'),
                zoomIn = tool('+', 'Zoom in (Ctrl + mouse wheel)'), pan = tool('Move', 'Drag the picture to look around (or use the middle mouse button)'),
                full = tool('Full screen', 'Full screen'), chrome = tool('Call controls', 'Show or hide the call controls (mic, camera, end call)'),
                fold = tool('\u25B4', 'Shrink this bar');
          body.append(label, ask, take, decline, keys, right, release, sep, zoomOut, zoomLabel, zoomIn, pan, full, chrome, fold);
          const tab = mk('Controls \u25BE', 'rgba(20,22,30,0.85)', 'Show the control bar'); tab.style.display = 'none'; tab.style.padding = '2px 12px';
          bar.append(body, tab);

          // Sits exactly over the picture while controlling; swallows every pointer event so the call page never reacts.
          const layer = document.createElement('div');
          layer.style.cssText = 'position:absolute;inset:0;z-index:35;display:none;cursor:crosshair;touch-action:none;outline:none;';
          layer.tabIndex = 0;
          const typer = document.createElement('textarea');   // Android: brings up the on-screen keyboard
          typer.setAttribute('autocapitalize', 'off'); typer.setAttribute('autocomplete', 'off'); typer.setAttribute('autocorrect', 'off'); typer.spellcheck = false;
          typer.style.cssText = 'position:absolute;left:0;bottom:0;width:1px;height:1px;opacity:0.01;border:0;padding:0;';
          layer.appendChild(typer);

          cfg.stage.append(layer, bar);
          ui = { bar, body, tab, label, ask, release, keys, right, take, decline, zoomLabel, pan, full, chrome, layer, typer, offered: null };

          ask.onclick = () => { if (!sharerIdentity) return; requestPending = true; send({ type: 'RC_REQUEST' }, sharerIdentity);
                                toast('Asked ' + sharerName + ' for control\u2026'); renderViewerUi();
                                setTimeout(() => { if (requestPending) { requestPending = false; renderViewerUi(); } }, 35000); };
          release.onclick = () => { if (sharerIdentity) send({ type: 'RC_RELEASE' }, sharerIdentity); stopControlling(); };
          take.onclick = () => { const o = ui.offered; ui.offered = null; if (!o || !sharerIdentity) return; acceptPending = true;
                                 send({ type: 'RC_ACCEPT', offerId: o }, sharerIdentity); renderViewerUi();
                                 setTimeout(() => { if (acceptPending) { acceptPending = false; renderViewerUi(); } }, 15000); };
          decline.onclick = () => { ui.offered = null; if (sharerIdentity) send({ type: 'RC_DECLINE' }, sharerIdentity); renderViewerUi(); };
          keys.onclick = () => { typer.value = ''; typer.focus(); };
          right.onclick = () => { rightClickNext = !rightClickNext; right.style.background = rightClickNext ? '#2b6cb0' : '#3a4150'; };

          zoomIn.onclick = () => zoomBy(1.25);
          zoomOut.onclick = () => zoomBy(1 / 1.25);
          zoomLabel.onclick = () => { if (view.zoom > 1) zoomFit(); else { const f = fitScale(); zoomBy(f > 0 && f < 0.95 ? 1 / f : 2); } };
          pan.onclick = () => { view.pan = !view.pan; applyView(); };
          full.onclick = () => { view.full = !view.full; if (!view.full) view.controls = false; syncMode(); renderViewerUi(); };
          chrome.onclick = () => { view.controls = !view.controls; syncMode(); renderViewerUi(); };
          fold.onclick = () => setCollapsed(true);
          tab.onclick = () => setCollapsed(false);
          bar.addEventListener('mouseenter', () => { clearTimeout(collapseTimer); setCollapsed(false); });
          bar.addEventListener('mouseleave', scheduleCollapse);
          // Clicking a bar button must not take the keyboard away from the remote screen.
          bar.addEventListener('click', e => { if (mySession && ui && e.target !== ui.keys) { try { ui.layer.focus(); } catch (_) {} } });

          wireCapture(layer, typer);
          return ui;
        }

        // The presenter offered control without being asked. Nothing exists on their PC yet (no session, no banner):
        // it is created only if this viewer accepts, and the offer lapses by itself after 30 seconds.
        function offerControl(offerId) {
          ensureUi(); if (!ui) return;
          ui.offered = offerId;
          setTimeout(() => { if (ui && ui.offered === offerId) ui.decline.onclick(); }, 30000);
          renderViewerUi();
        }

        function renderViewerUi() {
          if (!sharerIdentity) return;
          ensureUi(); if (!ui) return;
          const controlling = !!mySession, offered = !!ui.offered;
          const someoneElse = !!stateController && stateController !== me();
          const busy = requestPending || acceptPending;
          const show = (el, on) => { el.style.display = on ? '' : 'none'; };

          show(ui.ask, !controlling && !offered && !someoneElse && !busy && sharerOffers);
          show(ui.take, offered && !controlling); show(ui.decline, offered && !controlling);
          show(ui.release, controlling); show(ui.right, controlling); show(ui.keys, controlling && !!cfg.touch);

          let text = '';
          if (controlling) text = 'You are controlling ' + sharerName + '\u2019s screen';
          else if (offered) text = sharerName + ' is giving you control of their screen';
          else if (someoneElse) text = (stateControllerName || 'Someone') + ' is controlling ' + sharerName + '\u2019s screen';
          else if (busy) text = 'Waiting for ' + sharerName + ' to answer\u2026';
          ui.label.textContent = text; show(ui.label, !!text);

          // The bar is always there while someone else's screen is on the stage: zoom and full screen do not need control.
          show(ui.chrome, immersiveOn);
          ui.chrome.style.background = view.controls ? '#2b6cb0' : '#3a4150';
          ui.full.textContent = view.full ? 'Exit full screen' : 'Full screen';
          ui.layer.style.display = controlling ? 'block' : 'none';
          ui.bar.style.display = 'flex';

          if (controlling && !offered && !busy) scheduleCollapse(); else setCollapsed(false);
          applyView();
        }

        function startControlling(sessionId) {
          mySession = sessionId; seq = 0; rightClickNext = false;
          syncMode();                                             // control = the shared screen fills the window
          renderViewerUi();
          if (ui) ui.layer.focus();
          clearInterval(heartbeatTimer);
          heartbeatTimer = setInterval(() => sendInput([]), 2000);   // ""still here"": silence ends control on the sharer's PC
          try { if (cfg.onControlling) cfg.onControlling(true); } catch (_) {}
          toast('You can now control ' + sharerName + '’s screen.');
        }

        function stopControlling(silent) {
          clearInterval(heartbeatTimer); heartbeatTimer = null;
          clearTimeout(moveTimer); moveTimer = null; pendingMove = null;
          if (mySession) { try { if (cfg.onControlling) cfg.onControlling(false); } catch (_) {} }
          if (lastTouch && lastTouch.hold) clearTimeout(lastTouch.hold);
          mySession = null; lastTouch = null; twoFinger = null; panning = null;
          if (ui) { ui.offered = null; try { ui.typer.blur(); } catch (_) {} }
          clearTimeout(collapseTimer);
          syncMode();
          if (!silent) renderViewerUi();
        }

        function sendInput(events) {
          const session = mySession;
          if (!session || !sharerIdentity) return;
          send({ type: 'RC_INPUT', sessionId: session, seq: ++seq, events }, sharerIdentity);
        }

        /// Position inside the actual picture (the video is letter-boxed inside its element), as 0..1 fractions.
        function fraction(clientX, clientY) {
          const v = stageVideo; if (!v || !v.videoWidth || !v.videoHeight) return null;
          const r = v.getBoundingClientRect();
          const scale = Math.min(r.width / v.videoWidth, r.height / v.videoHeight);
          const w = v.videoWidth * scale, h = v.videoHeight * scale;
          const x = (clientX - (r.left + (r.width - w) / 2)) / w, y = (clientY - (r.top + (r.height - h) / 2)) / h;
          if (x < 0 || x > 1 || y < 0 || y > 1) return null;   // on the black bars: not part of their screen
          return { x, y };
        }

        function flushMove() { moveTimer = null; if (pendingMove) { const m = pendingMove; pendingMove = null; sendInput([m]); } }
        function queueMove(p) { pendingMove = { t: 'm', x: p.x, y: p.y }; if (!moveTimer) moveTimer = setTimeout(flushMove, 33); }
        function sendNow(events) { const out = []; if (pendingMove) { out.push(pendingMove); pendingMove = null; } sendInput(out.concat(events)); }

        function wireCapture(layer, typer) {
          const stop = e => { e.preventDefault(); e.stopPropagation(); };
          const button = e => rightClickNext ? 2 : (e.button === 1 ? 1 : e.button === 2 ? 2 : 0);
          let lastP = null;   // last pointer position that was on the picture

          // Zoomed in, nudging the pointer against the window edge slides the picture, so every corner stays reachable.
          const edgeNudge = e => {
            if (view.zoom <= 1.001 || !cfg.stage) return;
            const r = cfg.stage.getBoundingClientRect(), m = 28, step = 16;
            if (e.clientX - r.left < m) view.tx += step; else if (r.right - e.clientX < m) view.tx -= step;
            if (e.clientY - r.top < m) view.ty += step; else if (r.bottom - e.clientY < m) view.ty -= step;
            applyView();
          };
          layer.addEventListener('mousemove', e => { if (!mySession) return;
            if (panning) { view.tx += e.clientX - panning.x; view.ty += e.clientY - panning.y; panning.x = e.clientX; panning.y = e.clientY; applyView(); return; }
            edgeNudge(e); const p = fraction(e.clientX, e.clientY); if (p) { lastP = p; queueMove(p); } });
          layer.addEventListener('mousedown', e => { if (!mySession) return; stop(e); layer.focus();
            if (view.pan || e.button === 1) { panning = { x: e.clientX, y: e.clientY }; layer.style.cursor = 'grabbing'; return; }   // middle button or Move: look around, do not click
            const p = fraction(e.clientX, e.clientY);
            if (p) { lastP = p; sendNow([{ t: 'd', b: button(e), x: p.x, y: p.y }]); } });
          layer.addEventListener('mouseup', e => { if (!mySession) return; stop(e);
            if (panning) { panning = null; layer.style.cursor = view.pan ? 'grab' : 'crosshair'; return; }
            const p = fraction(e.clientX, e.clientY) || lastP || { x: 0.5, y: 0.5 };
            sendNow([{ t: 'u', b: button(e), x: p.x, y: p.y }]);
            if (rightClickNext) { rightClickNext = false; if (ui) ui.right.style.background = '#3a4150'; } });
          layer.addEventListener('wheel', e => { if (!mySession) return; stop(e);
            if (e.ctrlKey) { zoomBy(e.deltaY < 0 ? 1.2 : 1 / 1.2, e.clientX, e.clientY); return; }   // Ctrl + wheel zooms the view, never the remote screen
            const p = fraction(e.clientX, e.clientY);
            if (p) sendNow([{ t: 'w', x: p.x, y: p.y, dx: e.deltaX, dy: e.deltaY }]); }, { passive: false });
          layer.addEventListener('contextmenu', stop);

          // Keyboard: only while controlling and only when the control layer (not the call's chat box) has focus.
          layer.addEventListener('keydown', e => { if (!mySession || e.target === typer) return; stop(e);
            if (e.key && e.key.length === 1 && !e.ctrlKey && !e.altKey && !e.metaKey) sendNow([{ t: 's', text: e.key }]);
            else if (e.code) sendNow([{ t: 'kd', c: e.code }]); });
          layer.addEventListener('keyup', e => { if (!mySession || e.target === typer) return; stop(e);
            if (!(e.key && e.key.length === 1 && !e.ctrlKey && !e.altKey && !e.metaKey) && e.code) sendNow([{ t: 'ku', c: e.code }]); });
          layer.addEventListener('blur', () => { if (mySession) sendNow(['ShiftLeft','ShiftRight','ControlLeft','ControlRight','AltLeft','AltRight'].map(c => ({ t: 'ku', c }))); });

          // Touch (Android): one finger moves the pointer and clicks where it lifts; press and hold (without moving)
          // picks up for a drag, which is dropped where the finger lifts; two fingers scroll.
          const cancelHold = () => { if (lastTouch && lastTouch.hold) { clearTimeout(lastTouch.hold); lastTouch.hold = null; } };
          const endDrag = () => { if (lastTouch && lastTouch.dragging) { const p = lastTouch.p; lastTouch.dragging = false; sendNow([{ t: 'u', b: 0, x: p.x, y: p.y }]); layer.style.cursor = 'crosshair'; } };
          layer.addEventListener('touchstart', e => { if (!mySession) return; stop(e);
            if (view.pan && e.touches.length === 1) { panning = { x: e.touches[0].clientX, y: e.touches[0].clientY }; return; }   // Move mode: a finger drags the picture
            if (e.touches.length === 2) { cancelHold(); endDrag(); twoFinger = { y: (e.touches[0].clientY + e.touches[1].clientY) / 2, x: (e.touches[0].clientX + e.touches[1].clientX) / 2 }; lastTouch = null; return; }
            const t = e.touches[0], p = fraction(t.clientX, t.clientY); if (!p) return;
            const touch = lastTouch = { p, moved: false, dragging: false, x: t.clientX, y: t.clientY, hold: null };
            queueMove(p);
            touch.hold = setTimeout(() => { touch.hold = null; if (lastTouch !== touch || touch.moved || !mySession) return;
              touch.dragging = true; sendNow([{ t: 'm', x: touch.p.x, y: touch.p.y }, { t: 'd', b: 0, x: touch.p.x, y: touch.p.y }]);
              try { navigator.vibrate && navigator.vibrate(25); } catch (_) {} }, 450); }, { passive: false });
          layer.addEventListener('touchmove', e => { if (!mySession) return; stop(e);
            if (panning && e.touches.length === 1) { const t = e.touches[0]; view.tx += t.clientX - panning.x; view.ty += t.clientY - panning.y; panning.x = t.clientX; panning.y = t.clientY; applyView(); return; }
            if (e.touches.length === 2 && twoFinger) { const y = (e.touches[0].clientY + e.touches[1].clientY) / 2, x = (e.touches[0].clientX + e.touches[1].clientX) / 2;
              const p = fraction(x, y); if (p) sendNow([{ t: 'w', x: p.x, y: p.y, dx: (twoFinger.x - x) * 3, dy: (twoFinger.y - y) * 3 }]); twoFinger = { x, y }; return; }
            const t = e.touches[0], p = t && fraction(t.clientX, t.clientY); if (!p || !lastTouch) return;
            if (Math.abs(t.clientX - lastTouch.x) + Math.abs(t.clientY - lastTouch.y) > 12) { lastTouch.moved = true; if (!lastTouch.dragging) cancelHold(); }
            lastTouch.p = p; queueMove(p); }, { passive: false });
          const touchDone = e => { if (!mySession) return; stop(e);
            if (panning) { if (e.touches.length === 0) panning = null; return; }
            if (twoFinger) { if (e.touches.length === 0) twoFinger = null; return; }
            if (!lastTouch) return; cancelHold();
            if (lastTouch.dragging) { endDrag(); lastTouch = null; return; }
            const p = lastTouch.p, b = rightClickNext ? 2 : 0; lastTouch = null;
            if (e.type === 'touchcancel') return;
            sendNow([{ t: 'm', x: p.x, y: p.y }, { t: 'd', b, x: p.x, y: p.y }, { t: 'u', b, x: p.x, y: p.y }]);
            if (rightClickNext) { rightClickNext = false; if (ui) ui.right.style.background = '#3a4150'; } };
          layer.addEventListener('touchend', touchDone, { passive: false });
          layer.addEventListener('touchcancel', touchDone, { passive: false });


          // On-screen keyboard: text arrives as input events, not key events.
          typer.addEventListener('beforeinput', e => { if (!mySession) return;
            if (e.inputType === 'deleteContentBackward') { e.preventDefault(); sendNow([{ t: 'kd', c: 'Backspace' }, { t: 'ku', c: 'Backspace' }]); }
            else if (e.inputType === 'insertLineBreak' || e.inputType === 'insertParagraph') { e.preventDefault(); sendNow([{ t: 'kd', c: 'Enter' }, { t: 'ku', c: 'Enter' }]); } });
          typer.addEventListener('input', e => { if (!mySession) return; const text = (e.data != null ? e.data : typer.value) || ''; typer.value = '';
            for (let i = 0; i < text.length; i += 30) sendNow([{ t: 's', text: text.substr(i, 30) }]); });
        }

        return {
          init(config) {
            cfg = config;
            if (cfg.stage) {
              // Ctrl + wheel zooms whenever someone's screen is on the stage, controlling or not.
              cfg.stage.addEventListener('wheel', e => { if (!stageVideo || !e.ctrlKey) return; e.preventDefault(); zoomBy(e.deltaY < 0 ? 1.2 : 1 / 1.2, e.clientX, e.clientY); }, { passive: false });
              try { if (typeof ResizeObserver === 'function') new ResizeObserver(() => applyView()).observe(cfg.stage); } catch (_) {}
            }
          },
          onData, onHostMessage, onLocalShareStarted, onLocalShareStopped, onRemoteShare, onRemoteShareEnded,
          onParticipantJoined, onParticipantLeft, rosterAction, give, stopFromSharer
        };
      })();";
    #endregion
}
