// The scriptlets Bridge Shields runs in a page's own world, and the table of which run where
// (filled in by Bridge when it builds the extension). scripts.js runs them.
(() => {
  // '/re/flags' is a regular expression; other text matches where it appears; '' matches all.
  const pattern = s => {
    const m = /^\/(.+)\/([gimsuy]*)$/.exec(s || '');
    if (m) return new RegExp(m[1], m[2]);
    return { test: t => !s || String(t).includes(s) };
  };
  const needle = s => {
    const not = (s || '').startsWith('!');
    const p = pattern(not ? s.slice(1) : s);
    return t => p.test(t) !== not;
  };
  const constant = v => {
    const known = {
      undefined: undefined, false: false, true: true, null: null, '': '', emptyStr: '',
      noopFunc: () => {}, trueFunc: () => true, falseFunc: () => false,
      emptyArr: [], emptyObj: {}, noopPromise: () => Promise.resolve(), yes: 'yes', no: 'no'
    };
    return Object.hasOwn(known, v) ? known[v] : /^-?\d+(\.\d+)?$/.test(v) ? Number(v) : undefined;
  };

  // Defines the last part of a.b.c on the object the rest names, waiting for the parts not made yet.
  const trap = (chain, descriptor) => {
    const parts = chain.split('.');
    const set = (owner, i) => {
      const prop = parts[i];
      if (i === parts.length - 1) {
        try { Object.defineProperty(owner, prop, { configurable: false, ...descriptor }); } catch (e) {}
        return;
      }
      let inner = owner[prop];
      if (inner instanceof Object) return set(inner, i + 1);
      try {
        Object.defineProperty(owner, prop, {
          configurable: true,
          get: () => inner,
          set: v => { inner = v; if (v instanceof Object) set(v, i + 1); }
        });
      } catch (e) {}
    };
    set(window, 0);
  };
  const abort = () => { throw new ReferenceError('blocked by Bridge Shields'); };

  // Deletes the space-separated paths (a.b, a.[].b for every item) when the required ones are there.
  const prune = (obj, remove, required) => {
    const paths = (remove || '').split(/\s+/).filter(Boolean);
    const has = p => p.split('.').reduce((o, k) => o == null ? undefined : o[k], obj) !== undefined;
    if (!obj || typeof obj !== 'object' || !(required || '').split(/\s+/).filter(Boolean).every(has)) return obj;
    const drop = (o, keys) => {
      if (!o || typeof o !== 'object') return;
      const [k, ...rest] = keys;
      if (k === '[]') return Array.isArray(o) && o.forEach(x => drop(x, rest));
      if (!rest.length) delete o[k];
      else drop(o[k], rest);
    };
    paths.forEach(p => drop(obj, p.split('.')));
    return obj;
  };
  const wrapFetch = (edit, match) => {
    const real = window.fetch;
    window.fetch = async function (...args) {
      const res = await real.apply(this, args);
      const url = args[0] instanceof Request ? args[0].url : String(args[0]);
      if (!match(url)) return res;
      const text = edit(await res.clone().text());
      return new Response(text, { status: res.status, statusText: res.statusText, headers: res.headers });
    };
  };
  const wrapXhr = (edit, match) => {
    const open = XMLHttpRequest.prototype.open;
    XMLHttpRequest.prototype.open = function (method, url, ...rest) {
      this.__bridgeUrl = String(url);
      return open.call(this, method, url, ...rest);
    };
    for (const prop of ['response', 'responseText']) {
      const real = Object.getOwnPropertyDescriptor(XMLHttpRequest.prototype, prop);
      Object.defineProperty(XMLHttpRequest.prototype, prop, {
        configurable: true,
        get() {
          const value = real.get.call(this);
          if (this.readyState !== 4 || !match(this.__bridgeUrl) || typeof value !== 'string') return value;
          return edit(value);
        }
      });
    }
  };
  const pruneText = (remove, required) => text => {
    try { return JSON.stringify(prune(JSON.parse(text), remove, required)); } catch (e) { return text; }
  };
  const replaceText = (find, by) => {
    const p = pattern(find);
    return text => p instanceof RegExp ? text.replace(p, by || '') : text.split(find).join(by || '');
  };

  const run = {
    'set-constant': (chain, value) => { const v = constant(value); trap(chain, { get: () => v, set: () => {} }); },
    'abort-on-property-read': chain => trap(chain, { get: abort, set: () => {} }),
    'abort-on-property-write': chain => trap(chain, { get: () => undefined, set: abort }),
    'json-prune': (remove, required) => {
      const parse = JSON.parse;
      JSON.parse = function (...args) { return prune(parse.apply(this, args), remove, required); };
      const json = Response.prototype.json;
      Response.prototype.json = function () { return json.call(this).then(o => prune(o, remove, required)); };
    },
    'json-prune-fetch-response': (remove, required, url) => wrapFetch(pruneText(remove, required), needle(url)),
    'json-prune-xhr-response': (remove, required, url) => wrapXhr(pruneText(remove, required), needle(url)),
    'trusted-replace-fetch-response': (find, by, url) => wrapFetch(replaceText(find, by), needle(url)),
    'trusted-replace-xhr-response': (find, by, url) => wrapXhr(replaceText(find, by), needle(url)),
    'no-setTimeout-if': (text, delay) => {
      const fits = needle(text), wait = delay ? needle(delay.startsWith('!') ? delay : '/^' + delay + '$/') : () => true;
      const real = window.setTimeout;
      window.setTimeout = function (fn, ms, ...rest) {
        if (fits(String(fn)) && wait(String(ms ?? 0))) return 0;
        return real.call(this, fn, ms, ...rest);
      };
    },
    'nano-stb': (text, delay, boost) => {
      const fits = needle(text), at = Number(delay || 1000), by = Number(boost || 0.05);
      const real = window.setTimeout;
      window.setTimeout = function (fn, ms, ...rest) {
        if (fits(String(fn)) && (delay === '*' || Number(ms) === at)) ms = Number(ms) * by;
        return real.call(this, fn, ms, ...rest);
      };
    },
    'no-window-open-if': text => {
      const fits = needle(text);
      const real = window.open;
      window.open = function (url, ...rest) { return fits(String(url ?? '')) ? null : real.call(this, url, ...rest); };
    }
  };
  Object.assign(run, {
    set: run['set-constant'], aopr: run['abort-on-property-read'], aopw: run['abort-on-property-write'],
    'trusted-rpfr': run['trusted-replace-fetch-response'], nostif: run['no-setTimeout-if'],
    nowoif: run['no-window-open-if']
  });

  window[Symbol.for('bridge.shields')] = { rules: __BRIDGE_RULES__, run };
})();
