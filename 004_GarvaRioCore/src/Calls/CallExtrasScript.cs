/*
 * Holds, as one JavaScript string, the CallExtras module a call page runs for raised hands and a
 * shared whiteboard. Its closure keeps the hand queue, the strokes with their draw order, and the
 * config from init. init must run first, because functions such as lowerAll read cfg.isOwner
 * without a null check. Local actions change that state, redraw, and publish reliable JSON
 * messages typed EX_ over the room's data channel, and onData applies the same messages from
 * others. After onConnected, EX_SYNC goes out at 1.5 s and again at 6 s, and others reply with
 * raised hands and a whiteboard snapshot.
 */
namespace GarvaRio.Core.Calls;

/// <summary>
/// The in-call extras that run on every device: hand raising and the shared whiteboard.
///
/// They ride the call's own data channel, the same way reactions do: a hand-raise must reach
/// the called party even when no server is holding a connection for them, and the whole call
/// exists on LiveKit's media servers with no Telnotor server in the middle. Nothing here is
/// sent to the server, and nothing here is new server surface.
///
/// The whiteboard is drawn locally and replicated, it is not streamed. Every stroke is made of
/// points already encoded in 0..UNIT units across the board, so each device draws the same
/// picture regardless of its own window size, and the messages are a few bytes each way.
///
/// A host page must define, before this file runs:
///   CallExtras.init({
///     getRoom:        () => room || null,
///     isOwner:        true for the organiser and for staff within their own realm,
///     toast:          message => show a toast,
///     tileFor:        identity => that participant's tile element, or null not to show a badge,
///     setHandButton:  on => show the raised-hand state on the call's Hand button,
///     setBoardButton: on => highlight or clear the call's Board button,
///     setBoardDot:    on => show an unread dot on the Board button,
///   });
/// and must forward every data message (JSON, message.type beginning "EX_") to
/// CallExtras.onData(msg, participant); it returns false for a message the host page must
/// handle itself.
/// </summary>
public static class CallExtrasScript
{
    /// <summary>
    /// Remote hands are back-dated so the queue order survives a sync: a hand sent with ago 30000
    /// gets at = now − 30000. Points are clamped integers 0..10000, so a pointer 250 px into a 1000
    /// px-wide canvas is 2500 on every screen. Only a stroke's author may add to it or delete it,
    /// at most 4000 strokes are kept, and past 700 points drawing goes on as a new stroke. Moves
    /// under 8 units are skipped, and pending points go out every 80 ms or once more than 300
    /// numbers wait. Only the lowest-sorted identity other than the asker sends a snapshot, batched
    /// near 12000 JSON characters.
    /// </summary>
    public const string Js = """
      const CallExtras = (() => {
        const enc = new TextEncoder();
        const MAX_STROKES = 4000, MAX_PTS = 700, SNAP_CHARS = 12000, UNIT = 10000;
        const COLORS = ['#1e88e5', '#e53935', '#43a047', '#fb8c00', '#212121'];
        let cfg = null;

        // Raise hand: identity -> { name, at } (at = local time it was raised, for order).
        const hands = new Map();
        let myHandAt = 0;

        // Whiteboard: strokes in draw order; points are integers 0..UNIT across the width and height.
        const strokes = new Map();
        let order = [];
        let boardOpen = false, lastDrawToast = 0, color = COLORS[0], seq = 0;
        let drawing = null, pending = [], flushTimer = null;
        let ui = null;

        const room = () => cfg && cfg.getRoom();
        const me = () => { const r = room(); return r && r.localParticipant ? r.localParticipant.identity : ''; };
        const myName = () => { const r = room(); return (r && r.localParticipant && r.localParticipant.name) || 'Someone'; };
        const toast = m => { try { cfg.toast(m); } catch (_) {} };
        const nameOf = p => (p && (p.name || p.identity)) || 'Someone';

        function send(obj, to) {
          const r = room();
          if (!r || r.state !== 'connected') return;
          try { r.localParticipant.publishData(enc.encode(JSON.stringify(obj)), { reliable: true, destinationIdentities: to ? [to] : undefined }); } catch (_) {}
        }

        // ── raise hand ─────────────────────────────────────────────────────────
        function queue() {
          return [...hands.entries()].sort((a, b) => a[1].at - b[1].at).map(([identity, h]) => ({ identity, name: h.name, at: h.at }));
        }

        function setHand(up) {
          const id = me();
          if (up) { myHandAt = Date.now(); hands.set(id, { name: myName(), at: myHandAt }); }
          else { myHandAt = 0; hands.delete(id); }
          send({ type: 'EX_HAND', up: !!up, ago: 0, name: myName() });
          renderHands();
        }

        function toggleHand() { setHand(!myHandAt); }

        function lowerHand(identity) {
          if (identity === me()) { setHand(false); return; }
          if (!cfg.isOwner) return;
          hands.delete(identity);
          send({ type: 'EX_HAND_LOWER', who: identity, owner: true });
          renderHands();
        }

        function lowerAll() {
          if (!cfg.isOwner) return;
          hands.clear(); myHandAt = 0;
          send({ type: 'EX_HAND_LOWER', who: '*', owner: true });
          renderHands();
        }

        // ── whiteboard ─────────────────────────────────────────────────────────
        function addPoints(id, by, c, pts) {
          let s = strokes.get(id);
          if (!s) {
            if (strokes.size >= MAX_STROKES) return null;
            s = { id, by, c, pts: [] };
            strokes.set(id, s); order.push(id);
          }
          if (s.by !== by) return null;   // nobody adds to another person's stroke
          const from = s.pts.length;
          for (let i = 0; i + 1 < pts.length; i += 2) s.pts.push(clamp(pts[i]), clamp(pts[i + 1]));
          return { s, from };
        }

        const clamp = v => Math.max(0, Math.min(UNIT, Math.round(+v || 0)));

        function removeStroke(id) {
          if (!strokes.delete(id)) return false;
          order = order.filter(x => x !== id);
          return true;
        }

        function clearBoard() { strokes.clear(); order = []; }

        function undoMine() {
          const id = me();
          for (let i = order.length - 1; i >= 0; i--) {
            const s = strokes.get(order[i]);
            if (s && s.by === id) { removeStroke(s.id); send({ type: 'EX_WB_DEL', id: s.id }); redraw(); return true; }
          }
          return false;
        }

        function clearForEveryone() {
          clearBoard();
          send({ type: 'EX_WB_CLEAR', name: myName() });
          redraw();
        }

        // Who answers a late joiner's whiteboard request: the lowest identity in the room other than the asker.
        function boardResponder(asker) {
          const r = room();
          if (!r) return null;
          const ids = [me(), ...r.remoteParticipants.keys()].filter(x => x && x !== asker).sort();
          return ids[0] || null;
        }

        function sendSnapshot(to) {
          let batch = [], size = 0;
          for (const id of order) {
            const s = strokes.get(id);
            if (!s) continue;
            const item = { id: s.id, by: s.by, c: s.c, p: s.pts };
            const n = JSON.stringify(item).length;
            if (batch.length && size + n > SNAP_CHARS) { send({ type: 'EX_WB_SNAP', strokes: batch }, to); batch = []; size = 0; }
            batch.push(item); size += n;
          }
          if (batch.length) send({ type: 'EX_WB_SNAP', strokes: batch }, to);
        }

        // ── incoming ───────────────────────────────────────────────────────────
        function onData(msg, participant) {
          if (!msg || typeof msg.type !== 'string' || msg.type.indexOf('EX_') !== 0) return false;
          const from = participant && participant.identity;
          if (!from) return true;
          switch (msg.type) {
            case 'EX_HAND':
              if (msg.up) {
                const known = hands.has(from);
                hands.set(from, { name: msg.name || nameOf(participant), at: Date.now() - Math.max(0, +msg.ago || 0) });
                if (!known && !msg.sync && cfg.isOwner) toast('✋ ' + (msg.name || nameOf(participant)) + ' raised a hand');
              } else hands.delete(from);
              renderHands();
              break;
            case 'EX_HAND_LOWER':
              if (msg.owner !== true) break;
              if (msg.who === '*' || msg.who === me()) {
                if (myHandAt) toast(nameOf(participant) + ' lowered your hand');
                myHandAt = 0; hands.delete(me());
              }
              if (msg.who === '*') hands.clear(); else hands.delete(msg.who);
              renderHands();
              break;
            case 'EX_SYNC':
              if (myHandAt) send({ type: 'EX_HAND', up: true, sync: true, ago: Date.now() - myHandAt, name: myName() }, from);
              if (order.length && boardResponder(from) === me()) sendSnapshot(from);
              break;
            case 'EX_WB_SEG': {
              const added = addPoints(String(msg.id || ''), from, String(msg.c || COLORS[0]), Array.isArray(msg.p) ? msg.p : []);
              if (added) { drawFrom(added.s, Math.max(0, added.from - 2)); noticeDrawing(participant); }
              break;
            }
            case 'EX_WB_DEL': {
              const s = strokes.get(String(msg.id || ''));
              if (s && s.by === from) { removeStroke(s.id); redraw(); }
              break;
            }
            case 'EX_WB_CLEAR':
              clearBoard(); redraw();
              toast((msg.name || nameOf(participant)) + ' cleared the whiteboard');
              break;
            case 'EX_WB_SNAP':
              if (Array.isArray(msg.strokes))
                for (const it of msg.strokes) if (it && it.id && !strokes.has(it.id)) addPoints(String(it.id), String(it.by || ''), String(it.c || COLORS[0]), Array.isArray(it.p) ? it.p : []);
              redraw();
              if (!boardOpen && order.length) setDot(true);
              break;
          }
          return true;
        }

        function noticeDrawing(participant) {
          if (boardOpen) return;
          setDot(true);
          const now = Date.now();
          if (now - lastDrawToast > 60000) { lastDrawToast = now; toast(nameOf(participant) + ' is drawing on the whiteboard'); }
        }

        function setDot(on) { try { cfg.setBoardDot && cfg.setBoardDot(!!on); } catch (_) {} }

        // ── room events from the host page ─────────────────────────────────────
        function onConnected() {
          // Ask twice: the first request can go out before everyone's data channel is ready.
          setTimeout(() => send({ type: 'EX_SYNC' }), 1500);
          setTimeout(() => send({ type: 'EX_SYNC' }), 6000);
          if (myHandAt) setTimeout(() => send({ type: 'EX_HAND', up: true, ago: Date.now() - myHandAt, name: myName() }), 1500);
        }

        function onParticipantJoined(p) {
          if (myHandAt && p) setTimeout(() => { if (myHandAt) send({ type: 'EX_HAND', up: true, sync: true, ago: Date.now() - myHandAt, name: myName() }, p.identity); }, 1500);
          renderHands();
        }

        function onParticipantLeft(p) {
          if (p && hands.delete(p.identity)) renderHands();
        }

        // ── user interface ─────────────────────────────────────────────────────
        function ensureUi() {
          if (ui || typeof document === 'undefined') return ui;
          const css = document.createElement('style');
          css.textContent = `
            .ex-hand { position:absolute; top:6px; left:6px; z-index:3; background:#f9a825; color:#212121; font-size:13px; font-weight:700;
                       padding:2px 8px; border-radius:10px; pointer-events:none; }
            #ex-hands { position:fixed; top:10px; left:50%; transform:translateX(-50%); z-index:8000; background:rgba(20,24,32,0.94); color:#fff; border-radius:10px;
                        padding:8px 10px; min-width:200px; max-width:280px; font:13px system-ui,sans-serif; box-shadow:0 4px 16px rgba(0,0,0,.4); display:none; }
            #ex-hands .ex-h-title { font-weight:700; margin-bottom:6px; display:flex; justify-content:space-between; align-items:center; gap:8px; }
            #ex-hands .ex-h-row { display:flex; justify-content:space-between; align-items:center; gap:8px; padding:3px 0; }
            #ex-hands button, #ex-board button { background:#2f3a4d; color:#fff; border:0; border-radius:6px; padding:4px 10px; font-size:12px; cursor:pointer; }
            #ex-board { position:fixed; inset:0; z-index:8500; background:rgba(0,0,0,.82); display:none; flex-direction:column; align-items:center; justify-content:center; padding:10px; box-sizing:border-box; }
            #ex-board .ex-b-bar { display:flex; flex-wrap:wrap; gap:6px; align-items:center; margin-bottom:8px; color:#fff; font:13px system-ui,sans-serif; }
            #ex-board .ex-swatch { width:26px; height:26px; border-radius:50%; border:2px solid transparent; padding:0; }
            #ex-board .ex-swatch.on { border-color:#fff; }
            #ex-board .ex-b-wrap { position:relative; width:100%; max-width:calc((100vh - 90px) * 16 / 9); aspect-ratio:16/9; background:#fff; border-radius:8px; overflow:hidden; }
            #ex-board canvas { width:100%; height:100%; display:block; touch-action:none; cursor:crosshair; }`;
          document.head.appendChild(css);

          const panel = document.createElement('div');
          panel.id = 'ex-hands';
          document.body.appendChild(panel);

          const board = document.createElement('div');
          board.id = 'ex-board';
          const bar = document.createElement('div');
          bar.className = 'ex-b-bar';
          const title = document.createElement('span');
          title.textContent = 'Whiteboard';
          title.style.fontWeight = '700';
          title.style.marginRight = '6px';
          bar.appendChild(title);
          const swatches = COLORS.map(c => {
            const b = document.createElement('button');
            b.className = 'ex-swatch' + (c === color ? ' on' : '');
            b.style.background = c;
            b.title = 'Pen colour';
            b.onclick = () => { color = c; swatches.forEach(x => x.classList.toggle('on', x === b)); };
            bar.appendChild(b);
            return b;
          });
          const undo = document.createElement('button'); undo.textContent = 'Undo'; undo.onclick = () => undoMine();
          const clear = document.createElement('button'); clear.textContent = 'Clear for everyone'; clear.onclick = () => clearForEveryone();
          const close = document.createElement('button'); close.textContent = 'Close'; close.onclick = () => openBoard(false);
          bar.append(undo, clear, close);
          const wrap = document.createElement('div');
          wrap.className = 'ex-b-wrap';
          const canvas = document.createElement('canvas');
          wrap.appendChild(canvas);
          board.append(bar, wrap);
          document.body.appendChild(board);

          canvas.addEventListener('pointerdown', e => startStroke(e));
          canvas.addEventListener('pointermove', e => moveStroke(e));
          canvas.addEventListener('pointerup', () => endStroke());
          canvas.addEventListener('pointercancel', () => endStroke());
          canvas.addEventListener('pointerleave', () => endStroke());
          window.addEventListener('resize', () => { if (boardOpen) { fitCanvas(); redraw(); } });

          ui = { panel, board, canvas, ctx: canvas.getContext('2d') };
          return ui;
        }

        function renderHands() {
          const u = ensureUi();
          const q = queue();
          try { cfg.setHandButton && cfg.setHandButton(!!myHandAt); } catch (_) {}
          // tile badges
          if (typeof document !== 'undefined') {
            document.querySelectorAll('.ex-hand').forEach(b => b.remove());
            q.forEach((h, i) => {
              const tile = cfg.tileFor && cfg.tileFor(h.identity);
              if (!tile) return;
              const b = document.createElement('div');
              b.className = 'ex-hand';
              b.textContent = '✋ ' + (i + 1);
              tile.appendChild(b);
            });
          }
          if (!u) return;
          u.panel.style.display = q.length ? 'block' : 'none';
          u.panel.textContent = '';
          const head = document.createElement('div');
          head.className = 'ex-h-title';
          const t = document.createElement('span');
          t.textContent = '✋ Raised hands (' + q.length + ')';
          head.appendChild(t);
          if (cfg.isOwner && q.length > 1) {
            const all = document.createElement('button'); all.textContent = 'Lower all'; all.onclick = () => lowerAll();
            head.appendChild(all);
          }
          u.panel.appendChild(head);
          q.forEach((h, i) => {
            const row = document.createElement('div');
            row.className = 'ex-h-row';
            const n = document.createElement('span');
            n.textContent = (i + 1) + '. ' + (h.identity === me() ? 'You' : h.name);
            row.appendChild(n);
            if (cfg.isOwner || h.identity === me()) {
              const b = document.createElement('button'); b.textContent = 'Lower'; b.onclick = () => lowerHand(h.identity);
              row.appendChild(b);
            }
            u.panel.appendChild(row);
          });
        }

        function openBoard(on) {
          const u = ensureUi();
          if (!u) return;
          boardOpen = on === undefined ? !boardOpen : !!on;
          u.board.style.display = boardOpen ? 'flex' : 'none';
          if (boardOpen) { setDot(false); fitCanvas(); redraw(); }
          else endStroke();
          try { cfg.setBoardButton && cfg.setBoardButton(boardOpen); } catch (_) {}
        }

        function fitCanvas() {
          if (!ui) return;
          const r = ui.canvas.getBoundingClientRect();
          const dpr = (typeof window !== 'undefined' && window.devicePixelRatio) || 1;
          ui.canvas.width = Math.max(1, Math.round(r.width * dpr));
          ui.canvas.height = Math.max(1, Math.round(r.height * dpr));
        }

        function drawFrom(s, fromIndex) {
          if (!boardOpen || !ui || !s || s.pts.length < 2) return;
          const ctx = ui.ctx, W = ui.canvas.width, H = ui.canvas.height;
          ctx.strokeStyle = s.c; ctx.lineWidth = Math.max(2, W / 300); ctx.lineCap = 'round'; ctx.lineJoin = 'round';
          ctx.beginPath();
          const i0 = Math.max(0, fromIndex - (fromIndex % 2));
          ctx.moveTo(s.pts[i0] * W / UNIT, s.pts[i0 + 1] * H / UNIT);
          if (s.pts.length === 2) ctx.lineTo(s.pts[0] * W / UNIT + 0.1, s.pts[1] * H / UNIT);
          for (let i = i0 + 2; i + 1 < s.pts.length; i += 2) ctx.lineTo(s.pts[i] * W / UNIT, s.pts[i + 1] * H / UNIT);
          ctx.stroke();
        }

        function redraw() {
          if (!boardOpen || !ui) return;
          ui.ctx.clearRect(0, 0, ui.canvas.width, ui.canvas.height);
          for (const id of order) drawFrom(strokes.get(id), 0);
        }

        function pointOf(e) {
          const r = ui.canvas.getBoundingClientRect();
          return [clamp((e.clientX - r.left) / r.width * UNIT), clamp((e.clientY - r.top) / r.height * UNIT)];
        }

        function startStroke(e) {
          if (!ui) return;
          try { ui.canvas.setPointerCapture(e.pointerId); } catch (_) {}
          const id = me() + ':' + Date.now().toString(36) + ':' + (++seq);
          const p = pointOf(e);
          const added = addPoints(id, me(), color, p);
          if (!added) return;
          drawing = id; pending = p.slice();
          drawFrom(added.s, 0);
          flushTimer = setInterval(flush, 80);
        }

        function moveStroke(e) {
          if (!drawing) return;
          const s = strokes.get(drawing);
          if (!s) { drawing = null; return; }
          if (s.pts.length >= MAX_PTS * 2) { endStroke(); startStroke(e); return; }   // long strokes continue as a new one
          const p = pointOf(e);
          const n = s.pts.length;
          if (n >= 2 && Math.abs(s.pts[n - 2] - p[0]) + Math.abs(s.pts[n - 1] - p[1]) < 8) return;
          addPoints(drawing, me(), s.c, p);
          pending.push(p[0], p[1]);
          drawFrom(s, n - 2);
          if (pending.length > 300) flush();
        }

        function flush() {
          if (!drawing || !pending.length) return;
          const s = strokes.get(drawing);
          send({ type: 'EX_WB_SEG', id: drawing, c: s ? s.c : color, p: pending });
          pending = [];
        }

        function endStroke() {
          if (!drawing) return;
          flush();
          clearInterval(flushTimer); flushTimer = null;
          drawing = null;
        }

        return {
          init(c) { cfg = c; ensureUi(); renderHands(); },
          onData, onConnected, onParticipantJoined, onParticipantLeft,
          toggleHand, lowerHand, lowerAll, openBoard, undoMine, clearForEveryone, renderHands,
          // for tests
          get handQueue() { return queue(); }, get handUp() { return !!myHandAt; },
          get strokeCount() { return order.length; }, boardResponder,
          _addLocalStroke(id, pts) { const a = addPoints(id, me(), color, pts); if (a) send({ type: 'EX_WB_SEG', id, c: color, p: pts }); return !!a; }
        };
      })();
""";
}
