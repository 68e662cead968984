/*
 * Holds two JavaScript sources as string constants for a WebView2 page. Script installs window.mp:
 * its trigger posts JSON-encoded calls to the host, and its handlers run when the host posts back.
 * LockdownScript swaps network, worker and service-worker entry points for throwing stubs.
 */
namespace MeldeDor.Overlay;

/// <summary>Page-side scripts. <see cref="Script"/> exposes window.mp with events.add/remove and trigger,
/// relayed over the WebView2 message channel; <see cref="LockdownScript"/> removes WebSocket, WebTransport,
/// workers, RTC peer connections and service worker registration from the page.</summary>
public static class PageBridge
{
    /// <summary>
    /// The __meldedor flag makes a second run a no-op. Outgoing arguments travel as a JSON string,
    /// but incoming ones must be a real array: mp.trigger('x', 1, 'a') posts {k:'trigger', n:'x',
    /// a:'[1,"a"]'}, while a host message lacking k 'call', a string n or an array a is dropped.
    /// Unstringifiable arguments, such as a cycle, are logged and nothing is posted. Dispatch
    /// iterates a copy, so a handler may remove itself mid-call, and one that throws is logged
    /// without stopping the rest.
    /// </summary>
    public const string Script = """
        (() => {
          if (window.mp && window.mp.__meldedor) { return; }
          const handlers = new Map();
          const post = (m) => { try { window.chrome.webview.postMessage(m); } catch (e) { console.error(e); } };
          const add = (name, fn) => {
            if (typeof fn !== 'function') { return; }
            const list = handlers.get(name) || [];
            list.push(fn);
            handlers.set(name, list);
          };
          const events = {
            add(name, fn) {
              if (name && typeof name === 'object') { for (const k of Object.keys(name)) { add(k, name[k]); } return; }
              add(String(name), fn);
            },
            remove(name, fn) {
              name = String(name);
              if (fn === undefined) { handlers.delete(name); return; }
              const list = (handlers.get(name) || []).filter((f) => f !== fn);
              if (list.length) { handlers.set(name, list); } else { handlers.delete(name); }
            },
          };
          const mp = {
            __meldedor: true,
            events,
            trigger(name, ...args) {
              let a;
              try { a = JSON.stringify(args); } catch (e) { console.error('mp.trigger: arguments are not JSON', e); return; }
              post({ k: 'trigger', n: String(name), a });
            },
          };
          Object.defineProperty(window, 'mp', { value: mp, configurable: true });
          window.chrome.webview.addEventListener('message', (e) => {
            const d = e.data;
            if (!d || d.k !== 'call' || typeof d.n !== 'string' || !Array.isArray(d.a)) { return; }
            for (const fn of [...(handlers.get(d.n) || [])]) {
              try { fn(...d.a); } catch (err) { console.error(err); }
            }
          });
        })();
        """;

    /// <summary>
    /// Stubs are non-writable and non-configurable, so later page code cannot restore the originals
    /// by assignment or defineProperty. register is patched on both the prototype and
    /// navigator.serviceWorker and returns a rejected promise. A defineProperty that throws, as on
    /// an already non-configurable property, is skipped silently and leaves that name as it was.
    /// </summary>
    public const string LockdownScript = """
        (() => {
          const denied = (what) => function () { throw new DOMException(what + ' is not available in this browser', 'SecurityError'); };
          for (const name of ['WebSocket', 'WebTransport', 'Worker', 'SharedWorker', 'RTCPeerConnection', 'webkitRTCPeerConnection']) {
            if (name in window) {
              try { Object.defineProperty(window, name, { value: denied(name), writable: false, configurable: false }); } catch (e) { }
            }
          }
          const noWorker = () => Promise.reject(new DOMException('service workers are not available', 'SecurityError'));
          try {
            if (typeof ServiceWorkerContainer !== 'undefined') {
              Object.defineProperty(ServiceWorkerContainer.prototype, 'register', { value: noWorker, writable: false, configurable: false });
            }
          } catch (e) { }
          try {
            if (navigator.serviceWorker) {
              Object.defineProperty(navigator.serviceWorker, 'register', { value: noWorker, writable: false, configurable: false });
            }
          } catch (e) { }
        })();
        """;
}
