namespace GarvaRio.Core.Calls;

/// <summary>
/// The page half of "in one call on two devices" for the web call, injected into the call page.
///
/// <para>Participant identity is "{user}~{deviceTag}", so one person can be in a room from more
/// than one device. The script:</para>
/// <list type="bullet">
///   <item>tags this device with {"user","device"} metadata after connecting, so my other device
///         can be named ("your phone", "Windows", "your Mac");</item>
///   <item>while my other device is in the call, shows "Also in this call on …" with
///         "Leave on this device";</item>
///   <item>ignores tracks from my own other device and stops their audio;</item>
///   <item>keeps the speaker off on a device the person added, with "Turn speaker on";</item>
///   <item>counts a person's devices for the roster and tells whether a person is still here on
///         another device;</item>
///   <item>after the server's "moved" message, gives the text to show when this device is
///         disconnected.</item>
/// </list>
/// The page passes everything in the one <c>init(config)</c> object:
/// { identity, device, addedDevice, getRoom, leaveHere }.
/// </summary>
public static class TwoDevicesScript
{
    /// <summary>
    /// JS that declares <c>TwoDev</c>, an object with init/onConnected/onTrackSubscribed/onData/
    /// movedText/refresh/setSpeakerOff/startMuted/personOf/isMyOtherDevice/deviceCount/
    /// personStillHere/rosterName/PersonMap/label.
    /// </summary>
    public const string Js = """
      const TwoDev = (() => {
        let cfg = null, bar = null, speakerOff = false, movedTo = null, observer = null;
        const LABELS = { phone: 'your phone', windows: 'Windows', mac: 'your Mac' };
        const personOf = id => String(id || '').split('~')[0];
        const room = () => cfg && cfg.getRoom ? cfg.getRoom() : null;
        const myIdentity = () => { const r = room(); return (r && r.localParticipant && r.localParticipant.identity) || (cfg ? cfg.identity : ''); };
        const label = d => LABELS[String(d || '').toLowerCase()] || 'another device';

        function deviceOf(p) {
          try { const m = JSON.parse((p && p.metadata) || '{}'); return m && typeof m.device === 'string' ? m.device : null; }
          catch (_) { return null; }
        }
        function isMyOtherDevice(p) {
          return !!p && !!p.identity && p.identity !== myIdentity() && personOf(p.identity) === personOf(myIdentity());
        }
        function myOtherDevices() {
          const r = room();
          return r ? [...r.remoteParticipants.values()].filter(isMyOtherDevice) : [];
        }
        /** How many devices this participant's person has in the room (1 when unknown). */
        function deviceCount(p) {
          const r = room();
          if (!r || !p) return 1;
          const who = personOf(p.identity);
          let n = r.localParticipant && personOf(r.localParticipant.identity) === who ? 1 : 0;
          for (const o of r.remoteParticipants.values()) if (personOf(o.identity) === who) n++;
          return Math.max(1, n);
        }
        /** True while another device of p's person is still in the room (so p leaving is not the person leaving). */
        function personStillHere(p) {
          const r = room();
          if (!r || !p) return false;
          const who = personOf(p.identity);
          for (const o of r.remoteParticipants.values()) if (o.identity !== p.identity && personOf(o.identity) === who) return true;
          return false;
        }
        function rosterName(base, p) {
          const n = deviceCount(p);
          return n > 1 ? base + ' (' + n + ' devices)' : base;
        }

        /** A Map keyed by person: "{id}" and "{id}~{tag}" are the same entry. */
        class PersonMap extends Map {
          get(k) { return super.get(personOf(k)); }
          set(k, v) { return super.set(personOf(k), v); }
          has(k) { return super.has(personOf(k)); }
          delete(k) { return super.delete(personOf(k)); }
        }

        function ensureBar() {
          if (bar) return bar;
          bar = document.createElement('div');
          bar.id = 'twodev-bar';
          bar.setAttribute('role', 'status');
          bar.style.cssText = 'position:fixed;bottom:96px;left:50%;transform:translateX(-50%);z-index:61;display:none;' +
            'flex-direction:column;gap:6px;max-width:92%;padding:8px 12px;border-radius:12px;' +
            'background:rgba(30,58,110,0.96);color:#fff;font:13px/1.35 system-ui,-apple-system,"Segoe UI",sans-serif;' +
            'box-shadow:0 4px 16px rgba(0,0,0,0.35);';
          document.body.appendChild(bar);
          return bar;
        }
        function row(text, buttonText, onClick) {
          const line = document.createElement('div');
          line.style.cssText = 'display:flex;align-items:center;gap:10px;justify-content:space-between';
          const t = document.createElement('span');
          t.textContent = text;
          line.appendChild(t);
          if (buttonText) {
            const b = document.createElement('button');
            b.type = 'button';
            b.textContent = buttonText;
            b.style.cssText = 'border:0;border-radius:8px;padding:5px 11px;font-weight:600;cursor:pointer;background:#fff;color:#1e3a6e;white-space:nowrap';
            b.onclick = onClick;
            line.appendChild(b);
          }
          return line;
        }
        function refresh() {
          if (!cfg || movedTo !== null) return;
          const b = ensureBar();
          b.innerHTML = '';
          const others = myOtherDevices();
          if (others.length > 0)
            b.appendChild(row('Also in this call on ' + label(deviceOf(others[0])), 'Leave on this device', () => { try { cfg.leaveHere(); } catch (_) {} }));
          if (speakerOff)
            b.appendChild(row('Speaker is off on this device', 'Turn speaker on', () => setSpeakerOff(false)));
          b.style.display = b.children.length ? 'flex' : 'none';
        }
        function setSpeakerOff(off) {
          speakerOff = !!off;
          document.querySelectorAll('audio').forEach(a => { a.muted = speakerOff; });
          refresh();
        }

        function init(c) {
          cfg = c || {};
          speakerOff = !!cfg.addedDevice;
          try {
            observer = new MutationObserver(muts => {
              if (!speakerOff) return;
              for (const m of muts) for (const n of m.addedNodes)
                if (n && n.tagName === 'AUDIO') n.muted = true;
            });
            observer.observe(document.body, { childList: true, subtree: true });
          } catch (_) {}
          refresh();
        }
        /** After room.connect: tag this device ({"user","device"}) so my other device can name it. */
        function onConnected() {
          const r = room();
          try {
            if (r && r.localParticipant && cfg.device && typeof r.localParticipant.setMetadata === 'function')
              r.localParticipant.setMetadata(JSON.stringify({ user: personOf(myIdentity()), device: cfg.device })).catch(() => {});
          } catch (_) {}
          refresh();
        }
        /** For TrackSubscribed: true = this track is from my own other device; the page must ignore it. */
        function onTrackSubscribed(track, publication, participant) {
          if (!isMyOtherDevice(participant)) return false;
          if (track && track.kind === 'audio') {
            try { track.detach().forEach(el => el.remove()); } catch (_) {}
            try { publication.setSubscribed(false); } catch (_) {}
          }
          return true;
        }
        /** For DataReceived: a "moved" message from the server (no participant). True = handled. */
        function onData(msg, participant) {
          if (!msg || msg.type !== 'moved' || participant) return false;
          movedTo = typeof msg.device === 'string' ? msg.device : 'other';
          return true;
        }
        /** For Disconnected: the text to show when this device was moved, else null. */
        function movedText(reason) {
          if (reason === 2 || (movedTo !== null && reason === 4)) {
            if (movedTo === null) movedTo = 'other';
            if (bar) bar.style.display = 'none';
            return 'Moved to ' + label(movedTo) + '.';
          }
          return null;
        }
        const startMuted = () => !!(cfg && cfg.addedDevice);

        return { init, onConnected, onTrackSubscribed, onData, movedText, refresh, setSpeakerOff, startMuted,
                 personOf, isMyOtherDevice, deviceCount, personStillHere, rosterName, PersonMap, label };
      })();
""";
}
