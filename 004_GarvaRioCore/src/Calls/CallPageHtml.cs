using System.Text.Json;
using GarvaRio.Core.RemoteControl;
using Telnotor.Common.Models;

namespace GarvaRio.Core.Calls;

/// <summary>
/// Builds the call page both call windows host (WebView2 on Windows, the Avalonia web view on the
/// Mac): it joins <see cref="LiveKitSessionResponse.RoomName"/> at <see cref="LiveKitSessionResponse.Url"/>
/// with the session token through the pinned livekit-client (<see cref="PinnedScripts"/>), shows the
/// tiles, and runs the in-call parts that live in their own scripts: two devices
/// (<see cref="TwoDevicesScript"/>), hand raising and the whiteboard (<see cref="CallExtrasScript"/>),
/// the weak-connection notice (<see cref="PoorConnectionScript"/>) and remote control
/// (<see cref="RemoteControlScript"/>).
///
/// <para>Page → host messages (<c>window.chrome.webview.postMessage</c>, JSON with <c>action</c>):
/// CALL_ENDED {durationSeconds, participantNames, notes}, SEND_CHAT_MESSAGE {text}, BREAKOUT {op, rooms,
/// minutes, room}, TOGGLE_RECORDING {requestedState}, GENERATE_MOM {fileName, language}, MOVED_AWAY,
/// WINDOW_FULLSCREEN {on}, OPEN_ADD_PEOPLE, INVITE_USER {userId}, REMOVE_PARTICIPANT {identity},
/// MI_LOAD, MI_ASK {question}, START_LIVE_TRANSCRIPT {language}, AUDIO_CHUNK {base64},
/// STOP_LIVE_TRANSCRIPT, SAVE_CUSTOM_BG {base64}, and the remote-control RC_* actions. Plain strings
/// are log lines.</para>
/// <para>Host → page messages (JSON with <c>action</c>, or <c>type</c> for BREAKOUT_* and RC_*):
/// FEATURES, CHAT_MESSAGE_EVENT, PARTICIPANT_JOINING_EVENT, RECORDING_INITIALIZED_EVENT,
/// RECORDING_ERROR, REMOTE_REC_STATE, MOM_RESULT, CANDIDATE_USERS, INVITE_RESULT, REMOVE_RESULT,
/// MI_VIEW, MI_ANSWER, LIVE_TRANSCRIPT, LIVE_TRANSCRIPT_ERROR, BREAKOUT_STATE, BREAKOUT_RESULT, RC_*.</para>
/// </summary>
public static class CallPageHtml
{
    /// <param name="session">The room to join; read by the page under its PascalCase names.</param>
    /// <param name="mirrored">Show the own camera mirrored.</param>
    /// <param name="platform">This device's kind (<see cref="CallDeviceKind"/>), shown to the
    /// person's other devices; empty leaves the device unnamed. Remote control is offered only by a
    /// "windows" host.</param>
    public static string Build(LiveKitSessionResponse session, bool mirrored = true, string platform = "")
    {
        // "</" is escaped so a value can never close the script element; JSON.parse reads it back.
        var sessionJson = JsonSerializer.Serialize(session).Replace("</", "<\\/");
        // The anonymous object keeps its property names as written, so the page reads
        // config.mirrored, config.platform and config.addedDevice. The session, by contrast, keeps
        // its PascalCase names. A null platform becomes an empty string, so the page's strict
        // comparison with "windows" sees a string and not null.
        var configJson = JsonSerializer.Serialize(new
        {
            mirrored,
            platform = platform ?? string.Empty,
            addedDevice = CallIdentity.IsAddedDevice(session.ParticipantIdentity),
        }).Replace("</", "<\\/");

        // The raw string uses two dollar signs, so only doubled braces interpolate and the single
        // braces of the CSS and script pass through as written. The page text must therefore never
        // contain two adjacent braces of its own; spacing them apart, as in "} }", keeps them
        // literal.
        return $$"""
<!doctype html>
<html>
<head>
  <meta charset="utf-8" />
  <meta name="viewport" content="width=device-width, initial-scale=1" />
  <title>Call</title>
  <style>
    html, body { margin:0; height:100%; background:#14161a; color:#eee; font:14px system-ui,-apple-system,"Segoe UI",sans-serif; overflow:hidden; }
    #app { display:flex; flex-direction:column; height:100%; }
    #top { display:flex; align-items:center; gap:12px; padding:8px 14px; background:#1c1f25; }
    #title { font-weight:600; flex:1; overflow:hidden; text-overflow:ellipsis; white-space:nowrap; }
    #status, #timer { color:#aab; font-size:12px; }
    #rec { display:none; color:#fff; background:#c62828; border-radius:10px; padding:2px 8px; font-size:12px; }
    #main { flex:1; display:flex; min-height:0; }
    #stage { flex:1; position:relative; min-width:0; }
    #tiles { position:absolute; inset:0; display:grid; gap:8px; padding:8px; grid-template-columns:repeat(auto-fit,minmax(260px,1fr)); grid-auto-rows:minmax(160px,1fr); }
    .tile { position:relative; background:#22262e; border-radius:12px; overflow:hidden; display:flex; align-items:center; justify-content:center; }
    .tile video { width:100%; height:100%; object-fit:cover; background:#000; }
    .tile video.mirror { transform:scaleX(-1); }
    .tile video.screen { object-fit:contain; }
    .tile .name { position:absolute; left:8px; bottom:8px; background:rgba(0,0,0,.55); padding:2px 8px; border-radius:8px; font-size:12px; }
    .tile .avatar { width:72px; height:72px; border-radius:50%; background:#3949ab; display:flex; align-items:center; justify-content:center; font-size:28px; font-weight:600; }
    .tile.speaking { outline:3px solid #4caf50; }
    #side { width:320px; display:none; flex-direction:column; background:#1c1f25; border-left:1px solid #2b2f37; }
    #side.open { display:flex; }
    #sidehead { display:flex; gap:4px; padding:6px; flex-wrap:wrap; }
    #sidehead button { font-size:12px; padding:4px 8px; }
    .panel { display:none; flex:1; flex-direction:column; min-height:0; padding:8px; gap:6px; overflow:auto; }
    .panel.open { display:flex; }
    .row { display:flex; gap:6px; align-items:center; }
    .msg { background:#262a33; border-radius:8px; padding:6px 8px; }
    .msg b { display:block; font-size:11px; color:#9ab; }
    textarea, input, select { background:#262a33; color:#eee; border:1px solid #39404c; border-radius:8px; padding:6px; font:inherit; }
    textarea { resize:vertical; }
    #bar { display:flex; justify-content:center; gap:8px; padding:10px; background:#1c1f25; flex-wrap:wrap; }
    button { background:#2f3440; color:#eee; border:0; border-radius:18px; padding:8px 14px; cursor:pointer; font:inherit; }
    button:hover { background:#3a4150; }
    button.on { background:#1e88e5; }
    button.off { background:#5a2630; }
    button.end { background:#c62828; }
    button[disabled] { opacity:.45; cursor:default; }
    #toast { position:fixed; left:50%; top:56px; transform:translateX(-50%); background:rgba(20,20,20,.92); padding:8px 14px; border-radius:10px; display:none; z-index:80; }
    #ended { position:fixed; inset:0; display:none; align-items:center; justify-content:center; background:rgba(0,0,0,.8); font-size:18px; z-index:90; }
  </style>
  <!-- The library script holds up the page; what the host sends meanwhile (its FEATURES on load) waits here for onHost. -->
  <script>var hostEarly = []; try { window.chrome.webview.addEventListener('message', e => hostEarly && hostEarly.push(e.data)); } catch (_) {}</script>
  {{PinnedScripts.LiveKitScriptTag}}
</head>
<body>
  <div id="app">
    <div id="top"><span id="title"></span><span id="rec">● REC</span><span id="status">Connecting…</span><span id="timer"></span></div>
    <div id="main">
      <div id="stage"><div id="tiles"></div></div>
      <div id="side">
        <div id="sidehead">
          <button data-panel="chat">Chat</button><button data-panel="people">People</button><button data-panel="notes">Notes</button>
          <button data-panel="transcript" id="tab-transcript">Transcript</button><button data-panel="insights">Insights</button>
          <button data-panel="breakouts">Breakouts</button>
        </div>
        <div class="panel" id="p-chat"><div id="chatlog" style="flex:1;display:flex;flex-direction:column;gap:6px;overflow:auto"></div>
          <div class="row"><input id="chatin" style="flex:1" placeholder="Message everyone" /><button id="chatsend">Send</button></div></div>
        <div class="panel" id="p-people"><div id="roster"></div><hr style="border-color:#2b2f37;width:100%" />
          <button id="addpeople">Add people…</button><div id="candidates"></div></div>
        <div class="panel" id="p-notes"><textarea id="notes" rows="12" placeholder="Notes go into the call report when the call ends"></textarea>
          <div class="row"><select id="momlang"><option value="unknown">Auto language</option><option value="en">English</option><option value="hi">Hindi</option></select>
          <button id="mom" disabled>Minutes of meeting</button></div><div id="momout" class="msg" style="display:none;white-space:pre-wrap"></div></div>
        <div class="panel" id="p-transcript"><div class="row"><select id="trlang"><option value="unknown">Auto language</option><option value="en-IN">English</option><option value="hi-IN">Hindi</option></select>
          <button id="trbtn">Start live transcript</button></div><div id="trlog" style="display:flex;flex-direction:column;gap:4px"></div></div>
        <div class="panel" id="p-insights"><div id="mi" class="msg">Open this tab to load the meeting's insights.</div>
          <div class="row"><input id="miq" style="flex:1" placeholder="Ask about this meeting" /><button id="miask">Ask</button></div><div id="mians" class="msg" style="display:none;white-space:pre-wrap"></div></div>
        <div class="panel" id="p-breakouts"><div id="bostate" class="msg">No breakout rooms.</div>
          <div class="row owner-only"><input id="bocount" type="number" min="2" max="10" value="2" style="width:56px" /> rooms,
            <input id="bomins" type="number" min="0" max="240" value="10" style="width:56px" /> min <button id="boopen">Open</button><button id="boclose">Close all</button></div>
          <div class="row"><button id="bojoin">Join my room</button><button id="bomain">Back to main room</button></div></div>
      </div>
    </div>
    <div id="bar">
      <button id="mic">Mic</button><button id="cam">Camera</button><button id="share">Share screen</button>
      <button id="hand">Raise hand</button><button id="board">Board</button><button id="recbtn">Record</button>
      <select id="bg"><option value="none">No background</option><option value="blur">Blur</option><option value="image">Image…</option></select>
      <button id="panel">Panel</button><button id="full">Full screen</button><button id="leave" class="end">Leave</button>
      <input id="bgfile" type="file" accept="image/*" style="display:none" />
    </div>
  </div>
  <div id="toast"></div><div id="ended"></div>

  <script id="session" type="application/json">{{sessionJson}}</script>
  <script id="config" type="application/json">{{configJson}}</script>
  <script>var LK = null;</script>
  <script>{{TwoDevicesScript.Js}}</script>
  <script>{{CallExtrasScript.Js}}</script>
  <script>{{PoorConnectionScript.Js}}</script>
  <script>{{RemoteControlScript.Js}}</script>
  <script>
  (function () {
    const session = JSON.parse(document.getElementById('session').textContent);
    const config = JSON.parse(document.getElementById('config').textContent);
    const $ = id => document.getElementById(id);
    const host = msg => { try { window.chrome.webview.postMessage(typeof msg === 'string' ? msg : JSON.stringify(msg)); } catch (_) {} };
    const log = m => host(String(m));
    let room = null, startedAt = 0, ended = false, recording = false, recFile = null, transcriptOn = false, fullOn = false;
    let features = {}, bgProcessor = null, trCtx = null, trNode = null, trBuf = [];
    const seen = new Map();
    const isOwner = !!session.IsCallOwner;

    $('title').textContent = session.BreakoutName || 'Call';
    document.querySelectorAll('.owner-only').forEach(e => e.style.display = isOwner ? '' : 'none');

    function toast(m) { const t = $('toast'); t.textContent = m; t.style.display = 'block'; clearTimeout(toast.t); toast.t = setTimeout(() => t.style.display = 'none', 3500); }
    function status(m) { $('status').textContent = m; }
    function esc(s) { const d = document.createElement('div'); d.textContent = s == null ? '' : String(s); return d.innerHTML; }

    // livekit-client fires "freeze" for an occluded window and disconnects on it; the call must survive that.
    window.addEventListener('freeze', e => { e.stopImmediatePropagation(); }, true);

    // ── tiles ────────────────────────────────────────────────────────────────────────────────
    function tileId(identity, screen) { return 'tile-' + (screen ? 's-' : '') + identity; }
    function tileFor(identity) { return $(tileId(identity, false)); }
    function ensureTile(p, screen) {
      const id = tileId(p.identity, screen);
      let t = $(id);
      if (t) return t;
      t = document.createElement('div'); t.className = 'tile'; t.id = id;
      const name = (p.name || TwoDev.personOf(p.identity)) + (screen ? ' (screen)' : p.isLocal ? ' (you)' : '');
      t.innerHTML = '<div class="avatar">' + esc(name.charAt(0).toUpperCase()) + '</div><span class="name">' + esc(name) + '</span>';
      $('tiles').appendChild(t);
      return t;
    }
    function removeTiles(identity) { [false, true].forEach(s => { const t = $(tileId(identity, s)); if (t) t.remove(); }); }
    function showVideo(p, track) {
      const screen = track.source === LK.Track.Source.ScreenShare;
      const t = ensureTile(p, screen);
      const old = t.querySelector('video'); if (old) old.remove();
      const v = track.attach();
      if (screen) v.classList.add('screen');
      else if (p.isLocal && config.mirrored) v.classList.add('mirror');
      const av = t.querySelector('.avatar'); if (av) av.style.display = 'none';
      t.insertBefore(v, t.firstChild);
      if (screen && !p.isLocal) RC.onRemoteShare(p, v);
    }
    function hideVideo(p, track) {
      const screen = track.source === LK.Track.Source.ScreenShare;
      const t = $(tileId(p.identity, screen));
      track.detach().forEach(el => el.remove());
      if (screen) { if (t) t.remove(); if (!p.isLocal) RC.onRemoteShareEnded(); return; }
      if (t) { const av = t.querySelector('.avatar'); if (av) av.style.display = ''; }
    }
    function rosterNames() { return [...seen.values()]; }
    function renderRoster() {
      const r = $('roster'); if (!room) return;
      const all = [room.localParticipant, ...room.remoteParticipants.values()];
      r.innerHTML = '';
      for (const p of all) {
        const row = document.createElement('div'); row.className = 'row';
        row.innerHTML = '<span style="flex:1">' + esc(TwoDev.rosterName(p.name || p.identity, p)) + (p.isLocal ? ' (you)' : '') + '</span>';
        const rc = p.isLocal ? '' : RC.rosterAction(p.identity);
        if (rc) { const b = document.createElement('button'); b.textContent = rc === 'stop' ? 'Stop control' : 'Give control';
          b.onclick = () => rc === 'stop' ? RC.stopFromSharer() : RC.give(p.identity, p.name); row.appendChild(b); }
        if (isOwner && !p.isLocal) { const b = document.createElement('button'); b.textContent = 'Remove';
          b.onclick = () => host({ action: 'REMOVE_PARTICIPANT', identity: p.identity }); row.appendChild(b); }
        r.appendChild(row);
      }
    }

    // ── media buttons ────────────────────────────────────────────────────────────────────────
    function paint() {
      if (!room) return;
      const lp = room.localParticipant;
      $('mic').className = lp.isMicrophoneEnabled ? 'on' : 'off';
      $('cam').className = lp.isCameraEnabled ? 'on' : 'off';
      $('share').className = lp.isScreenShareEnabled ? 'on' : '';
      $('rec').style.display = recording ? 'inline' : 'none';
      $('recbtn').className = recording ? 'on' : '';
      $('recbtn').textContent = recording ? 'Stop recording' : 'Record';
      $('mom').disabled = !recFile || features.mom === 'Hidden' || features.mom === 'Upsell';
    }
    const setCamera = async on => { await room.localParticipant.setCameraEnabled(on); paint(); };
    $('mic').onclick = async () => { await room.localParticipant.setMicrophoneEnabled(!room.localParticipant.isMicrophoneEnabled); paint(); };
    $('cam').onclick = async () => { await setCamera(!room.localParticipant.isCameraEnabled); };
    $('share').onclick = async () => {
      try { await room.localParticipant.setScreenShareEnabled(!room.localParticipant.isScreenShareEnabled, { audio: false }); }
      catch (e) { toast('Screen sharing did not start.'); }
      paint();
    };
    $('hand').onclick = () => CallExtras.toggleHand();
    $('board').onclick = () => CallExtras.openBoard(true);
    $('recbtn').onclick = () => {
      if (features.capability === 'Hidden') return;
      if (features.capability === 'Upsell') { toast(features.hint || 'Recording is not included in your plan.'); return; }
      host({ action: 'TOGGLE_RECORDING', requestedState: !recording });
    };
    $('mom').onclick = () => { if (recFile) { $('momout').style.display = 'block'; $('momout').textContent = 'Writing the minutes…';
      host({ action: 'GENERATE_MOM', fileName: recFile, language: $('momlang').value }); } };
    $('full').onclick = () => { fullOn = !fullOn; host({ action: 'WINDOW_FULLSCREEN', on: fullOn }); $('full').className = fullOn ? 'on' : ''; };
    $('panel').onclick = () => $('side').classList.toggle('open');
    document.querySelectorAll('#sidehead button').forEach(b => b.onclick = () => openPanel(b.dataset.panel));
    function openPanel(name) {
      $('side').classList.add('open');
      document.querySelectorAll('.panel').forEach(p => p.classList.toggle('open', p.id === 'p-' + name));
      if (name === 'people') renderRoster();
      if (name === 'insights') host({ action: 'MI_LOAD' });
      if (name === 'breakouts') host({ action: 'BREAKOUT', op: 'state' });
    }

    // ── chat ─────────────────────────────────────────────────────────────────────────────────
    function addChat(who, text, at) {
      const m = document.createElement('div'); m.className = 'msg';
      m.innerHTML = '<b>' + esc(who) + (at ? ' · ' + esc(new Date(at).toLocaleTimeString()) : '') + '</b>' + esc(text);
      $('chatlog').appendChild(m); $('chatlog').scrollTop = $('chatlog').scrollHeight;
    }
    function sendChat() { const t = $('chatin').value.trim(); if (!t) return; host({ action: 'SEND_CHAT_MESSAGE', text: t }); addChat('You', t, Date.now()); $('chatin').value = ''; }
    $('chatsend').onclick = sendChat;
    $('chatin').onkeydown = e => { if (e.key === 'Enter') sendChat(); };

    // ── people ───────────────────────────────────────────────────────────────────────────────
    $('addpeople').onclick = () => host({ action: 'OPEN_ADD_PEOPLE' });
    function showCandidates(users) {
      const c = $('candidates'); c.innerHTML = '';
      const here = new Set([...room.remoteParticipants.values()].map(p => TwoDev.personOf(p.identity)));
      for (const u of users || []) {
        if (here.has(u.userId)) continue;
        const row = document.createElement('div'); row.className = 'row';
        row.innerHTML = '<span style="flex:1">' + esc(u.displayName) + (u.inGroup ? ' · member' : '') + '</span>';
        const b = document.createElement('button'); b.textContent = 'Invite';
        b.onclick = () => { b.disabled = true; host({ action: 'INVITE_USER', userId: u.userId }); };
        row.appendChild(b); c.appendChild(row);
      }
    }

    // ── live transcript: 16 kHz mono WAV chunks of the own microphone ────────────────────────
    function wav(samples) {
      const b = new ArrayBuffer(44 + samples.length * 2), v = new DataView(b);
      const w = (o, s) => { for (let i = 0; i < s.length; i++) v.setUint8(o + i, s.charCodeAt(i)); };
      w(0, 'RIFF'); v.setUint32(4, 36 + samples.length * 2, true); w(8, 'WAVE'); w(12, 'fmt ');
      v.setUint32(16, 16, true); v.setUint16(20, 1, true); v.setUint16(22, 1, true); v.setUint32(24, 16000, true);
      v.setUint32(28, 32000, true); v.setUint16(32, 2, true); v.setUint16(34, 16, true); w(36, 'data'); v.setUint32(40, samples.length * 2, true);
      for (let i = 0; i < samples.length; i++) { const s = Math.max(-1, Math.min(1, samples[i])); v.setInt16(44 + i * 2, s < 0 ? s * 0x8000 : s * 0x7fff, true); }
      let bin = ''; const u8 = new Uint8Array(b); for (let i = 0; i < u8.length; i++) bin += String.fromCharCode(u8[i]);
      return btoa(bin);
    }
    async function startTranscript() {
      if (features.transcription === 'Hidden') return;
      if (features.transcription === 'Upsell') { toast(features.transcriptionHint || 'Live transcript is not included in your plan.'); return; }
      const pub = room.localParticipant.getTrackPublication(LK.Track.Source.Microphone);
      const mst = pub && pub.track && pub.track.mediaStreamTrack;
      if (!mst) { toast('Turn your microphone on first.'); return; }
      trCtx = new AudioContext({ sampleRate: 16000 });
      const src = trCtx.createMediaStreamSource(new MediaStream([mst]));
      trNode = trCtx.createScriptProcessor(4096, 1, 1);
      trNode.onaudioprocess = e => {
        trBuf.push(new Float32Array(e.inputBuffer.getChannelData(0)));
        const n = trBuf.reduce((a, c) => a + c.length, 0);
        if (n < 16000) return;
        const all = new Float32Array(n); let o = 0; for (const c of trBuf) { all.set(c, o); o += c.length; }
        trBuf = []; host({ action: 'AUDIO_CHUNK', base64: wav(all) });
      };
      src.connect(trNode); trNode.connect(trCtx.destination);
      host({ action: 'START_LIVE_TRANSCRIPT', language: $('trlang').value });
      transcriptOn = true; $('trbtn').textContent = 'Stop live transcript';
    }
    function stopTranscript() {
      try { if (trNode) trNode.disconnect(); if (trCtx) trCtx.close(); } catch (_) {}
      trNode = trCtx = null; trBuf = [];
      if (transcriptOn) host({ action: 'STOP_LIVE_TRANSCRIPT' });
      transcriptOn = false; $('trbtn').textContent = 'Start live transcript';
    }
    $('trbtn').onclick = () => transcriptOn ? stopTranscript() : startTranscript();

    // ── meeting insights ─────────────────────────────────────────────────────────────────────
    const pick = (o, k) => o ? (o[k] !== undefined ? o[k] : o[k.charAt(0).toUpperCase() + k.slice(1)]) : undefined;
    function showInsights(m) {
      if (!m.ok) { $('mi').textContent = m.noMeeting ? 'This call is not a saved meeting.' : ('Insights unavailable: ' + (m.error || '')); return; }
      const d = m.data || {};
      const parts = [pick(d, 'title'), pick(d, 'atAGlance'), pick(d, 'decisions') && 'Decisions: ' + pick(d, 'decisions'),
                     pick(d, 'actionItems') && 'Action items: ' + pick(d, 'actionItems')].filter(Boolean);
      $('mi').style.whiteSpace = 'pre-wrap'; $('mi').textContent = parts.join('\n\n') || 'No insights yet.';
    }
    $('miask').onclick = () => { const q = $('miq').value.trim(); if (!q) return; $('mians').style.display = 'block'; $('mians').textContent = 'Thinking…'; host({ action: 'MI_ASK', question: q }); };

    // ── breakouts ────────────────────────────────────────────────────────────────────────────
    let boState = null;
    function showBreakouts(state) {
      boState = state;
      if (!state || !state.open) { $('bostate').textContent = 'No breakout rooms.'; return; }
      const mine = (state.rooms || []).find(r => r.id === state.myRoomId);
      $('bostate').textContent = (state.rooms || []).map(r => r.name + ': ' + (r.members || []).map(x => x.name).join(', ')).join('\n')
        + (mine ? '\nYour room: ' + mine.name : '') + (state.endsAtUtc ? '\nEnds ' + new Date(state.endsAtUtc).toLocaleTimeString() : '');
      $('bostate').style.whiteSpace = 'pre-wrap';
    }
    $('boopen').onclick = () => {
      const n = Math.max(2, Math.min(10, +$('bocount').value || 2));
      const people = [...room.remoteParticipants.values()].filter(p => !TwoDev.isMyOtherDevice(p));
      const rooms = Array.from({ length: n }, (_, i) => ({ id: 'r' + (i + 1), name: 'Room ' + (i + 1), members: [] }));
      people.forEach((p, i) => rooms[i % n].members.push({ id: TwoDev.personOf(p.identity), name: p.name || p.identity }));
      host({ action: 'BREAKOUT', op: 'open', rooms, minutes: +$('bomins').value || 0 });
    };
    $('boclose').onclick = () => host({ action: 'BREAKOUT', op: 'close' });
    $('bojoin').onclick = () => host({ action: 'BREAKOUT', op: 'join', room: boState && boState.myRoomId });
    $('bomain').onclick = () => host({ action: 'BREAKOUT', op: 'join' });

    // ── background ───────────────────────────────────────────────────────────────────────────
    async function setBackground(kind, url) {
      try {
        const cam = room.localParticipant.getTrackPublication(LK.Track.Source.Camera);
        if (!cam || !cam.track) { toast('Turn your camera on first.'); return; }
        if (kind === 'none') { if (bgProcessor) { await cam.track.stopProcessor(); bgProcessor = null; } return; }
        const tp = await import('{{PinnedScripts.TrackProcessorsModuleUrl}}');
        const proc = kind === 'blur' ? tp.BackgroundBlur(10) : tp.VirtualBackground(url);
        if (bgProcessor) await cam.track.stopProcessor();
        await cam.track.setProcessor(proc); bgProcessor = proc;
      } catch (e) { toast('The background could not be changed.'); log('background: ' + e); }
    }
    $('bg').onchange = () => { const v = $('bg').value; if (v === 'image') $('bgfile').click(); else setBackground(v); };
    $('bgfile').onchange = () => {
      const f = $('bgfile').files[0]; if (!f) return;
      const r = new FileReader();
      r.onload = () => { const url = String(r.result); host({ action: 'SAVE_CUSTOM_BG', base64: url.substring(url.indexOf(',') + 1) }); setBackground('image', url); };
      r.readAsDataURL(f);
    };

    // ── host messages ────────────────────────────────────────────────────────────────────────
    function onHost(data) {
      let m; try { m = typeof data === 'string' ? JSON.parse(data) : data; } catch (_) { return; }
      if (!m) return;
      if (typeof m.type === 'string' && m.type.indexOf('RC_') === 0) { RC.onHostMessage(m); return; }
      if (m.type === 'BREAKOUT_STATE') { showBreakouts(m.ok ? m.state : null); return; }
      if (m.type === 'BREAKOUT_RESULT') { if (!m.ok) toast(m.error || 'Breakout rooms did not change.'); showBreakouts(m.state); return; }
      switch (m.action) {
        case 'FEATURES':
          // The Windows host names them capability/hint/captions, the desktop host recording/recordingHint/liveCaptions.
          features = Object.assign({ capability: m.recording, hint: m.recordingHint, captions: m.liveCaptions }, m);
          $('recbtn').style.display = features.capability === 'Hidden' ? 'none' : '';
          $('tab-transcript').style.display = (features.transcription === 'Hidden' && features.captions === 'Hidden') ? 'none' : '';
          paint(); break;
        case 'CHAT_MESSAGE_EVENT': addChat(m.senderName || 'Someone', m.message || m.text, m.timestamp || m.sentAt); break;
        case 'PARTICIPANT_JOINING_EVENT': toast((m.name || 'Someone') + ' is joining…'); status('Connected'); break;
        case 'RECORDING_INITIALIZED_EVENT': recording = true; recFile = m.fileName || recFile; toast('Recording started.'); paint(); break;
        case 'RECORDING_ERROR': recording = false; toast(m.message || 'Recording failed.'); paint(); break;
        case 'REMOTE_REC_STATE':
          recording = !!m.isRecording; paint();
          if (m.isRemote && m.isRecording) toast('This call is being recorded.'); break;
        case 'MOM_RESULT': $('momout').style.display = 'block'; $('momout').textContent = m.ok ? (m.mom || 'No minutes.') : ('Minutes failed: ' + (m.error || '')); break;
        case 'CANDIDATE_USERS': showCandidates(m.users); break;
        case 'INVITE_RESULT': toast(m.message || (m.ok ? 'Ringing…' : 'Could not invite.')); break;
        case 'REMOVE_RESULT': toast(m.message || 'Could not remove participant.'); break;
        case 'MI_VIEW': showInsights(m); break;
        case 'MI_ANSWER': $('mians').textContent = m.ok ? (pick(m.data, 'answer') || 'No answer.') : ('Could not answer: ' + (m.error || '')); break;
        case 'LIVE_TRANSCRIPT': { const l = document.createElement('div'); l.className = 'msg'; l.innerHTML = '<b>' + esc(m.speakerName || '') + '</b>' + esc(m.text); $('trlog').appendChild(l); break; }
        case 'LIVE_TRANSCRIPT_ERROR': toast(m.message || 'Live transcript stopped.'); stopTranscript(); break;
      }
    }
    try { window.chrome.webview.addEventListener('message', e => onHost(e.data)); } catch (_) { log('no host bridge'); }
    hostEarly.forEach(onHost); hostEarly = null;

    // ── leaving ──────────────────────────────────────────────────────────────────────────────
    async function endCall() {
      if (ended) return; ended = true;
      stopTranscript();
      const durationSeconds = startedAt ? Math.round((Date.now() - startedAt) / 1000) : 0;
      try { if (room) await room.disconnect(); } catch (_) {}
      host({ action: 'CALL_ENDED', durationSeconds, participantNames: rosterNames(), notes: $('notes').value || '' });
    }
    $('leave').onclick = endCall;
    function showEnded(text) { $('ended').textContent = text; $('ended').style.display = 'flex'; }

    // ── the room ─────────────────────────────────────────────────────────────────────────────
    async function waitForLiveKit() {
      for (let i = 0; i < 150 && !(window.LivekitClient || window.LiveKit); i++) await new Promise(r => setTimeout(r, 100));
      return window.LivekitClient || window.LiveKit || null;
    }

    async function start() {
      LK = await waitForLiveKit();
      if (!LK) { status('The call library could not load. Check your connection.'); return; }
      room = new LK.Room({ adaptiveStream: true, dynacast: true, disconnectOnPageLeave: false });
      const E = LK.RoomEvent;

      TwoDev.init({ identity: session.ParticipantIdentity, device: config.platform, addedDevice: config.addedDevice,
                    getRoom: () => room, leaveHere: async () => { ended = true; try { await room.disconnect(); } catch (_) {} window.close(); } });
      CallExtras.init({ getRoom: () => room, isOwner, toast, tileFor,
                        setHandButton: on => $('hand').className = on ? 'on' : '',
                        setBoardButton: on => $('board').className = on ? 'on' : '',
                        setBoardDot: on => $('board').textContent = on ? 'Board •' : 'Board' });
      PoorNet.init({ getRoom: () => room, toast, cameraOn: () => room.localParticipant.isCameraEnabled, setCamera });
      RC.init({ getRoom: () => room, toast, stage: $('stage'), touch: false, onRosterChanged: renderRoster,
                postToHost: config.platform === 'windows' ? ((action, data) => host(Object.assign({ action }, data))) : null,
                setFullscreen: on => { fullOn = on; host({ action: 'WINDOW_FULLSCREEN', on }); },
                setCallControls: on => $('bar').style.display = on ? 'flex' : 'none' });

      room.on(E.ParticipantConnected, p => {
        if (!TwoDev.isMyOtherDevice(p)) { ensureTile(p, false); seen.set(TwoDev.personOf(p.identity), p.name || p.identity); }
        if (!startedAt) startedAt = Date.now();
        status('Connected'); CallExtras.onParticipantJoined(p); RC.onParticipantJoined(p); TwoDev.refresh(); renderRoster();
      });
      room.on(E.ParticipantDisconnected, p => {
        removeTiles(p.identity); CallExtras.onParticipantLeft(p); RC.onParticipantLeft(p); TwoDev.refresh(); renderRoster();
        if (!TwoDev.personStillHere(p)) toast((p.name || 'Someone') + ' left');
      });
      room.on(E.TrackSubscribed, (track, pub, p) => {
        if (TwoDev.onTrackSubscribed(track, pub, p)) return;
        if (track.kind === 'video') showVideo(p, track);
        else { const a = track.attach(); a.style.display = 'none'; document.body.appendChild(a); }
      });
      room.on(E.TrackUnsubscribed, (track, pub, p) => { if (track.kind === 'video') hideVideo(p, track); else track.detach().forEach(el => el.remove()); });
      room.on(E.TrackPublished, pub => PoorNet.onTrackPublished(pub));
      room.on(E.LocalTrackPublished, pub => {
        if (pub.track && pub.track.kind === 'video') showVideo(room.localParticipant, pub.track);
        if (pub.source === LK.Track.Source.ScreenShare) RC.onLocalShareStarted(pub.track);
        paint();
      });
      room.on(E.LocalTrackUnpublished, pub => {
        if (pub.track && pub.track.kind === 'video') hideVideo(room.localParticipant, pub.track);
        if (pub.source === LK.Track.Source.ScreenShare) RC.onLocalShareStopped();
        paint();
      });
      room.on(E.ActiveSpeakersChanged, speakers => {
        document.querySelectorAll('.tile.speaking').forEach(t => t.classList.remove('speaking'));
        speakers.forEach(s => { const t = tileFor(s.identity); if (t) t.classList.add('speaking'); });
      });
      room.on(E.ConnectionQualityChanged, (q, p) => PoorNet.onQuality(q, p));
      room.on(E.DataReceived, (payload, p) => {
        let msg; try { msg = JSON.parse(new TextDecoder().decode(payload)); } catch (_) { return; }
        if (TwoDev.onData(msg, p)) return;
        if (CallExtras.onData(msg, p) !== false) return;
        RC.onData(msg, p);
      });
      room.on(E.Disconnected, reason => {
        const moved = TwoDev.movedText(reason);
        if (moved) { ended = true; showEnded(moved); host({ action: 'MOVED_AWAY' }); return; }
        if (!ended) { showEnded('The call has ended.'); endCall(); }
      });

      try {
        await room.connect(session.Url, session.Token, { peerConnectionTimeout: 30000 });
      } catch (e) {
        status('Could not join the call.'); log('connect failed: ' + (e && e.message ? e.message : e)); return;
      }
      ensureTile(room.localParticipant, false);
      TwoDev.onConnected(); CallExtras.onConnected();
      const alone = room.remoteParticipants.size === 0;
      status(alone && isOwner ? 'Ringing…' : alone ? 'Waiting for others…' : 'Connected');
      if (!alone) startedAt = Date.now();
      for (const p of room.remoteParticipants.values()) if (!TwoDev.isMyOtherDevice(p)) { ensureTile(p, false); seen.set(TwoDev.personOf(p.identity), p.name || p.identity); }
      try { await room.localParticipant.setMicrophoneEnabled(!TwoDev.startMuted()); } catch (e) { toast('The microphone is not available.'); }
      if (session.StartWithVideo) { try { await setCamera(true); } catch (e) { toast('The camera is not available.'); } }
      paint(); renderRoster();
      setInterval(() => { if (startedAt && !ended) { const s = Math.round((Date.now() - startedAt) / 1000);
        $('timer').textContent = Math.floor(s / 60) + ':' + String(s % 60).padStart(2, '0'); } }, 1000);
    }
    start();
  })();
  </script>
</body>
</html>
""";
    }
}
