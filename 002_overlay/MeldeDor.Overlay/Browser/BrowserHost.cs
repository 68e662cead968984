using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using static MeldeDor.Overlay.Win32;

namespace MeldeDor.Overlay;

public sealed class BrowserHost : IBrowserHost, IDisposable, IWorldLayer
{
    private const string DevToolsVariable = "MELDEDOR_BROWSER_DEVTOOLS";
    private readonly OverlayHost _overlay;
    private readonly string _profile;
    private readonly bool _devTools;
    private readonly Dictionary<int, Page> _pages = new();
    private readonly List<Page> _order = new(); // top of stack is last
    private int _proxyPort;
    private string? _proxyRealm;
    private string? _proxySecret;
    private string? _root;     // package folder for the URL scheme
    private Task<CoreWebView2Environment>? _env;
    private CompositionTree? _tree;
    private string _lastSnapshot = "";
    private bool _ui, _tracking, _disposed;
    private int _ticks;

    public Func<string, Task<System.Net.IPAddress[]>> Resolver { get; set; } = NetGuard.SystemResolve;

    public BrowserHost(OverlayHost overlay, string profileFolder)
    {
        _overlay = overlay;
        _profile = profileFolder;
        _devTools = Environment.GetEnvironmentVariable(DevToolsVariable) == "1";
        _overlay.MessageHook = OnWindowMessage;
        _overlay.BoundsChanged += OnBoundsChanged;
        _overlay.ShownChanged += OnShownChanged;
        _overlay.Tick += OnTick;
        _overlay.KeyEvent += OnKey;
        _overlay.KeysReleased += OnKeysReleased;
    }

    public IReadOnlyCollection<string>? AllowedHosts { get; set; }

    public void SetAllowedHosts(IReadOnlyCollection<string> hosts) => AllowedHosts = hosts;

    public string? HostRefused(string url) => HostRefused(url, AllowedHosts);

    // Only http and https addresses are held to the host list, and only when there is one.
    public static string? HostRefused(string url, IReadOnlyCollection<string>? allowedHosts)
    {
        if (allowedHosts is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https")) return null;
        return UrlPolicy.Check(url, allowedHosts, out var reason) ? null : reason;
    }

    public event Action<int, string, string>? Trigger;
    public event Action<int>? DomReady;
    public event Action<int, string, string>? LoadFailed;
    public event Action<string>? Log;

    // everything worth keeping for diagnosis goes through here
    private void Step(string text)
    {
        Log?.Invoke(text);
        _overlay.TraceSink?.Invoke("browsers: " + text);
    }

    public sealed record PageInfo(int Id, bool Ready, bool Active, bool Visible, Rectangle Bounds,
        double Scale, bool HasVisual);

    public IReadOnlyList<PageInfo> Describe() => _overlay.Invoke(() =>
        _order.Where(p => !p.IsLayer).Select(p => new PageInfo(p.Id, p.Ready, p.Active,
            p.Cc?.IsVisible ?? false, p.Cc?.Bounds ?? default, p.Cc?.RasterizationScale ?? 0,
            p.Visual is not null)).ToList());

    public void SetPackageRoot(string folder) => _root = folder;
    public void SetProxy(int port, string? realm, string? secret)
    {
        _proxyPort = port; _proxyRealm = realm; _proxySecret = secret;
    }

    // Whether a page may reach a server name by a real DNS answer when no proxy filters.
    // A name whose answer is not an address still stays unreachable either way; the
    // addresses typed in the world are always enough to reach a server.
    public bool AllowDirect { get; set; }

    public void Create(int id, string url)
    {
        var root = _root;
        _overlay.Post(() => CreatePage(id, url, root));
    }

    public void Destroy(int id) => _overlay.Post(() =>
    {
        if (_pages.Remove(id, out var p))
        {
            _order.Remove(p);
            p.Destroyed = true;
            p.Pending.Clear();
            ClosePage(p);
            Refresh();
        }
    });

    public void Navigate(int id, string url) => _overlay.Post(() =>
    {
        if (!_pages.TryGetValue(id, out var p)) return;
        if (!UrlPolicy.Check(url, this.AllowedHosts, out var reason)) { Fail(p, url, reason!); return; }
        if (p.Cc is null && !p.Initializing) { InitPage(p, url); Refresh(); }
        else WhenReady(p, _ => p.Cc!.CoreWebView2.Navigate(url));
    });

    public void Reload(int id, bool ignoreCache) => OnPage(id, p =>
    {
        if (ignoreCache)
            Watch(p.Cc!.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.reload", "{\"ignoreCache\":true}"));
        else
            p.Cc!.CoreWebView2.Reload();
    });

    public void Execute(int id, string code) => OnPage(id, p =>
    {
        // a document that is no longer the one this page was told it shows (an off-list
        // redirect that followed one the list accepted) runs no script at all
        if (BridgeOpen(p)) Watch(p.Cc!.CoreWebView2.ExecuteScriptAsync(code));
    });

    private bool BridgeOpen(Page p)
    {
        var open = p.Gate.Allowed(p.Cc!.CoreWebView2.Source);
        if (!open) Step($"page {p.Id}: no bridge to the document it shows now ({p.Cc!.CoreWebView2.Source})");
        return open;
    }

    public void Call(int id, string name, string argsJson) => OnPage(id, p =>
    {
        if (!BridgeOpen(p)) return;
        var message = PageMessages.BuildCall(name, argsJson);
        if (message is not null) p.Cc!.CoreWebView2.PostWebMessageAsJson(message);
    });

    public void SetActive(int id, bool active) => _overlay.Post(() =>
    {
        if (!_pages.TryGetValue(id, out var p) || p.Active == active) return;
        p.Active = active;
        if (p.Cc is not null) ApplyVisible(p);
        Refresh(); FocusTop();
    });

    public void SetInput(bool ui)
    {
        // clear the window-focus mark before raising the mode, so the overlay is never up
        // while the mark says it is holding something down
        _overlay.Post(() => _ui = ui);
        _overlay.SetMode(ui ? OverlayMode.Ui : OverlayMode.Game);
        if (ui) _overlay.Post(FocusTop);
    }

    public Task CaptureAsync(int id, string pngPath)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        OnPage(id, async p =>
        {
            try
            {
                await using var file = File.Create(pngPath);
                await p.Cc!.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
                done.SetResult();
            }
            catch (Exception ex) { done.SetException(ex); }
        }, () => done.TrySetException(new InvalidOperationException("no such page " + id)));
        return done.Task;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // teardown is synchronous: the overlay goes on to close its window, and a controller
        // closed after that would try to gather into a window that no longer exists
        try
        {
            _overlay.Invoke(() =>
            {
                _overlay.MessageHook = null;
                _overlay.BoundsChanged -= OnBoundsChanged;
                _overlay.ShownChanged -= OnShownChanged;
                _overlay.Tick -= OnTick;
                _overlay.KeyEvent -= OnKey;
                _overlay.KeysReleased -= OnKeysReleased;
                _overlay.SetKeyTarget(false);
                foreach (var p in _order) { p.Destroyed = true; ClosePage(p); }
                _pages.Clear(); _order.Clear(); _layer = null;
                _tree?.Dispose(); _tree = null;
                _overlay.SetWanted(false);
                return 0;
            });
        }
        catch (ObjectDisposedException) { }
    }

    private void CreatePage(int id, string url, string? root)
    {
        Step("create " + id + " " + url + " disposed=" + _disposed);
        if (_disposed || _pages.ContainsKey(id)) return;
        var p = new Page(id, root) { Url = url };
        _pages[id] = p; _order.Add(p);
        if (!UrlPolicy.Check(url, this.AllowedHosts, out var reason)) { Fail(p, url, reason!); return; }
        _ = InitPage(p, url);
        Refresh();
    }

    // On any error the controller is torn down again with the page already flagged initialised,
    // so a pending Navigate builds a fresh one from scratch. The disposed/destroyed checks cover
    // control code tearing the page down while WebView2 is still starting up.
    private async Task InitPage(Page p, string url)
    {
        p.Initializing = true;
        try
        {
            if (!_overlay.IsSta) throw new InvalidOperationException("the overlay's thread is not an STA: WebView2 cannot run there");
            Step($"page {p.Id}: environment"); var env = await Env();
            Step($"page {p.Id}: composition tree"); _tree ??= new CompositionTree(_overlay.Handle);
            Step($"page {p.Id}: controller"); var cc = await env.CreateCoreWebView2CompositionControllerAsync(_overlay.Handle);
            Step($"page {p.Id}: controller made");
            if (p.Destroyed) { cc.Close(); return; }
            p.Cc = cc;
            cc.DefaultBackgroundColor = Color.Transparent;
            cc.ShouldDetectMonitorScaleChanges = false; // the overlay's own scale is the source of truth
            p.Visual = _tree.AddVisual(p.IsLayer);
            cc.RootVisualTarget = p.Visual;
            Resize(p);
            ApplyVisible(p);
            cc.CursorChanged += (_, _) => OnCursorChanged(p);

            var web = cc.CoreWebView2; Lock(web); Wire(p, web, env);
            if (!p.IsLayer)
            {
                // A page talks to mods, nothing else: window.mp, the event object and the
                // trigger method. Remote script on/off is the mod's job, through Execute.
                // The handlers live behind a closure, so nothing on window reaches them by name.
                await web.AddScriptToExecuteOnDocumentCreatedAsync(
                    "(() => {\n" +
                    "  if (window.mp && window.mp.__meldedor) { return; }\n" +
                    "  const handlers = new Map();\n" +
                    "  const post = (m) => { try { window.chrome.webview.postMessage(m); } catch (e) { console.error(e); } };\n" +
                    "  const add = (name, fn) => {\n" +
                    "    if (typeof fn !== 'function') { return; }\n" +
                    "    const list = handlers.get(name) || [];\n" +
                    "    list.push(fn);\n" +
                    "    handlers.set(name, list);\n" +
                    "  };\n" +
                    "  const events = {\n" +
                    "    add(name, fn) {\n" +
                    "      if (name && typeof name === 'object') { for (const k of Object.keys(name)) { add(k, name[k]); } return; }\n" +
                    "      add(String(name), fn);\n" +
                    "    },\n" +
                    "    remove(name, fn) {\n" +
                    "      name = String(name);\n" +
                    "      if (fn === undefined) { handlers.delete(name); return; }\n" +
                    "      const list = (handlers.get(name) || []).filter((f) => f !== fn);\n" +
                    "      if (list.length) { handlers.set(name, list); } else { handlers.delete(name); }\n" +
                    "    },\n" +
                    "  };\n" +
                    "  const mp = {\n" +
                    "    __meldedor: true,\n" +
                    "    events,\n" +
                    "    trigger(name, ...args) {\n" +
                    "      let a;\n" +
                    "      try { a = JSON.stringify(args); } catch (e) { console.error('mp.trigger: arguments are not JSON', e); return; }\n" +
                    "      post({ k: 'trigger', n: String(name), a });\n" +
                    "    },\n" +
                    "  };\n" +
                    "  Object.defineProperty(window, 'mp', { value: mp, configurable: true });\n" +
                    "  window.chrome.webview.addEventListener('message', (e) => {\n" +
                    "    const d = e.data;\n" +
                    "    if (!d || d.k !== 'call' || typeof d.n !== 'string' || !Array.isArray(d.a)) { return; }\n" +
                    "    for (const fn of [...(handlers.get(d.n) || [])]) {\n" +
                    "      try { fn(...d.a); } catch (err) { console.error(err); }\n" +
                    "    }\n" +
                    "  });\n" +
                    "})();");
                // Messaging is the whole network path a page has. WebSockets, WebRTC,
                // service workers and the rest are refused in the page at every frame, in
                // line with the refusal of the requests they would open.
                await web.AddScriptToExecuteOnDocumentCreatedAsync(
                    "(() => {\n" +
                    "  const denied = (what) => function () { throw new DOMException(what + ' is not available in this browser', 'SecurityError'); };\n" +
                    "  for (const name of ['WebSocket', 'WebTransport', 'Worker', 'SharedWorker', 'RTCPeerConnection', 'webkitRTCPeerConnection']) {\n" +
                    "    if (name in window) {\n" +
                    "      try { Object.defineProperty(window, name, { value: denied(name), writable: false, configurable: false }); } catch (e) { }\n" +
                    "    }\n" +
                    "  }\n" +
                    "  const noWorker = () => Promise.reject(new DOMException('service workers are not available', 'SecurityError'));\n" +
                    "  try {\n" +
                    "    if (typeof ServiceWorkerContainer !== 'undefined') {\n" +
                    "      Object.defineProperty(ServiceWorkerContainer.prototype, 'register', { value: noWorker, writable: false, configurable: false });\n" +
                    "    }\n" +
                    "  } catch (e) { }\n" +
                    "  try {\n" +
                    "    if (navigator.serviceWorker) {\n" +
                    "      Object.defineProperty(navigator.serviceWorker, 'register', { value: noWorker, writable: false, configurable: false });\n" +
                    "    }\n" +
                    "  } catch (e) { }\n" +
                    "})();");
            }
            // Ready gates queued navigates and hit tests: it must wait until the page
            // is hosted, shown and given its proxy, keyboard and focus.
            if (p.Destroyed) return;
            p.Ready = true;
            UpdateKeyTarget();
            ApplyVisible(p);
            web.Navigate(url);
            var waiting = p.Pending.ToArray(); p.Pending.Clear();
            foreach (var queued in waiting)
                Safe(() => queued(p));
            FocusTop();
        }
        catch (Exception ex) when (!p.Destroyed)
        {
            ClosePage(p);
            OverlayTrace.Error($"page {p.Id}: cannot make the page: {ex.GetType().FullName}: {ex.Message.Split('\n')[0]}");
            Fail(p, url, ex.GetType().Name + ": " + ex.Message);
        }
        finally { p.Initializing = false; }
    }

    private Task<CoreWebView2Environment> Env() => _env is { IsFaulted: false } env ? env : (_env = CreateEnv());

    // The switches every page gets. autoplay needs no gesture, so a mod's timers can start
    // subtitles and movies. The filtering proxy runs only when the filter has a list; with no
    // proxy the pages make their own requests, still held to the address refusal.
    public static string BrowserArguments(int proxyPort)
    {
        var args = "--autoplay-policy=no-user-gesture-required";
        if (proxyPort > 0)
            args += $" --proxy-server=127.0.0.1:{proxyPort}"
                  + " --proxy-bypass-list=<-loopback>"
                  + " --force-webrtc-ip-handling-policy=disable_non_proxied_udp"
                  + " --disable-quic"
                  + " --disable-features=DnsOverHttps";
        return args;
    }

    private async Task<CoreWebView2Environment> CreateEnv()
    {
        try
        {
            // Nothing may lead around the filter: a page with neither a filtering proxy nor
            // permission to reach a server by its own DNS has no route at all.
            if (_proxyPort <= 0 && !AllowDirect)
                throw new InvalidOperationException("no filtering proxy: the browser makes no page without it");
            foreach (var name in EnvironmentOverrides)
                Environment.SetEnvironmentVariable(name, null);
            Directory.CreateDirectory(_profile);
            // A registration the last run made can outlive that run and keep a page alive
            // with no packet of this run behind it; start from none.
            ForgetServiceWorkers();
            var scheme = new CoreWebView2CustomSchemeRegistration("package") { TreatAsSecure = true, HasAuthorityComponent = true };
            var options = new CoreWebView2EnvironmentOptions(
                additionalBrowserArguments: BrowserArguments(_proxyPort),
                customSchemeRegistrations: new List<CoreWebView2CustomSchemeRegistration> { scheme });
            return await CoreWebView2Environment.CreateAsync(null, _profile, options);
        }
        catch { _env = null; throw; } // a failed environment never poisons the browser
    }

    // The profile is an ordinary chromium profile, and one of its folders holds service
    // worker registrations: delete it before the environment starts so nothing a past run
    // set up goes on answering page requests.
    private void ForgetServiceWorkers()
    {
        try
        {
            var worker = Path.Combine(_profile, "EBWebView", "Default", "Service Worker");
            if (Directory.Exists(worker)) Directory.Delete(worker, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Step("service worker registrations could not be dropped: " + ex.Message);
        }
    }

    private void Lock(CoreWebView2 web)
    {
        var s = web.Settings;
        s.IsScriptEnabled = true; s.IsWebMessageEnabled = true;
        s.AreDefaultScriptDialogsEnabled = false; s.IsStatusBarEnabled = false;
        s.AreDevToolsEnabled = _devTools; s.AreDefaultContextMenusEnabled = false;
        s.AreHostObjectsAllowed = false; s.IsZoomControlEnabled = false;
        s.IsBuiltInErrorPageEnabled = false; s.IsPasswordAutosaveEnabled = false;
        s.IsGeneralAutofillEnabled = false; s.AreBrowserAcceleratorKeysEnabled = _devTools;
        s.IsPinchZoomEnabled = false; s.IsSwipeNavigationEnabled = false;
    }

    private void Wire(Page p, CoreWebView2 web, CoreWebView2Environment env)
    {
        web.ProcessFailed += (_, e) =>
            OnProcessFailed(p, e.ProcessFailedKind.ToString(), e.Reason.ToString(), e.ExitCode, web.Source);
        web.NewWindowRequested += (_, e) => { e.Handled = true; var target = e.Uri;
            // a page may not open another window or frame nobody asked for; pages open what
            // they show in place, so a request for a new one is answered by leaving for it
            // (through the same policy check) or nothing
            if (UrlPolicy.Check(target, this.AllowedHosts, out var why)) web.Navigate(target);
            else Fail(p, target, why!); };
        // No page may touch the player's disk: a download is refused at the first look at it.
        web.DownloadStarting += (_, e) => { e.Cancel = true; e.Handled = true; };
        web.PermissionRequested += (_, e) => { e.State = CoreWebView2PermissionState.Deny; };
        // The filtering proxy answers for itself with its own secret; nothing else may be
        // handed credentials, and a server asking a page for a password is refused.
        web.BasicAuthenticationRequested += (_, e) =>
        {
            if (_proxyRealm is not null && _proxySecret is not null &&
                e.Challenge.Contains("realm=\"" + _proxyRealm + "\"", StringComparison.Ordinal))
            { e.Response.UserName = "meldedor"; e.Response.Password = _proxySecret; }
            else e.Cancel = true;
        };
        web.NavigationStarting += (_, e) =>
        {
            if (!UrlPolicy.Check(e.Uri, this.AllowedHosts, out var reason))
            { e.Cancel = true; Fail(p, e.Uri, reason!); }
            else { p.Url = e.Uri; p.DocumentStatus = 0;
                // what commits from here is this document, until something else is asked for
                p.Gate.Navigating(e.NavigationId); }
        };
        // frames are held to the same list as the page
        web.FrameNavigationStarting += (_, e) =>
        {
            if (!UrlPolicy.Check(e.Uri, this.AllowedHosts, out var _)) e.Cancel = true;
        };
        web.ContentLoading += (_, e) =>
        {
            // This is the commit point. A post the page sent before this is from the document
            // being replaced, and one after it is from whatever just committed: it is read
            // again at page-open time, when the bridge is established for the page actually
            // shown.
            if (!e.IsErrorPage) p.Gate.Committed(e.NavigationId, web.Source);
        };
        web.NavigationCompleted += (_, e) =>
        {
            if (e.IsSuccess) p.Gate.Committed(e.NavigationId, web.Source);
            Step($"page {p.Id}: navigation completed, success {e.IsSuccess}, {e.WebErrorStatus}, HTTP {e.HttpStatusCode}");
            var status = Math.Max(e.HttpStatusCode, p.DocumentStatus);
            if (status >= 400 && (!e.IsSuccess || p.Url.StartsWith("package://", StringComparison.OrdinalIgnoreCase)))
                Fail(p, p.Url, "HTTP " + status);
            else if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                Fail(p, p.Url, e.WebErrorStatus.ToString());
        };
        // the page equivalent of the HTML5 DOMContentLoaded event: parsed, scripts run,
        // subresources still loading
        web.DOMContentLoaded += (_, _) =>
        {
            Step($"page {p.Id}: DOM ready");
            Safe(() => DomReady?.Invoke(p.Id));
        };
        web.WebMessageReceived += (_, e) =>
        {
            if (p.IsLayer)
            {
                var json = e.WebMessageAsJson;
                // the first report after the fixed page's script has started is enough: it
                // gets everything sent again, since what it had was built for a renderer that
                // is gone. A screen report lands in the log too, so a run shows what the server
                // put on the 2D layer next to where the server's process was.
                if (json.Contains("\"k\":\"ready\"", StringComparison.Ordinal))
                {
                    Step("layer page: up, everything is sent to it again");
                    LayerPageUp();
                }
                else if (json.Contains("\"k\":\"screenSet\"", StringComparison.Ordinal))
                    Step($"layer page: 2D items now {json}");
                Safe(() => LayerReport?.Invoke(json));
                return;
            }
            if (!p.Gate.Allowed(e.Source) || !p.Gate.Allowed(web.Source)) return;
            if (PageMessages.TryParseTrigger(e.WebMessageAsJson, out var name, out var args))
                Safe(() => Trigger?.Invoke(p.Id, name, args));
        };

        // The package root is fixed for the page reading it; a register arriving later does not
        // change it for this page.
        web.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        web.WebResourceRequested += (_, e) =>
        {
            if (e.Request.Uri.StartsWith("package://", StringComparison.OrdinalIgnoreCase))
            { e.Response = Serve(env, p, e.Request); if (e.ResourceContext == CoreWebView2WebResourceContext.Document) p.DocumentStatus = (int)e.Response.StatusCode; }
            else
            {
                // Every other request is refused against its own resolved addresses before the
                // page sees anything: a page with no proxy filter still reaches only the
                // addresses in its list and the ones the server itself shows that page.
                var deferral = e.GetDeferral();
                _ = GuardRequest(p, env, e, deferral);
            }
        };
    }

    private async Task GuardRequest(Page p, CoreWebView2Environment env,
        CoreWebView2WebResourceRequestedEventArgs e, CoreWebView2Deferral deferral)
    {
        try
        {
            var uri = e.Request.Uri;
            var refused = HostRefused(uri) ?? await NetGuard.CheckRequestAsync(uri, Resolver);
            if (refused is not null)
            {
                Step($"page {p.Id}: refused {e.ResourceContext} request: {refused}");
                e.Response = env.CreateWebResourceResponse(null, 403, "Forbidden", "Cache-Control: no-store\r\n");
                // A refused navigation still only throws when navigation starts; answering it
                // at this point is what makes the throw fire at all.
                if (e.ResourceContext == CoreWebView2WebResourceContext.Document) Fail(p, uri, refused);
            }
        }
        catch (Exception ex)
        {
            Step($"page {p.Id}: request check failed ({ex.GetType().Name}): refused");
            try { e.Response = env.CreateWebResourceResponse(null, 403, "Forbidden", "Cache-Control: no-store\r\n"); }
            catch (Exception) { }
        }
        finally { deferral.Complete(); }
    }

    // A HEAD is answered with the complete headers of its GET. Mods poll their own assets
    // on the URL they built them at (.../buttons/a.png?v=...); a page that cannot read one
    // of them shows nothing at all instead of a missing picture.
    // package:// is served only from the ordinary server's own registration: that is where
    // the pages themselves, and the module files the server declares, live.
    private static CoreWebView2WebResourceResponse Serve(CoreWebView2Environment env, Page p,
        CoreWebView2WebResourceRequest request)
    {
        if (request.Method != "GET" && request.Method != "HEAD")
            return env.CreateWebResourceResponse(null, 405, "Method Not Allowed", "Cache-Control: no-store\r\n");
        // the screen pass's own page: a document with its own script inside, served once and
        // never touched again. It reports "ready" the first time that script has started,
        // which is the first moment a request for the list could succeed at all.
        if (p.IsLayer)
            return env.CreateWebResourceResponse(
                new MemoryStream(Encoding.UTF8.GetBytes(LayerHtml())),
                200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\n");
        if (ChatPageFiles.IsChatHost(request.Uri))
        {
            if (ChatPageFiles.TryGet(request.Uri, out var text, out var contentType))
                return env.CreateWebResourceResponse(
                    new MemoryStream(Encoding.UTF8.GetBytes(text)),
                    200, "OK", "Content-Type: " + contentType + "\r\nCache-Control: no-store\r\n");
            return env.CreateWebResourceResponse(null, 404, "Not Found", "Cache-Control: no-store\r\n");
        }
        var path = PackageFiles.Resolve(p.Root, request.Uri, out var status, out var detail);
        if (path is null)
        {
            var miss = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(detail));
            return env.CreateWebResourceResponse(miss, status,
                status == 404 ? "Not Found" : "Bad Request",
                "Content-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\n");
        }
        try
        {
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return env.CreateWebResourceResponse(stream, 200, "OK",
                "Content-Type: " + MimeTypes.For(path) + "\r\nCache-Control: no-store\r\n");
        }
        catch (IOException)
        {
            return env.CreateWebResourceResponse(null, 404, "Not Found", "Cache-Control: no-store\r\n");
        }
    }

    private void ClosePage(Page p)
    {
        try { p.Cc?.Close(); } catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
        p.Cc = null;
        // the visual lives in this page's own tree for its whole life, and goes with it
        if (p.Visual is not null)
        {
            try { _tree?.RemoveVisual(p.Visual); } catch (COMException) { }
            p.Visual = null;
        }
    }

    // A renderer that died has to take the page with it: one hovering over a dead renderer would
    // silently become the mouse grabber, and nothing looks wrong until the next hover test fails.
    // A crash of the browser process itself is not something this process can go on without.
    private void OnProcessFailed(Page p, string kind, string reason, int exitCode, string? url)
    {
        Step($"page {p.Id}: browser process failed: {kind} ({reason}), exit {exitCode}");
        var message = $"webview2: {kind} (reason {reason}, exit {exitCode}, page {p.Id})";
        if (kind is "BrowserProcessExited" or "RenderProcessExited" or "RenderProcessUnresponsive")
        {
            OverlayTrace.Fatal(message);
            Fail(p, url ?? string.Empty, "the browser process failed: " + kind);
        }
        else OverlayTrace.Error(message);
    }

    private void Fail(Page p, string url, string reason) =>
        Safe(() => LoadFailed?.Invoke(p.Id, url, reason));

    private void OnPage(int id, Action<Page> action, Action? missing = null) => _overlay.Post(() =>
    {
        if (_pages.TryGetValue(id, out var p) && (p.Ready || p.Initializing)) WhenReady(p, action);
        else missing?.Invoke();
    });

    private static void WhenReady(Page p, Action<Page> action)
    {
        if (p.Ready) Safe(() => action(p));
        else if (p.Initializing) p.Pending.Add(action);
    }

    private static void Safe(Action a)
    {
        try { a(); }
        catch (Exception ex) { OverlayTrace.Error("browser host: " + ex.GetType().FullName + ": " + ex.Message); }
    }
    private static void Watch(Task t) => t.ContinueWith(x =>
        OverlayTrace.Error("browser host: " + x.Exception?.GetBaseException().GetType().FullName + ": " +
                    x.Exception?.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);

    /// <summary>Visible means active and actually shown. Rendering holds the window up, so this
    /// also tells the host whether a frame has anything to say.</summary>
    private void ApplyVisible(Page p)
    {
        if (p.Cc is null) return;
        var visible = p.Active && _overlay.Shown;
        Safe(() => p.Cc.IsVisible = visible);
        Step($"page {p.Id}: IsVisible {visible} (active {p.Active}, window shown {_overlay.Shown})");
        // commit it now: a page hidden waits out a whole pass of the sixteen-millisecond
        // frame, long enough for a close to look as if it did nothing
        Commit();
    }

    /// <summary>Two separate failure modes look like the same black screen: a missing visual
    /// leaves the controller drawing nothing anywhere, and a WebView2 that will not take a
    /// synchronous commit raises out of the overlay's frame function and ends it. Both are
    /// caught in one place.</summary>
    private void Commit()
    {
        try { _tree?.Commit(); }
        catch (COMException ex) { Step("commit failed: " + ex.Message); }
    }

    private void OnTick()
    {
        if (_tree is null) return;
        Commit();
        if (_overlay.TraceSink is not null && ++_ticks % 8 == 0)
            foreach (var p in _order.Where(p => p.Cc is not null && p.Ready))
            {
                // what the controller believes about itself, against what the overlay believes
                // about the window: the two of them are where a black page outside the bar
                // hides, so both are written down together
                var cc = p.Cc!;
                var host = $"controller bounds {cc.Bounds}, scale {cc.RasterizationScale}, " +
                           $"IsVisible {cc.IsVisible}, overlay {_overlay.Bounds} shown {_overlay.Shown} " +
                           $"mode {_overlay.Mode}, cursor {p.Cursor:X}";
                _ = Snapshot(p, host);
            }
    }

    private async Task Snapshot(Page p, string host)
    {
        try
        {
            var saw = await p.Cc!.CoreWebView2.ExecuteScriptAsync(
                "[innerWidth,innerHeight,devicePixelRatio,document.visibilityState,document.hasFocus(),document.readyState].join(' ')");
            var line = $"page {p.Id}: {host}; page sees {saw}";
            if (line != _lastSnapshot) { _lastSnapshot = line; Step(line); }
        }
        catch (Exception ex) when (!p.Destroyed) { Step($"page {p.Id}: snapshot failed: {ex.GetType().Name}"); }
    }

    private Page? Top() => _order.LastOrDefault(p => !p.IsLayer && p.Active && p.Ready && p.Cc is not null);

    private void Refresh()
    {
        // initialising counts too: a navigate queued before the controller exists is still one
        // the page is waiting on, and a hide-mode frame in between would discard both queues
        var wanted = _order.Any(p => p.Active && (p.Initializing || p.Cc is not null)
            && (!p.IsLayer || LayerHasItems));
        Step("wanted " + wanted);
        _overlay.SetWanted(wanted);
        UpdateKeyTarget();
    }

    private void UpdateKeyTarget()
    {
        if (!_disposed) _overlay.SetKeyTarget(Top() is not null);
    }

    private void OnKey(KeyInput k)
    {
        if (_disposed || !_ui) return;
        var page = Top();
        if (page is null) return;
        // A composed character arrives as its own thing: the hook reports it as VK_PACKET
        // with the UCS-2 code in the scan field, and keeping the full scancode key event
        // instead would type nothing, since a page cannot turn a scancode back into text.
        if (k.Vk == BrowserKeys.VkPacket)
        {
            Packet(page, k);
            return;
        }
        // remember what is down, by the codes Windows reports, so the focus mark below can
        // tell the page to let go of exactly that and nothing it never heard about
        var key = (k.Vk, k.Scan, k.Extended);
        if (k.Down) _held.Add(key); else _held.Remove(key);
        Send(page, BrowserKeys.Dispatch(k, Layout()),
            $"vk={k.Vk:X2} scan={k.Scan:X2} {(k.Down ? "down" : "up")}{(k.Repeat ? " repeat" : "")} mods={k.Modifiers}");
    }

    /// <summary>The overlay stops passing keys: Windows has removed the hook, or the window
    /// holding the marker is gone, so those up messages will never come. The page is sent
    /// the matching key-up for everything the mark says is down, in which direction the
    /// chord stopped being delivered is already decided by then - what is left down is
    /// what the page still believes is pressed.</summary>
    private void OnKeysReleased()
    {
        var page = Top();
        if (page is null || _held.Count == 0) { _held.Clear(); return; }
        foreach (var (vk, scan, extended) in _held.ToArray())
            Send(page, BrowserKeys.Dispatch(new KeyInput(vk, scan, extended, false, false, 0), Layout()),
                $"vk={vk:X2} released (the hook was removed)");
        _held.Clear();
    }

    // One character, as the completed UCS-2 sequence it was reported with. Surrogates are held
    // apart and paired up here: SendCharInput takes the whole sequence, not one half of it.
    private void Packet(Page p, KeyInput k)
    {
        if (!k.Down) return;
        var code = (char)k.Scan;
        if (char.IsHighSurrogate(code)) { _highSurrogate = code; return; }
        string text;
        if (char.IsLowSurrogate(code))
        {
            if (_highSurrogate == 0) return;   // a low surrogate that started no pair is nothing
            text = new string(new[] { _highSurrogate, code });
        }
        else text = code.ToString();
        _highSurrogate = '\0';
        var packet = JsonSerializer.Serialize(new { text });
        Send(p, packet, $"packet U+{char.ConvertToUtf32(text, 0):X} text", "Input.insertText");
    }

    private nint Layout()
    {
        var window = GetForegroundWindow();
        var thread = window == 0 ? 0 : GetWindowThreadProcessId(window, out _);
        return GetKeyboardLayout(thread);
    }

    private int _keysSent;
    private char _highSurrogate;

    private void Send(Page p, string json, string what, string method = "Input.dispatchKeyEvent")
    {
        var n = ++_keysSent;
        try
        {
            var send = p.Cc!.CoreWebView2.CallDevToolsProtocolMethodAsync(method, json);
            if (n <= 5 || method != "Input.dispatchKeyEvent") Step($"page {p.Id}: key {what} -> {json}");
            // log the outcome: a rejected packet otherwise vanishes into an unobserved task
            _ = send.ContinueWith(t => { if (t.IsFaulted || n <= 5 || n % 100 == 0)
                Step($"page {p.Id}: key #{n} {what}: CDP " + (t.IsFaulted ? "FAILED " + t.Exception!.GetBaseException().Message : "ok")); },
                TaskScheduler.Default);
        }
        catch (Exception ex) { Step($"page {p.Id}: key #{n} {what}: CDP threw {ex.GetType().Name}: {ex.Message}"); }
    }

    private void FocusTop()
    {
        if (!_ui) return;
        if (Top() is not { } p) return;
        // Focus has to leave the overlay window for the page to be able to take it:
        // MoveFocus on its own only moves focus inside whatever window currently has it.
        Safe(() => p.Cc!.MoveFocus(CoreWebView2MoveFocusReason.Programmatic));
        // A page in someone's inactive window believes, once the mouse has been over it,
        // that it is the only window in the world, and HTML5 hover logic stops telling it
        // otherwise. Setting the Emulation.setFocusEmulationEnabled override forces focus
        // reporting on, which is exactly what is wanted because the overlay is a focus
        // holder rather than a real window the pages compete with.
        Safe(() => p.Cc!.CoreWebView2.CallDevToolsProtocolMethodAsync(
            "Emulation.setFocusEmulationEnabled", "{\"enabled\":true}"));
        Step($"page {p.Id}: focus moved to the page (window focus {GetFocus():X}, foreground {GetForegroundWindow():X}, window {_overlay.Handle:X})");
    }

    private void Resize(Page p)
    {
        if (p.Cc is null || !GetClientRect(_overlay.Handle, out var client)) return;
        var dpi = GetDpiForWindow(_overlay.Handle);
        p.Cc.RasterizationScale = dpi == 0 ? 1 : dpi / 96.0;
        p.Cc.Bounds = new Rectangle(0, 0, Math.Max(1, client.Width), Math.Max(1, client.Height));
        Step($"page {p.Id}: bounds {p.Cc.Bounds} scale {p.Cc.RasterizationScale} (window dpi {dpi}, client {client})");
        Commit();
    }

    private void OnBoundsChanged()
    {
        foreach (var p in _order.ToArray()) Safe(() => Resize(p));
    }

    private void OnShownChanged()
    {
        Step("overlay window " + (_overlay.Shown ? "shown" : "hidden"));
        foreach (var p in _order) ApplyVisible(p);
    }

    // A window owns exactly one cursor, so while a page holds the mouse it owns it on the
    // page's behalf: only the last report is stored, and it is this window's business because
    // only the window under the pointer gets WM_SETCURSOR at all.
    private void OnCursorChanged(Page p)
    {
        p.Cursor = p.Cc?.Cursor ?? 0;
        Step($"page {p.Id}: cursor changed {p.Cursor:X}");
        if (_ui && ReferenceEquals(Top(), p) && GetCursorPos(out var pt) &&
            WindowFromPoint(pt) == _overlay.Handle)
            SetCursor(p.Cursor);
    }

    private (bool Handled, nint Result) OnWindowMessage(uint msg, nint wParam, nint lParam)
    {
        if (_overlay.Mode != OverlayMode.Ui || Top() is not { } page) return (false, 0);
        switch (msg)
        {
            case WM_SETFOCUS:
                Safe(() => page.Cc!.MoveFocus(CoreWebView2MoveFocusReason.Programmatic));
                return (false, 0);
            case WM_SETCURSOR when (uint)(lParam.ToInt64() & 0xFFFF) == HTCLIENT && page.Cursor != 0:
                // WM_SETCURSOR runs DefWindowProc while it still has the cursor the window
                // class registered (null), and the hit test asks after that, so processing
                // it is the only way to make a window set a cursor of its own at all
                SetCursor(page.Cursor);
                return (true, 1);
            case >= WM_MOUSEFIRST and <= WM_XBUTTONDBLCLK:
            case WM_MOUSEWHEEL or WM_MOUSEHWHEEL or WM_MOUSELEAVE:
                Mouse(page, msg, wParam, lParam);
                return (true, 0);
            default:
                return (false, 0);
        }
    }

    private void Mouse(Page p, uint msg, nint wParam, nint lParam)
    {
        var at = new Win32.Point { X = (short)(lParam.ToInt64() & 0xFFFF), Y = (short)((lParam.ToInt64() >> 16) & 0xFFFF) };
        uint data = 0;
        // Wheel messages carry screen coordinates, while SendMouseInput wants client ones
        // like every other mouse message already has; the X buttons say which one in data.
        switch (msg)
        {
            case WM_MOUSEWHEEL or WM_MOUSEHWHEEL:
                ScreenToClient(_overlay.Handle, ref at);
                data = (uint)(short)((wParam.ToInt64() >> 16) & 0xFFFF);
                break;
            case WM_XBUTTONDOWN or WM_XBUTTONUP or WM_XBUTTONDBLCLK:
                data = (uint)((wParam.ToInt64() >> 16) & 0xFFFF);
                break;
        }

        // WM_MOUSELEAVE has to be requested through TrackMouseEvent, and is reposted each
        // time a move happens after the window has been left, so HTML5 hover states clear.
        if (msg == WM_MOUSEMOVE && !_tracking)
        {
            var track = new TrackMouseEventArgs { Size = (uint)Marshal.SizeOf<TrackMouseEventArgs>(),
                Flags = TME_LEAVE, Hwnd = _overlay.Handle };
            _tracking = TrackMouseEvent(ref track);
        }
        if (msg == WM_MOUSELEAVE) _tracking = false;

        if (msg is WM_LBUTTONDOWN or WM_RBUTTONDOWN or WM_MBUTTONDOWN or WM_XBUTTONDOWN)
        {
            // LeftButtonDown on MoveFocus only covers the page's own chrome controls, not
            // its web content, so a page click would not focus anything without this too.
            Step($"page {p.Id}: mouse down at {at.X},{at.Y} (foreground {GetForegroundWindow():X}, window {_overlay.Handle:X})");
            SetCapture(_overlay.Handle);
            Safe(() => p.Cc!.MoveFocus(CoreWebView2MoveFocusReason.Programmatic));
        }
        else if (msg is WM_LBUTTONUP or WM_RBUTTONUP or WM_MBUTTONUP or WM_XBUTTONUP)
        {
            // Capture stays with the page while a button is still down, so a drag outside
            // the window still reports to that page.
            var anyDown = (wParam.ToInt64() & (MK_LBUTTON | MK_RBUTTON | MK_MBUTTON | MK_XBUTTON1 | MK_XBUTTON2)) != 0;
            if (!anyDown) ReleaseCapture();
        }
        Safe(() => p.Cc!.SendMouseInput((CoreWebView2MouseEventKind)(int)msg,
            (CoreWebView2MouseEventVirtualKeys)(wParam.ToInt64() & 0xFFFF), data, new System.Drawing.Point(at.X, at.Y)));
    }

    // ------------------------------------------------------------------ world layer ---

    private string? _camera;         // both JSON, written by a relay and read by the page
    private string _world = "[]";    //   pump; the lock is what keeps them coherent
    private string _screen = "[]";
    private readonly object _layerGate = new();
    private bool _flushPosted;
    private int _worldCount, _screenCount;
    private const int MaxLayerJson = 4194304;

    // Where the page came from. It is not a web site; package:// is the only network a
    // page has, and that host is its own registration, so the normal list cannot reach it.
    internal const int LayerId = -1;
    private const string LayerUrl = "package://meldedor-layer/index.html";
    private Page? _layer;               // created when something is first asked to draw
    private bool _layerWanted;          // last value given to SetWanted for this reason
    private string? _sentCamera, _sentWorld, _sentScreen;   // what the fixed page was last sent
    private static string? s_html;

    /// <summary>The 2D page's own document, embedded in the assembly. Read once; this text
    /// never varies, since everything that does is a message after it.</summary>
    private static string LayerHtml()
    {
        if (s_html is not null) return s_html;
        using var stream = typeof(BrowserHost).Assembly.GetManifestResourceStream("MeldeDor.Overlay.WorldLayerPage.html")
            ?? throw new InvalidOperationException("the world layer page is not embedded");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return s_html = reader.ReadToEnd();
    }

    /// <summary>The player's render camera, as the client reads it from the game:
    /// position in metres, the three angles in degrees, and the proportions the picture is
    /// projected with.</summary>
    public void SetCamera(float x, float y, float z, float pitch, float roll, float yaw,
        float fovDeg, float aspect)
    {
        if (!AllFinite(x, y, z, pitch, roll, yaw, fovDeg, aspect) || aspect <= 0) return;
        var json = string.Create(CultureInfo.InvariantCulture, $"{{x:{x:R},y:{y:R},z:{z:R}," +
            $"pitch:{pitch:R},roll:{roll:R},yaw:{yaw:R},fov:{fovDeg:R},aspect:{aspect:R}}}");
        lock (_layerGate) { if (json == _camera) return; _camera = json; }
        PostFlush();
    }

    /// <summary>The JSON the server's world-item report gave, exactly as it arrived: an array of
    /// its own <c>WorldItem</c> objects. It is forwarded, not interpreted; a string that is not an
    /// array of at most <c>MaxLayerJson</c> characters is dropped before it can reach the page
    /// at all.</summary>
    public void SetWorld(string itemsJson)
    {
        if (!CheckItems(itemsJson, out var count)) return;
        lock (_layerGate) { if (itemsJson == _world) return; _world = itemsJson; _worldCount = count; }
        PostFlush();
    }

    /// <summary>Same, for the server's two-dimensional items.</summary>
    public void SetScreen(string itemsJson)
    {
        if (!CheckItems(itemsJson, out var count)) return;
        lock (_layerGate) { if (itemsJson == _screen) return; _screen = itemsJson; _screenCount = count; }
        PostFlush();
    }

    internal void LayerEval(string js) => _overlay.Post(() =>
    {
        EnsureLayer();
        if (_layer is not null)
            WhenReady(_layer, p => Watch(p.Cc!.CoreWebView2.ExecuteScriptAsync(js)));
    });

    internal event Action<string>? LayerReport;

    private bool LayerHasItems => _worldCount + _screenCount > 0;

    private static bool AllFinite(params float[] v) => v.All(float.IsFinite);

    // The input is parsed before it is trusted: an array, of a size a frame's drawing could
    // contain and no more.
    private static bool CheckItems(string json, out int count)
    {
        count = 0;
        if (json is null || json.Length > MaxLayerJson) return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return false;
            count = doc.RootElement.GetArrayLength();
            return true;
        }
        catch (JsonException) { return false; }
    }

    // Everything sent in one frame's passage of time is one message: the relays of a frame
    // can arrive as many times over, and each of them must not cross into the overlay thread
    // and the page on its own.
    private void PostFlush()
    {
        lock (_layerGate)
        {
            if (_flushPosted || _disposed) return;
            _flushPosted = true;
        }
        _overlay.Post(FlushLayer);
    }

    private void EnsureLayer()
    {
        if (_layer is not null || _disposed) return;
        _layer = new Page(LayerId, null) { IsLayer = true, Url = LayerUrl };
        _pages[LayerId] = _layer;
        _order.Insert(0, _layer);
        _sentCamera = _sentWorld = _sentScreen = null;
        InitPage(_layer, LayerUrl);
    }

    private void LayerPageUp()
    {
        _overlay.Post(() =>
        {
            // only what it could have been built with; a stale note lingers until the next one
            _sentCamera = _sentWorld = _sentScreen = null;
            FlushLayer();
        });
    }

    private void FlushLayer()
    {
        string? camera;
        string world, screen;
        bool hasItems;
        lock (_layerGate)
        {
            _flushPosted = false;
            camera = _camera; world = _world; screen = _screen; hasItems = LayerHasItems;
        }
        if (_disposed) return;
        // with nothing to draw there is no renderer at all: making one for nothing would serve
        // the page and show it before the server has said there is anything to say
        if (_layer is null && !hasItems) return;
        EnsureLayer();
        var page = _layer;
        if (page is null) return;
        if (hasItems != _layerWanted)
        {
            _layerWanted = hasItems;
            Refresh();
        }
        // Only what the page has not been given yet is sent.
        var c = camera != _sentCamera ? camera : null;
        var w = world != _sentWorld ? world : null;
        var s = screen != _sentScreen ? screen : null;
        if (c is null && w is null && s is null) return;
        _sentCamera = camera; _sentWorld = world; _sentScreen = screen;
        if (w is not null || s is not null)
            Step($"layer: set camera {c is not null}, world {(w is not null ? _worldCount : -1)} items, " +
                 $"screen {(s is not null ? _screenCount : -1)} items (page ready {page.Ready})");
        var script = $"MeldeDorLayer.set({c ?? "null"},{w ?? "null"},{s ?? "null"})";
        WhenReady(page, p => Watch(p.Cc!.CoreWebView2.ExecuteScriptAsync(script)));
    }

    private readonly HashSet<(uint Vk, uint Scan, bool Extended)> _held = new();

    // Everything WebView2 echoes back from the environment variables was set by this process
    // earlier in its life, not by the player. Left in place they change what the browsers under
    // *other* overlays get launched with and where their data goes, and nothing about this
    // process would ever explain where that came from.
    // Clearing them does not weaken this file's own control of what the pages see: the location
    // is set explicitly, and arguments only ever appear through CoreWebView2EnvironmentOptions.
    private static readonly string[] EnvironmentOverrides =
    {
        "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER",
        "WEBVIEW2_USER_DATA_FOLDER", "WEBVIEW2_RELEASE_CHANNEL_PREFERENCE",
        "WEBVIEW2_CHANNEL_SEARCH_KIND", "WEBVIEW2_PIPE_FOR_SCRIPT_DEBUGGER",
        "WEBVIEW2_WAIT_FOR_SCRIPT_DEBUGGER",
    };

    // Page state is owned by the overlay thread: every write to it, and every Post that reads it
    // for hit testing or tick work, happens there. Initialising is set there only until the page
    // has a controller; Ready is set there only once it is usable. Reading these from another
    // thread only decides whether more work gets queued, which that thread never does.
    private sealed class Page(int id, string? root)
    {
        public int Id { get; } = id;
        /// <summary>The folder this page's packages are served from; fixed when it is created,
        /// so it is never written and never read off the overlay thread.</summary>
        public string? Root { get; } = root;
        public bool Active { get; set; } = true;
        public bool IsLayer { get; init; }
        public bool Destroyed { get; set; }
        public bool Initializing { get; set; }
        public bool Ready { get; set; }
        public string Url { get; set; } = "";
        /// <summary>The address the page is held to, set when it asks for one and checked
        /// when its document commits.</summary>
        public BridgeGate Gate { get; } = new();
        public int DocumentStatus { get; set; }
        public CoreWebView2CompositionController? Cc { get; set; }
        public IDCompositionVisual? Visual { get; set; }
        public nint Cursor { get; set; }
        public List<Action<Page>> Pending { get; } = new();
    }
}
