'use strict';
// Licence: the trial start is kept through the licence channel; "licensed" only on the site's yes.
// Every page runs the check, so Licence.Mode is set whichever window the program starts with.
const DAY = 864e5, TRIAL_DAYS = 14;
let device = '', activated = false;
// The licence channel's own message goes under "licence", since "op" already names the channel op.
async function licence(op, args) {
  const r = await call('licence', { licence: Object.assign({}, args, { op }) });
  return r.ok ? r.value : null;
}
// Only the start page shows the mode and the offline note.
function shown(id, set) { const e = document.getElementById(id); if (e) set(e); }
function isYes(r) { return !!r && r.status === 200 && !!r.body && r.body.licensed === true; }
async function setMode(mode, text) {
  if (activated && mode !== 'licensed') return;   // a check still running must not undo an activation
  await licence('mode', { mode });
  shown('mode', e => e.textContent = text);
}
async function trialStart() {
  let st = await licence('load');
  if (!st || typeof st !== 'object') st = {};
  if (!st.trialStart || isNaN(Date.parse(st.trialStart))) {
    st = Object.assign({}, st, { trialStart: new Date().toISOString() });
    await licence('save', { value: st });
  }
  return Date.parse(st.trialStart);
}
async function checkLicence() {
  const start = await trialStart();
  const dev = await licence('device');
  device = (dev && dev.id) || '';
  const r = (await licence('post', { path: '/api/licence/check', body: { device } })) || { status: 0 };
  shown('offline', e => e.hidden = r.status !== 0);
  if (isYes(r)) return setMode('licensed', 'Licensed');
  const used = Date.now() - start;
  if (used < TRIAL_DAYS * DAY) {
    const left = Math.min(TRIAL_DAYS, Math.ceil((TRIAL_DAYS * DAY - used) / DAY));
    return setMode('trial', 'Trial: ' + left + (left === 1 ? ' day' : ' days') + ' left');
  }
  return setMode('expired', 'Trial ended');
}
