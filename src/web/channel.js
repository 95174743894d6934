'use strict';
// The host channel: one answer {t, ok, ...} per request; progress messages (no ok) are skipped.
const waiting = {};
// Tags are unique across windows: the host matches answers to the window by tag.
const tagBase = Math.random().toString(36).slice(2, 10) + '-';
let seq = 0;
if (window.chrome && chrome.webview) chrome.webview.addEventListener('message', e => {
  let m = e.data;
  if (typeof m === 'string') try { m = JSON.parse(m); } catch (x) { return; }
  if (!m || m.ok === undefined || !waiting[m.t]) return;
  const done = waiting[m.t];
  delete waiting[m.t];
  done(m);
});
function call(op, args) {
  if (!(window.chrome && chrome.webview)) return Promise.resolve({ ok: false, error: 'No host' });
  return new Promise(done => {
    const t = tagBase + (++seq);
    waiting[t] = done;
    chrome.webview.postMessage(Object.assign({}, args, { op, t }));
  });
}
