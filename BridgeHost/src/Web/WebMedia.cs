namespace Bridge.Host.Web;

/// <summary>The page side of web media control.</summary>
internal static class WebMedia
{
    /// <summary>Reads and exercises the page's own media session — title, artist, artwork, and buttons that act through its handlers or, failing that, its elements.</summary>
    public const string Script = """
        (() => { try {
          if (window.top !== window || window.__bridgeMedia) return;
          const ms = navigator.mediaSession, handlers = {};
          if (ms && ms.setActionHandler) {
            const set = ms.setActionHandler.bind(ms);
            ms.setActionHandler = (a, h) => { handlers[a] = h; return set(a, h); };
          }
          const els = () => [...document.querySelectorAll('audio,video')];
          const loaded = () => els().find(m => m.currentSrc || m.src);
          const playing = () => !!els().find(m => !m.paused && !m.ended && m.readyState > 2) || (!!ms && ms.playbackState === 'playing');
          const size = a => parseInt(String(a.sizes || '').split('x')[0]) || 0;
          const state = () => {
            const md = ms && ms.metadata;
            let art = null;
            if (md && md.artwork && md.artwork.length) {
              const list = [...md.artwork].sort((x, y) => size(y) - size(x));
              const a = list.find(x => size(x) && size(x) <= 300) || list[list.length - 1];
              try { art = new URL(a.src, location.href).href; } catch (e) {}
              if (art && !/^https?:/.test(art)) art = null;
            }
            return { title: (md && md.title) || null, artist: (md && md.artist) || null, art, playing: playing(),
              media: !!(md && md.title) || !!loaded(), previous: !!handlers.previoustrack, next: !!handlers.nexttrack };
          };
          const call = n => { const h = handlers[n]; if (!h) return false; try { h({ action: n }); return true; } catch (e) { return false; } };
          const act = a => {
            if (a === 'toggle') {
              if (playing()) { if (!call('pause')) els().forEach(m => m.pause()); }
              else if (!call('play')) { const m = loaded(); if (m) m.play().catch(() => {}); }
            }
            else if (a === 'next') call('nexttrack');
            else if (a === 'previous') call('previoustrack');
          };
          Object.defineProperty(window, '__bridgeMedia', { value: { state, act } });
        } catch (e) {} })();
        """;
}
