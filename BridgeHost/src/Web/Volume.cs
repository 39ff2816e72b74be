namespace Bridge.Host.Web;

/// <summary>The page side of WebView2's volume control.</summary>
internal static class Volume
{
    /// <summary>Page audio — media elements and Web Audio — plays at one overall level, passed on to child frames.</summary>
    public const string Script = """
        (() => { try {
          if (window.__bridgeVolume) return;
          let level = 1;
          // Media elements are held weakly, so an element the page lets go of can be collected.
          const own = new WeakMap(), media = new Set(), refs = new WeakMap(), gains = [];
          const gone = new FinalizationRegistry(r => media.delete(r));
          const keep = m => { if (!refs.has(m)) { const r = new WeakRef(m); refs.set(m, r); media.add(r); gone.register(m, r); } };
          const vol = Object.getOwnPropertyDescriptor(HTMLMediaElement.prototype, 'volume');
          const site = m => (own.has(m) ? own.get(m) : vol.get.call(m));
          const fit = m => { const v = site(m); own.set(m, v); keep(m); try { vol.set.call(m, Math.max(0, Math.min(1, v * level))); } catch (e) {} };
          Object.defineProperty(HTMLMediaElement.prototype, 'volume', {
            configurable: true, enumerable: true,
            get() { return site(this); },
            set(v) { own.set(this, Number(v)); keep(this); vol.set.call(this, Math.max(0, Math.min(1, Number(v) * level))); },
          });
          const play = HTMLMediaElement.prototype.play;
          HTMLMediaElement.prototype.play = function (...a) { fit(this); return play.apply(this, a); };
          document.addEventListener('play', e => { if (e.target instanceof HTMLMediaElement) fit(e.target); }, true);
          const dest = Object.getOwnPropertyDescriptor(BaseAudioContext.prototype, 'destination');
          const made = new WeakMap();
          Object.defineProperty(BaseAudioContext.prototype, 'destination', {
            configurable: true, enumerable: true,
            get() {
              const real = dest.get.call(this);
              if (!(this instanceof AudioContext)) return real;
              let g = made.get(this);
              if (!g) {
                g = this.createGain(); g.gain.value = level; g.connect(real);
                Object.defineProperty(g, 'maxChannelCount', { get: () => real.maxChannelCount });
                made.set(this, g); gains.push(new WeakRef(g));
              }
              return g;
            },
          });
          const tell = () => { for (let i = 0; i < window.frames.length; i++) { try { window.frames[i].postMessage({ __bridgeVolume: level }, '*'); } catch (e) {} } };
          const set = v => {
            level = Math.max(0, Math.min(1, Number(v)));
            for (const r of media) { const m = r.deref(); if (m) fit(m); }
            document.querySelectorAll('audio,video').forEach(fit);
            for (const r of gains) { const g = r.deref(); if (g) g.gain.value = level; }
            tell();
          };
          Object.defineProperty(set, 'level', { get: () => level });
          Object.defineProperty(window, '__bridgeVolume', { value: set });
          addEventListener('message', e => {
            const d = e.data;
            if (!d || typeof d !== 'object') return;
            if ('__bridgeVolume' in d && e.source === window.parent && window.parent !== window) set(d.__bridgeVolume);
            if (d.__bridgeVolumeAsk && e.source) { try { e.source.postMessage({ __bridgeVolume: level }, '*'); } catch (x) {} }
          });
          if (window.parent !== window) window.parent.postMessage({ __bridgeVolumeAsk: true }, '*');
        } catch (e) {} })();
        """;
}
