// Bridge's shell: the page in each display's window that holds the browser's tabs, the add-ons, the settings, looks,
// wallpapers and the rest of Bridge's controls, and talks to Bridge over WebView2 web messages.
'use strict';
const $ = s => document.querySelector(s);
const web = window.chrome && window.chrome.webview;
const waiting = new Map();
let seq = 0;

function el(tag, props, ...kids) {
  const e = Object.assign(document.createElement(tag), props);
  e.append(...kids.filter(k => k != null));
  return e;
}
const btn = (text, fn) => el('button', { textContent: text, onclick: fn });
const short = v => { const s = JSON.stringify(v) || ''; return s.length > 300 ? s.slice(0, 300) + '…' : s; };

// A call: {"jsonrpc":"2.0","id":n,"method":m,"params":p}, answered {"id":n,"result":r} or {"id":n,"error":{code,message}}.
function call(method, params) {
  return new Promise((ok, fail) => {
    if (!web) return fail(new Error('No Bridge here (window.chrome.webview is missing).'));
    const id = ++seq;
    waiting.set(id, { ok, fail });
    web.postMessage(params === undefined ? { jsonrpc: '2.0', id, method } : { jsonrpc: '2.0', id, method, params });
  });
}
// A call whose answer isn't shown; a refusal goes to the notices.
const quiet = (method, params) => call(method, params).catch(e => note('error', method + ': ' + e.message));
// Shows a call's answer, or its error, in an output element.
function show(out, promise) {
  out.textContent = '…';
  return promise.then(r => { out.textContent = r == null ? 'done' : JSON.stringify(r, null, 1).slice(0, 4000); return r; },
                      e => { out.textContent = 'error: ' + e.message; });
}

// Notices from Bridge, by method.
const on = {};
web && web.addEventListener('message', e => {
  let m = e.data;
  if (typeof m === 'string') try { m = JSON.parse(m); } catch { return; }
  if (!m) return;
  if (m.id != null && waiting.has(m.id)) {
    const w = waiting.get(m.id);
    waiting.delete(m.id);
    if (m.error) w.fail(Object.assign(new Error(m.error.message + ' (' + m.error.code + ')'), { code: m.error.code })); else w.ok(m.result);
  } else if (m.method) {
    note(m.method, m.params);
    try { on[m.method] && on[m.method](m.params || {}); } catch (x) { note('error', m.method + ': ' + x.message); }
  }
});

// The notices log: method and short JSON, newest first; a run of one method keeps its latest line only.
let lastNote = null;
function note(method, params) {
  const line = new Date().toLocaleTimeString() + ' ' + method + ' ' + short(params);
  if (lastNote === method && $('#log').firstChild) $('#log').firstChild.textContent = line;
  else { $('#log').prepend(el('div', { textContent: line })); if ($('#log').childElementCount > 100) $('#log').lastChild.remove(); }
  lastNote = method;
}

// Something that asks for an answer, at the top of the side panel.
function alertBox(text, actions, ...extra) {
  const box = el('div', { className: 'alert' }, el('div', { textContent: text }), ...extra);
  box.append(el('div', { className: 'row' }, ...actions.map(([label, fn]) => btn(label, () => { fn(); box.remove(); })),
                btn('Dismiss', () => box.remove())));
  $('#alerts').prepend(box);
}

// Generic forms: each line "method field:type=default …" (types: s string, n number, b boolean, a array, o object,
// j any JSON, t a tab's id that defaults to the shown tab) becomes a button, its fields and the answer.
const LISTS = {
  'settings.set.key': 'theme mode accent glass glassOff textSize wallpaper wallpaperDimming wallpaperAuto wallpaperEvery wallpaperOrder videoSpeeds startWithWindows topBarSystem searchEngine shieldsAds shieldsHttps shieldsFingerprint allDisplays',
  'window.command.action': 'minimize maximize restore close',
  'power.run.action': 'restart-bridge close exit-to-desktop',
  'downloads.act.action': 'folder clear open show cancel retry keep discard remove',
  'page.go.action': 'back forward reload stop',
  'media.control.action': 'toggle previous next show',
  'display.set.display': 'windowed fullscreen bridge',
  'os.settings.page': 'settings default-apps',
  'input.edge.dir': 'left right up down',
  'packages.layout.layer': 'page overlay inset',
};
function forms(box) {
  const lines = box.textContent.split('\n').map(s => s.trim()).filter(Boolean);
  box.textContent = '';
  for (const line of lines) {
    const [method, ...specs] = line.split(/\s+/);
    const out = el('pre'), fields = [];
    // files.dragOut goes while the mouse button is still held, so the drag that Bridge starts has it.
    const row = el('div', { className: 'row' }, el('button', { textContent: method, [method === 'files.dragOut' ? 'onpointerdown' : 'onclick']: () => {
      const params = {};
      try {
        for (const [name, type, input] of fields) {
          const v = input.value.trim();
          if (v === '') { if (type === 't' && cur && cur.kind === 'page') params[name] = cur.id; continue; }
          params[name] = type === 'n' ? Number(v) : type === 'b' ? v === 'true' : 'aoj'.includes(type) ? JSON.parse(v) : v;
        }
      } catch (e) { out.textContent = 'error: ' + e.message; return; }
      show(out, call(method, specs.length ? params : undefined));
    } }));
    for (const spec of specs) {
      const [, name, type = 's', def = ''] = spec.match(/^(\w+)(?::(\w))?(?:=(.*))?$/);
      const input = type === 'b' ? el('select', {}, el('option'), el('option', { textContent: 'true' }), el('option', { textContent: 'false' }))
                                 : el('input', { placeholder: type === 't' ? 'shown tab' : name, size: def.length > 12 ? 28 : 10 });
      input.value = def;
      const list = LISTS[method + '.' + name];
      if (list) { const id = 'l-' + method + '.' + name; row.append(el('datalist', { id }, ...list.split(' ').map(value => el('option', { value })))); input.setAttribute('list', id); }
      fields.push([name, type, input]);
      row.append(el('label', {}, name + ' ', input));
    }
    box.append(el('div', {}, row, out));
  }
}

// Host environment: accents and look tokens become CSS variables; scale and display are shown.
on['host.env'] = env => {
  const s = document.documentElement.style;
  if (env.accent) s.setProperty('--accent', env.accent);
  if (env.accent2) s.setProperty('--accent2', env.accent2);
  for (const [k, v] of Object.entries(env.look || {})) s.setProperty('--' + k.replace(/\./g, '-'), v);
  $('#env').textContent = ['scale ' + env.scale, env.display, env.screen ? `screen ${env.screen} of ${env.screens}` : '',
                           env.bridgeMode ? 'Bridge Mode' : '', env.dev ? 'dev' : ''].filter(Boolean).join(' · ');
  relayout();
};

// What shows in the content area: a browser tab {kind:'page', id} or an add-on's page {kind:'pkg', id, page}.
let cur = null;
const tabs = new Map(), overlays = new Map(), gone = new Set();   // gone: tabs closed or moved to another screen
const rectOf = e => { const r = e.getBoundingClientRect(); return { x: r.x, y: r.y, w: r.width, h: r.height }; };
const fullRect = () => ({ x: 0, y: 0, w: innerWidth, h: innerHeight });
function place(v, visible) {
  if (!v) return;
  const rect = rectOf($('#content'));
  if (v.kind === 'page') once('page:' + v.id, 'page.layout', { id: v.id, rect, visible, r: 8 });
  else once('pkg:' + v.id + v.page, 'packages.layout', { id: v.id, page: v.page, layer: 'page', rect, visible });
}
function showView(v) {
  if (cur && !(v && v.kind === cur.kind && v.id === cur.id && v.page === cur.page)) place(cur, false);
  cur = v;
  place(cur, true);
  if (cur && cur.kind === 'page') $('#addr').value = (tabs.get(cur.id) || {}).url || '';
  else $('#tools').replaceChildren();
  renderTabs();
  renderPkgs();
}

// Browser tabs: the address field, the tab list, and what the tabs ask.
function newTab(url, priv) {
  show($('#bout'), call('page.open', { url, private: !!priv }).then(r => {
    gone.delete(r.id);
    if (!tabs.has(r.id)) tabs.set(r.id, { id: r.id, url });
    tabs.get(r.id).private = !!priv;
    showView({ kind: 'page', id: r.id });
    return r;
  }));
}
function go() {
  const url = $('#addr').value.trim();
  $('#suggest').replaceChildren();
  if (cur && cur.kind === 'page') show($('#bout'), call('page.go', { id: cur.id, url })); else newTab(url);
}
const nav = action => cur && cur.kind === 'page' && quiet('page.go', { id: cur.id, action });
function closeTab(id) {
  quiet('page.close', { id });
  gone.add(id);
  tabs.delete(id);
  delete sent['page:' + id];
  if (cur && cur.kind === 'page' && cur.id === id) { cur = null; const next = [...tabs.keys()].pop(); showView(next ? { kind: 'page', id: next } : null); }
  renderTabs();
}
function renderTabs() {
  $('#tabs').replaceChildren(...[...tabs.values()].map(t => el('div', { className: 'row' + (cur && cur.kind === 'page' && cur.id === t.id ? ' cur' : '') },
    el('button', { className: 't', title: t.url, onclick: () => { showView({ kind: 'page', id: t.id }); quiet('page.focus', { id: t.id }); },
                   textContent: (t.loading ? '… ' : '') + (t.private ? '[private] ' : '') + (t.error ? 'error ' + t.error.status + ': ' : '') + (t.title || t.url || t.id) }),
    btn(t.muted ? 'Unmute' : 'Mute', () => quiet('page.mute', { id: t.id, muted: !t.muted })),
    btn('×', () => closeTab(t.id)))));
}
on['page.state'] = s => {
  if (gone.has(s.id)) return;
  tabs.set(s.id, Object.assign(tabs.get(s.id) || {}, s));
  if (cur && cur.kind === 'page' && cur.id === s.id && document.activeElement !== $('#addr')) $('#addr').value = s.url;
  renderTabs();
};
on['page.new'] = n => newTab(n.url, (tabs.get(n.from) || {}).private);   // a private tab's new window is private too
on['page.moved'] = p => { if (cur && cur.id === p.id) cur = null; gone.add(p.id); tabs.delete(p.id); delete sent['page:' + p.id]; renderTabs(); };
on['page.found'] = f => { $('#found').textContent = `found ${f.index} of ${f.count}`; };
on['page.popup'] = p => alertBox(`A popup was held back: ${p.url} (${p.count})`, [['Allow popups', () => quiet('page.allowPopups', { id: p.id })]]);
on['page.menu'] = m => alertBox('Page menu', [
  ...m.items.filter(i => i.kind !== 'separator' && i.enabled).map(i => [(i.checked ? '✓ ' : '') + i.label, () => quiet('page.menuChoose', { id: m.id, menu: m.menu, command: i.command })]),
  ['Close menu', () => quiet('page.menuChoose', { id: m.id, menu: m.menu })]]);
on['page.ask'] = a => {
  const user = el('input', { placeholder: 'user' }), password = el('input', { placeholder: 'password', type: 'password' });
  const answer = (allow, remember) => () => quiet('page.answer', { id: a.id, ask: a.ask, allow, remember, user: user.value, password: password.value });
  alertBox(`${a.host} asks: ${a.kind}${a.permission ? ' ' + a.permission : ''}${a.app ? ' (' + a.app + ')' : ''}${a.challenge ? ' — ' + a.challenge : ''}`,
           [['Allow', answer(true, false)], ['Always allow', answer(true, true)], ['Deny', answer(false, false)]],
           a.challenge != null ? el('div', { className: 'row' }, user, password) : null);
};
on['page.key'] = k => ({
  t: () => newTab(''), w: () => cur && cur.kind === 'page' && closeTab(cur.id), r: () => nav('reload'), f5: () => nav('reload'),
  l: () => $('#addr').focus(), f6: () => $('#addr').focus(), left: () => nav('back'), right: () => nav('forward'),
}[k.key] || (() => {}))();
on['home.search'] = () => { $('#addr').closest('details').open = true; $('#addr').focus(); };

// A controller: the d-pad moves the focus among the page's controls, a presses the focused one, and b is Escape: it
// closes the newest alert, else the open section holding the focus, else goes back in the shown tab.
on['input.pad'] = p => {
  if (!p.down) return;
  const controls = [...document.querySelectorAll('button, input, select, summary')].filter(e => e.checkVisibility());
  const step = { up: -1, left: -1, down: 1, right: 1 }[p.button], focused = document.activeElement;
  const open = focused && focused.closest('details[open]');
  if (step) { const i = Math.min(Math.max(controls.indexOf(focused) + step, 0), controls.length - 1); controls[i] && controls[i].focus(); }
  else if (p.button === 'a') focused && focused.click();
  else if (p.button !== 'b') return;
  else if ($('#alerts').firstChild) $('#alerts').firstChild.remove();
  else if (open) { open.open = false; open.querySelector('summary').focus(); }
  else nav('back');
};

// Downloads.
function renderDownloads(list) {
  $('#downloads').replaceChildren(...(list.items || []).map(d => el('div', { className: 'row' },
    el('span', { className: 't', title: d.path || d.url, textContent: `${d.name} · ${d.state} · ${Math.round(d.received / 1024)} of ${Math.round(d.total / 1024)} KB` }),
    ...['open', 'show', 'cancel', 'retry', 'keep', 'discard', 'remove'].map(action => btn(action, () => show($('#bout'), call('downloads.act', { id: d.id, action })))))));
}
on['downloads.changed'] = renderDownloads;

// Now playing.
on['media.state'] = s => {
  $('#media').textContent = s.title ? `${s.playing ? '▶' : '❚❚'} ${s.title}${s.artist ? ' — ' + s.artist : ''}${s.source ? ' (' + s.source + ')' : ''}` : 'Nothing playing';
};

// Add-ons: the list, their tabs in the content area, their overlays, tools, search results and intent choices.
let pkgs = [];
const pkgOut = p => show($('#pkgout'), p);
function loadPkgs() {
  return call('packages.list').then(r => { pkgs = r.packages || []; renderPkgs(); return true; },
                                   e => { $('#pkglist').textContent = 'error: ' + e.message; return e.code !== -32601; });
}
function renderPkgs() {
  $('#pkglist').replaceChildren(...pkgs.map(p => el('div', { className: 'row' + (cur && cur.kind === 'pkg' && cur.id === p.id ? ' cur' : '') },
    el('span', { textContent: `${p.name} ${p.version} · ${p.state}${p.problem ? ' · ' + p.problem : ''}${p.update ? ' · update ' + p.update : ''}` }),
    p.hasUi && p.shown ? btn('Open', () => showView({ kind: 'pkg', id: p.id, page: (p.tab || p.icon || {}).page || '' })) : null,
    ...(p.fresh ? [btn('Add', () => pkgOut(call('packages.accept', { id: p.id, add: true }))), btn('Leave out', () => pkgOut(call('packages.accept', { id: p.id, add: false })))]
                : [btn(p.shown ? 'Hide' : 'Show', () => pkgOut(call('packages.show', { id: p.id, shown: !p.shown })))]),
    btn('Retry', () => pkgOut(call('packages.retry', { id: p.id }))),
    p.settings ? btn('Settings', () => pkgOut(call('packages.settings', { id: p.id }))) : null,
    p.update ? btn('Update', () => pkgOut(call('packages.update', { id: p.id }))) : null,
    p.removable ? btn('Remove', () => pkgOut(call('packages.remove', { id: p.id }))) : null)));
}
// Bridge drops an add-on's views when it changes (hidden, updated, removed, installed): their layouts are sent again.
on['packages.changed'] = () => { for (const key in sent) if (/^(pkg|overlay):/.test(key)) delete sent[key]; relayout(); return loadPkgs(); };
on['packages.state'] = s => { const p = pkgs.find(x => x.id === s.id); if (p) { p.state = s.state; renderPkgs(); } };
on['packages.opened'] = o => { const p = pkgs.find(x => x.id === o.id); if (p) showView({ kind: 'pkg', id: p.id, page: (p.tab || p.icon || {}).page || '' }); };
on['packages.overlay'] = o => {
  const page = ((pkgs.find(x => x.id === o.id) || {}).overlay || {}).page || '';
  if (o.show) overlays.set(o.id, page); else overlays.delete(o.id);
  quiet('packages.layout', { id: o.id, page, layer: 'overlay', rect: fullRect(), visible: o.show });
};
on['screensaver.start'] = () => on['packages.overlay']({ id: 'bridge-screensaver', show: true });
on['packages.tools'] = t => {
  const tool = (label, name) => btn(label, () => quiet('packages.tool', { id: t.id, tool: name }));
  $('#tools').replaceChildren(...(t.back ? [tool('◀', 'back')] : []), ...(t.forward ? [tool('▶', 'forward')] : []),
                              ...(t.reload ? [tool('⟳', 'reload')] : []), ...(t.tools || []).map(x => tool(x.label || x.id, x.id)));
};
on['packages.results'] = r => $('#results').append(el('div', { textContent: `${r.label || r.group} (${r.package})` }),
  el('div', { className: 'row' }, ...(r.results || []).map(x => btn(x.title + (x.detail ? ' — ' + x.detail : ''),
    () => pkgOut(call('packages.searchOpen', { package: r.package, group: r.group, id: x.id }))))));
on['intent.choose'] = c => alertBox('Open with:', [...c.choices.map(x => [x.name, () => quiet('intent.chosen', { ask: c.ask, id: x.id, always: false })]),
                                                  ['None', () => quiet('intent.chosen', { ask: c.ask })]]);

// Settings, themes, wallpapers.
const loadSettings = () => call('settings.all').then(r => { $('#settings').textContent = JSON.stringify(JSON.parse(r.json), null, 1); },
                                                     e => { $('#settings').textContent = 'error: ' + e.message; });
on['settings.changed'] = () => $('#settings').textContent && loadSettings();
function loadThemes() {
  call('themes.info').then(t => $('#themelist').replaceChildren(
    el('div', { textContent: `${t.installed ? 'Themes add-on installed' : 'No themes add-on'} · theme ${t.theme || 'default'}${t.keepLayout ? ' · layout kept' : ''}` }),
    t.waiting ? el('div', { className: 'row' }, 'Keep the new theme?', btn('Keep', () => quiet('themes.answer', { keep: true })), btn('Put back', () => quiet('themes.answer', { keep: false }))) : null,
    ...t.themes.map(x => el('div', { className: 'row' + (x.id === t.theme ? ' cur' : '') }, el('span', { textContent: x.name, style: `border-left: 12px solid ${x.accent}; padding-left: 4px` }),
                                                                                       btn('Apply', () => quiet('themes.apply', { id: x.id })))),
    ...t.apps.map(a => el('div', { className: 'row' }, `${a.name} follows the theme: ${a.follow}`, btn(a.follow ? 'Stop' : 'Follow', () => quiet('themes.follow', { id: a.id, follow: !a.follow }))))),
    e => { $('#themelist').textContent = 'error: ' + e.message; });
}
on['themes.changed'] = () => $('#themelist').childElementCount && loadThemes();
function loadWallpapers() {
  call('wallpaper.list').then(r => $('#wplist').replaceChildren(el('div', { textContent: 'Folder: ' + r.folder }),
    ...r.items.map(w => el('div', { className: 'row' + (w.current ? ' cur' : '') }, w.picture ? el('img', { src: w.picture }) : null,
      el('span', { className: 't', textContent: `${w.name} (${w.kind})` }),
      btn('Use', () => show($('#wpout'), call('wallpaper.set', { path: w.path }))),
      btn('Remove', () => show($('#wpout'), call('wallpaper.remove', { path: w.path })))))),
    e => { $('#wplist').textContent = 'error: ' + e.message; });
}
on['wallpaper.changed'] = () => $('#wplist').childElementCount && loadWallpapers();

// The rest: what they say is shown in place or in the notices.
on['displays.ask'] = () => alertBox('Keep these displays? They go back in 20 seconds.', [['Keep', () => quiet('displays.keep', { keep: true })], ['Put back', () => quiet('displays.keep', { keep: false })]]);
on['app.notice'] = n => alertBox(`${n.kind}: ${n.text}`, []);
on['glass.luminance'] = l => { $('#luma').textContent = 'Brightness under the rows: ' + short(l.rows); };
on['files.dragOver'] = p => { $('#drop').textContent = p.x || p.y ? `Files dragged over ${Math.round(p.x)}, ${Math.round(p.y)}` : 'The drag left'; };
on['files.drop'] = d => { $('#drop').textContent = `Dropped${d.move ? ' (move)' : ''} at ${Math.round(d.x)}, ${Math.round(d.y)}: ${d.paths.join(', ')}`; };

// Layout: the glass panels and the rows over them, the window's drag areas and buttons, and where tabs and pages go.
const sent = {};
function once(key, method, params) {
  const json = JSON.stringify(params);
  if (sent[key] !== json) { sent[key] = json; quiet(method, params); }
}
let planned = 0;
const relayout = () => { planned = planned || requestAnimationFrame(() => { planned = 0; layoutAll(); }); };
function layoutAll() {
  const side = $('#side').getBoundingClientRect();
  const panels = [...document.querySelectorAll('.panel')].map(e => ({ id: e.id, ...rectOf(e), r: 8 }));
  const rows = [{ id: 'title', ...rectOf($('#title')) },
                ...[...$('#side').querySelectorAll('summary')].map((e, i) => ({ id: 'summary' + i, ...rectOf(e) }))
                  .filter(r => r.h > 0 && r.y >= side.top && r.y + r.h <= side.bottom)];
  once('glass', 'glass.layout', { panels, rows });
  once('areas', 'window.areas', { drag: [rectOf($('#bar'))], buttons: [...$('#bar').querySelectorAll('button')].map(rectOf) });
  place(cur, true);
  for (const [id, page] of overlays) once('overlay:' + id, 'packages.layout', { id, page, layer: 'overlay', rect: fullRect(), visible: true });
}

// Wiring.
document.querySelectorAll('.calls').forEach(forms);
const demo = new URLSearchParams(location.search).get('demo');
if (demo) $('#demo').textContent = 'Demo: ' + demo;
document.querySelectorAll('[data-win]').forEach(b => { b.onclick = () => quiet('window.command', { action: b.dataset.win }); });
document.querySelectorAll('[data-nav]').forEach(b => { b.onclick = () => nav(b.dataset.nav); });
document.querySelectorAll('[data-media]').forEach(b => { b.onclick = () => quiet('media.control', { action: b.dataset.media }); });
$('#go').onclick = go;
$('#newtab').onclick = () => newTab($('#addr').value.trim());
$('#private').onclick = () => newTab($('#addr').value.trim(), true);
let suggesting;
$('#addr').onkeydown = e => { if (e.key === 'Enter') go(); };
$('#addr').oninput = () => {
  clearTimeout(suggesting);
  const text = $('#addr').value.trim();
  // The suggestions come from the search engine the settings name.
  suggesting = setTimeout(() => text && call('settings.get').then(s => call('search.suggest', { text, engine: s.searchEngine })).then(r => $('#suggest').replaceChildren(
    ...(r.items || []).slice(0, 6).map(s => btn(s, () => { $('#addr').value = s; go(); }))), () => {}), 250);
};
$('#dlfolder').onclick = () => show($('#bout'), call('downloads.act', { action: 'folder' }));
$('#dlclear').onclick = () => show($('#bout'), call('downloads.act', { action: 'clear' }));
$('#pkgs').onclick = loadPkgs;
$('#psearch').onclick = () => { $('#results').replaceChildren(); quiet('packages.search', { query: $('#pq').value, ask: String(++seq) }); };
$('#setall').onclick = loadSettings;
$('#themes').onclick = loadThemes;
$('#wps').onclick = loadWallpapers;
addEventListener('resize', relayout);
$('#side').addEventListener('scroll', relayout);
new MutationObserver(relayout).observe($('#side'), { childList: true, subtree: true, characterData: true, attributes: true, attributeFilter: ['open'] });

// Ready: Bridge answers with host.env; then the lists the page shows from the start.
// With several displays Bridge makes its add-ons once every shell is up; until then their calls are unknown (-32601),
// so the page asks again.
const readyPkgs = () => loadPkgs().then(known => known ? pkgOut(call('packages.ready')) : setTimeout(readyPkgs, 500));
call('app.ready').then(() => {
  readyPkgs();
  call('downloads.get').then(renderDownloads, () => {});
  call('media.get').then(on['media.state'], () => {});
}, e => note('error', 'app.ready: ' + e.message));
relayout();
