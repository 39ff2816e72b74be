// Bridge Shields' service worker: registers the content scripts for every site but the hosts with
// Shields off, and answers cosmetic.js with the selectors to hide on a page.
const offMatches = hosts => hosts.flatMap(h => ['*://' + h + '/*', '*://*.' + h + '/*']);

async function register() {
  const { off = [] } = await chrome.storage.local.get('off');
  const scripts = [
    { id: 'cosmetic', js: ['cosmetic.js'], world: 'ISOLATED' },
    { id: 'scripts', js: ['scriptlets.js', 'scripts.js'], world: 'MAIN' }
  ].map(s => ({ ...s, matches: ['<all_urls>'], excludeMatches: offMatches(off), runAt: 'document_start', allFrames: true, persistAcrossSessions: true }));
  const ids = (await chrome.scripting.getRegisteredContentScripts()).map(s => s.id);
  if (ids.length) await chrome.scripting.unregisterContentScripts({ ids });
  await chrome.scripting.registerContentScripts(scripts);
}

chrome.runtime.onInstalled.addListener(register);
chrome.runtime.onStartup.addListener(register);
chrome.storage.onChanged.addListener(changes => { if (changes.off) register(); });

let lists;
const load = () => lists ??= fetch(chrome.runtime.getURL('cosmetic.json')).then(r => r.json());

// True when the host is the domain or under it; "name.*" stands for the name under any suffix.
const under = (host, d) => d.endsWith('.*')
  ? new RegExp('(^|\\.)' + d.slice(0, -2).replace(/[.]/g, '\\.') + '(\\.[^.]+){1,2}$').test(host)
  : host === d || host.endsWith('.' + d);

function forHost(map, host) {
  return Object.keys(map).filter(d => under(host, d)).flatMap(d => map[d]);
}

// A first message ({host}) gets the page's specific and unkeyed generic selectors; later ones
// ({host, keys: ["#id", ".class", …]}) get the generic selectors keyed by those ids and classes.
chrome.runtime.onMessage.addListener((msg, _, reply) => {
  load().then(c => {
    const except = new Set([...(c.exceptions['*'] || []), ...forHost(c.exceptions, msg.host)]);
    const generic = !c.hideHosts.some(d => under(msg.host, d));
    let found;
    if (msg.keys) found = generic ? msg.keys.flatMap(k => (k[0] === '#' ? c.hideBy : c.classBy)[k.slice(1)] || []) : [];
    else found = forHost(c.Specific, msg.host).concat(generic ? c.rest : []);
    reply(found.filter(s => !except.has(s)));
  }, () => reply([]));
  return true;
});
