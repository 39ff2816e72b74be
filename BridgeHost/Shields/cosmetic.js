// Hides what cosmetic.json names for this page: the host's own selectors and the generic ones,
// asked of sw.js by the ids and classes the page has.
(() => {
  const host = location.hostname.toLowerCase();
  if (!host) return;
  const style = document.createElement('style');
  const shown = new Set(), asked = new Set();
  const hide = selectors => {
    const fresh = selectors.filter(s => !shown.has(s));
    if (!fresh.length) return;
    fresh.forEach(s => shown.add(s));
    // One rule per selector, so one the browser doesn't read doesn't undo the others.
    style.textContent += fresh.map(s => s + '{display:none!important}').join('\n') + '\n';
    if (!style.isConnected) (document.head || document.documentElement).appendChild(style);
  };
  const ask = msg => chrome.runtime.sendMessage(msg).then(hide, () => {});
  ask({ host });
  const scan = () => {
    const keys = [];
    for (const el of document.querySelectorAll('[id],[class]')) {
      if (el.id) keys.push('#' + el.id);
      for (const c of el.classList) keys.push('.' + c);
    }
    const fresh = keys.filter(k => !asked.has(k));
    if (!fresh.length) return;
    fresh.forEach(k => asked.add(k));
    ask({ host, keys: fresh });
  };
  let queued = false;
  new MutationObserver(() => {
    if (queued) return;
    queued = true;
    setTimeout(() => { queued = false; scan(); }, 200);
  }).observe(document, { childList: true, subtree: true, attributes: true, attributeFilter: ['id', 'class'] });
  document.addEventListener('DOMContentLoaded', scan);
})();
