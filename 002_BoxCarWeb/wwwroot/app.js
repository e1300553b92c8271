// The BoxCar web page: everything it shows comes from /api. No inline script or style is
// allowed (the server's CSP), so the page is built here with DOM calls and textContent only.
'use strict';

const $ = id => document.getElementById(id);

// One element, its text or children, and its class.
function el(tag, text, cls) {
  const e = document.createElement(tag);
  if (Array.isArray(text)) e.append(...text);
  else if (text != null) e.textContent = text;
  if (cls) e.className = cls;
  return e;
}

function button(label, action) {
  const b = el('button', label);
  b.addEventListener('click', action);
  return b;
}

function showError(message) {
  $('error').textContent = message;
  $('error').hidden = !message;
}

// A 401 means the cookie is gone (a new launch has a new token): reloading shows the server's
// sign-in page.
async function failure(res) {
  if (res.status === 401) { location.reload(); }
  let message = res.status + ' ' + res.statusText;
  try { message = (await res.json()).error || message; } catch { }
  throw new Error(message);
}

async function api(method, path, body) {
  const res = await fetch('/api' + path, {
    method,
    headers: body ? { 'Content-Type': 'application/json' } : {},
    body: body ? JSON.stringify(body) : undefined,
  });
  if (!res.ok) await failure(res);
  if (res.status === 204) return null;
  return (res.headers.get('Content-Type') || '').includes('json') ? res.json() : res.text();
}

// Streams are newline-delimited JSON: one value a line, handed to onItem as they arrive.
async function stream(path, onItem, signal, init) {
  const res = await fetch('/api' + path, { signal, ...init });
  if (!res.ok) await failure(res);
  const reader = res.body.getReader();
  const decoder = new TextDecoder();
  let buffered = '';
  for (;;) {
    const { value, done } = await reader.read();
    if (done) break;
    buffered += decoder.decode(value, { stream: true });
    const lines = buffered.split('\n');
    buffered = lines.pop();
    for (const line of lines) if (line) onItem(JSON.parse(line));
  }
}

// Runs an action and shows its failure; returns true when it went through.
async function attempt(work) {
  try { await work(); showError(''); return true; } catch (e) { showError(e.message); return false; }
}

function size(bytes) {
  const units = ['B', 'KB', 'MB', 'GB', 'TB'];
  let i = 0;
  while (bytes >= 1024 && i < units.length - 1) { bytes /= 1024; i++; }
  return (i === 0 ? bytes : bytes.toFixed(1)) + ' ' + units[i];
}

const when = t => t ? new Date(t).toLocaleString() : '';
const enc = encodeURIComponent;

// ---- engine ----------------------------------------------------------

async function loadEngine() {
  const e = await api('GET', '/engine');
  $('engine').textContent = `${e.endpoint} (${e.kind}${e.mock ? ', mock' : ''}) · ${e.reachable ? 'reachable' : 'NOT reachable'} · BoxCar ${e.version}`;
  $('engine').className = e.reachable ? 'ok' : 'bad';
}

// ---- containers ------------------------------------------------------

async function loadContainers() {
  const groups = await api('GET', '/containers');
  const host = $('groups');
  host.replaceChildren();
  if (groups.length === 0) host.append(el('p', 'No containers.', 'dim'));
  for (const g of groups) {
    const head = el('h2', [el('span', '', 'dot tone-' + g.tone), `${g.name} `, el('span', `${g.running}/${g.total} running`, 'dim')]);
    if (g.workingDir) head.append(el('span', ' ' + g.workingDir, 'dim'));
    const rows = g.containers.map(c => el('tr', [
      el('td', [el('span', '', 'dot tone-' + c.tone), button(c.name, () => openDetail(c)), c.service ? el('span', ' ' + c.service, 'dim') : '']),
      el('td', c.image),
      el('td', c.status || c.state, c.isRunning ? 'running' : 'stopped'),
      el('td', c.ports.map(p => p.display).join(', ')),
      el('td', [
        c.isRunning ? button('Stop', () => act(c, 'stop')) : button('Start', () => act(c, 'start')),
        button('Restart', () => act(c, 'restart')),
        button('Remove', () => remove(c)),
      ], 'actions'),
    ]));
    rows.forEach((r, i) => r.dataset.name = g.containers[i].name);
    host.append(head, el('table', [el('tbody', rows)]));
  }
}

async function act(c, verb) {
  if (await attempt(() => api('POST', `/containers/${enc(c.id)}/${verb}`))) loadContainers();
}

async function remove(c) {
  if (!confirm(`Remove ${c.name}${c.isRunning ? ' (it is running and will be killed)' : ''}?`)) return;
  if (await attempt(() => api('DELETE', `/containers/${enc(c.id)}?force=${c.isRunning}`))) {
    if ($('detail-name').dataset.id === c.id) closeDetail();
    loadContainers();
  }
}

// ---- container detail: logs, stats, inspect ---------------------------

let detailStreams = null;

function closeDetail() {
  detailStreams?.abort();
  detailStreams = null;
  $('detail').hidden = true;
}

function openDetail(c) {
  closeDetail();
  detailStreams = new AbortController();
  $('detail').hidden = false;
  $('detail-name').textContent = c.name;
  $('detail-name').dataset.id = c.id;
  $('logs').replaceChildren();
  $('stats').tBodies[0].replaceChildren();
  $('inspect').textContent = '';
  showTab('logs');
  const signal = detailStreams.signal;
  const ended = what => e => { if (!signal.aborted) $('logs').append(el('div', `— ${what} ended${e ? ': ' + e.message : ''} —`, 'dim')); };
  stream(`/containers/${enc(c.id)}/logs?tail=500&follow=true`, addLogLine, signal).then(ended('log stream'), ended('log stream'));
  stream(`/containers/${enc(c.id)}/stats`, addStats, signal).catch(ended('stats stream'));
  api('GET', `/containers/${enc(c.id)}/inspect`).then(
    doc => { $('inspect').textContent = typeof doc === 'string' ? doc : JSON.stringify(doc, null, 2); },
    e => { $('inspect').textContent = e.message; });
}

// Each segment keeps its colour: a named ANSI colour is a class, a #rrggbb one is set directly.
function addLogLine(line) {
  const logs = $('logs');
  const atBottom = logs.scrollTop + logs.clientHeight >= logs.scrollHeight - 4;
  const row = el('div', null, line.stdErr ? 'stderr' : null);
  if (line.time) row.append(el('span', new Date(line.time).toLocaleTimeString() + ' ', 'dim'));
  for (const s of line.segments) {
    const span = el('span', s.text);
    if (s.color?.startsWith('#')) span.style.color = s.color;
    else if (s.color) span.classList.add('ansi-' + s.color);
    if (s.bold) span.classList.add('bold');
    row.append(span);
  }
  logs.append(row);
  while (logs.childElementCount > 2000) logs.firstElementChild.remove();
  if (atBottom) logs.scrollTop = logs.scrollHeight;
}

function addStats(s) {
  const body = $('stats').tBodies[0];
  body.prepend(el('tr', [
    el('td', new Date(s.time).toLocaleTimeString()),
    el('td', s.cpuPercent.toFixed(2)),
    el('td', `${size(s.memUsedBytes)} / ${size(s.memLimitBytes)}`),
    el('td', s.memPercent.toFixed(2)),
    el('td', size(s.netRxPerSecond)),
    el('td', size(s.netTxPerSecond)),
    el('td', size(s.diskReadPerSecond)),
    el('td', size(s.diskWritePerSecond)),
  ]));
  while (body.rows.length > 20) body.lastElementChild.remove();
}

function showTab(name) {
  for (const pane of document.querySelectorAll('.pane')) pane.hidden = pane.id !== name;
  for (const b of document.querySelectorAll('[data-tab]')) b.classList.toggle('active', b.dataset.tab === name);
}

// ---- images, volumes, networks ------------------------------------------

const users = list => list.length ? list.join(', ') : '—';

async function loadImages() {
  const images = await api('GET', '/images');
  $('image-rows').replaceChildren(...images.map(i => el('tr', [
    el('td', i.name), el('td', i.shortId, 'mono'), el('td', i.tags.join(', ')), el('td', size(i.size)),
    el('td', when(i.created)), el('td', users(i.usedBy)),
    el('td', [button('Remove', () => removeResource('images', i.id, i.name, loadImages))], 'actions'),
  ])));
}

async function loadVolumes() {
  const volumes = await api('GET', '/volumes');
  $('volume-rows').replaceChildren(...volumes.map(v => el('tr', [
    el('td', v.name, 'mono'), el('td', v.driver), el('td', v.mountpoint, 'mono'), el('td', when(v.created)), el('td', users(v.usedBy)),
    el('td', [button('Remove', () => removeResource('volumes', v.name, v.name, loadVolumes))], 'actions'),
  ])));
}

async function loadNetworks() {
  const networks = await api('GET', '/networks');
  $('network-rows').replaceChildren(...networks.map(n => el('tr', [
    el('td', n.name), el('td', n.id.slice(0, 12), 'mono'), el('td', n.driver), el('td', n.scope), el('td', users(n.usedBy)),
    el('td', n.isBuiltIn ? 'built-in' : [button('Remove', () => removeResource('networks', n.id, n.name, loadNetworks))], 'actions'),
  ])));
}

async function removeResource(kind, id, name, reload) {
  if (confirm(`Remove ${name}?`) && await attempt(() => api('DELETE', `/${kind}/${enc(id)}`))) reload();
}

const loaders = { containers: loadContainers, images: loadImages, volumes: loadVolumes, networks: loadNetworks };

async function prune(kind) {
  if (!confirm(`Prune unused ${kind}?`)) return;
  await attempt(async () => {
    const r = await api('POST', `/prune/${kind}`);
    alert(`Removed ${r.removed.length} ${kind}${r.removed.length ? ': ' + r.removed.join(', ') : ''}. Reclaimed ${size(r.spaceReclaimed)}.`);
  });
  loaders[kind]();
}

// Pull progress arrives per layer; each layer keeps one line, updated in place.
async function pull(reference) {
  const out = $('pull-progress');
  const layers = new Map();
  out.hidden = false;
  out.textContent = `Pulling ${reference}…\n`;
  const render = () => {
    out.textContent = `Pulling ${reference}…\n` + [...layers.values()].join('\n');
  };
  const ok = await attempt(() => stream('/images/pull', p => {
    const bytes = p.total ? ` ${size(p.current)} / ${size(p.total)}` : '';
    layers.set(p.layer || p.status, `${p.layer ? p.layer + ': ' : ''}${p.status}${bytes}`);
    render();
  }, undefined, { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify({ reference }) }));
  out.textContent += ok ? '\nDone.' : '\nPull failed.';
  loadImages();
}

// ---- events ---------------------------------------------------------------

let refreshQueued = null;

function addEvent(e) {
  const list = $('event-list');
  list.prepend(el('li', [
    el('span', new Date().toLocaleTimeString() + ' ', 'dim'),
    el('strong', `${e.type} ${e.action} `),
    el('span', e.name ?? e.id.slice(0, 12)),
  ]));
  while (list.childElementCount > 500) list.lastElementChild.remove();
  // Anything that happens to a container shows in the list shortly after.
  if (e.type === 'container' && !refreshQueued)
    refreshQueued = setTimeout(() => { refreshQueued = null; loadContainers().catch(x => showError(x.message)); }, 300);
}

// ---- wiring ------------------------------------------------------------------

function showView(name) {
  for (const s of document.querySelectorAll('main > section')) s.hidden = s.id !== name;
  for (const b of document.querySelectorAll('[data-view]')) b.classList.toggle('active', b.dataset.view === name);
  loaders[name]?.().catch(e => showError(e.message));
}

document.querySelectorAll('[data-view]').forEach(b => b.addEventListener('click', () => showView(b.dataset.view)));
document.querySelectorAll('[data-tab]').forEach(b => b.addEventListener('click', () => showTab(b.dataset.tab)));
document.querySelectorAll('[data-prune]').forEach(b => b.addEventListener('click', () => prune(b.dataset.prune)));
$('detail-close').addEventListener('click', closeDetail);
$('pull').addEventListener('submit', e => {
  e.preventDefault();
  pull(e.target.elements.reference.value.trim());
});

loadEngine().catch(e => showError(e.message));
showView('containers');
stream('/events', addEvent).catch(e => showError('Event stream ended: ' + e.message));
