// Runs, in the page's own world, the scriptlets the table in scriptlets.js names for this host.
(() => {
  const key = Symbol.for('bridge.shields');
  const shields = window[key];
  delete window[key];
  if (!shields) return;
  const host = location.hostname.toLowerCase();
  const under = d => d.endsWith('.*')
    ? new RegExp('(^|\\.)' + d.slice(0, -2).replace(/[.]/g, '\\.') + '(\\.[^.]+){1,2}$').test(host)
    : host === d || host.endsWith('.' + d);
  for (const [include, exclude, name, args] of shields.rules) {
    if (!include.some(under) || exclude.some(under)) continue;
    try { shields.run[name](...args); } catch (e) { /* a scriptlet that fails leaves the page as it was */ }
  }
})();
