using System;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using MeldeDor.Overlay;

namespace MeldeDor.Client;

//The client side of the browser overlay. The scripts' pages, world items, screen items and cursor
//become calls on the backend's host and world layer; the host's events come back to the scripts on
//the core's thread. The backend is made on first use, behind its own filtering proxy, and follows
//the game's window.
//
//Script -> core: {t:"browser", op:"create"|"navigate", id, url} | {op:"destroy", id}
//  | {op:"reload", id, ignoreCache} | {op:"execute", id, code} | {op:"call", id, name, args:"[...]"}
//  | {op:"active", id, active}
//Core -> script: {t:"browser", ev:"trigger", id, name, args:"[...]"} | {ev:"domReady", id}
//  | {ev:"loadFailed", id, url, reason}
internal sealed class Browsers : IDisposable
{
    private const ulong FindWindowEveryMs = 1000;

    private readonly Func<string, BrowserBackend>? _factory;
    private readonly string _profile;
    private readonly Action<object> _toScripts;
    private readonly Action<string> _log;
    private readonly Func<uint, nint>? _findGameWindow;
    private readonly string _host;
    private readonly bool _serverOnly;

    //Host events arrive on the overlay's thread and wait here for Pump
    private readonly ConcurrentQueue<object> _events = new();
    private readonly HashSet<int> _pages = new();
    private BrowserBackend? _backend;
    private LocalFilterProxy? _proxy;
    private string? _root;
    private bool _failed, _cursor;
    private uint _targetPid;
    private nint _target;
    private ulong _lastFind;

    public Browsers(Func<string, BrowserBackend>? factory, string? scriptsDir, string profileDir,
        Action<object> toScripts, Action<string> log, Func<uint, nint>? findGameWindow, string host, bool serverOnly)
    {
        _factory = factory;
        _root = scriptsDir;
        _profile = profileDir;
        _toScripts = toScripts;
        _log = log;
        _findGameWindow = findGameWindow;
        _host = host;
        _serverOnly = serverOnly;
    }

    //The folder package:// pages are served from: the scripts' folder, or the downloaded resources
    public string? PackageRoot
    {
        get => _root;
        set
        {
            _root = value;
            if (value is not null)
            {
                _backend?.Host.SetPackageRoot(value);
            }
        }
    }

    public void OnMessage(JsonObject m)
    {
        var id = (int?)m["id"] ?? 0;
        var url = (string?)m["url"] ?? string.Empty;
        var op = (string?)m["op"];
        if (op == "create")
        {
            if (Backend() is not { } created)
            {
                _toScripts(new { t = "browser", ev = "loadFailed", id, url, reason = "no browser on this machine" });
                return;
            }

            _pages.Add(id);
            created.Host.Create(id, url);
            return;
        }

        if (_backend is not { } b || !_pages.Contains(id))
        {
            return;
        }

        switch (op)
        {
            case "destroy":
                _pages.Remove(id);
                b.Host.Destroy(id);
                break;
            case "navigate":
                b.Host.Navigate(id, url);
                break;
            case "reload":
                b.Host.Reload(id, (bool?)m["ignoreCache"] == true);
                break;
            case "execute":
                b.Host.Execute(id, (string?)m["code"] ?? string.Empty);
                break;
            case "call":
                b.Host.Call(id, (string?)m["name"] ?? string.Empty, (string?)m["args"] ?? "[]");
                break;
            case "active":
                b.Host.SetActive(id, (bool?)m["active"] == true);
                break;
        }
    }

    //Items made into a backend only once there are some
    public void OnWorldItems(string itemsJson) => Layer(itemsJson)?.SetWorld(itemsJson);

    public void OnScreen(string itemsJson) => Layer(itemsJson)?.SetScreen(itemsJson);

    public void SetCamera(float x, float y, float z, float pitch, float roll, float yaw, float fovDeg, float aspect) =>
        _backend?.World?.SetCamera(x, y, z, pitch, roll, yaw, fovDeg, aspect);

    //The overlay takes the mouse and keys while a script shows the cursor
    public void SetCursor(bool visible)
    {
        _cursor = visible;
        _backend?.Host.SetInput(visible);
    }

    //A new executor may be a new game window: found again on the next Pump
    public void ExecutorChanged()
    {
        _targetPid = 0;
        _target = 0;
    }

    //The host's events to the scripts, and the overlay onto the game's window
    public void Pump(ulong now, uint executorPid)
    {
        while (_events.TryDequeue(out var e))
        {
            _toScripts(e);
        }

        if (_backend is null || _findGameWindow is null)
        {
            return;
        }

        if (executorPid != _targetPid)
        {
            _targetPid = executorPid;
            _lastFind = 0;
            if (_target != 0)
            {
                _target = 0;
                _backend.SetTarget(0);
            }
        }

        if (_target != 0 || executorPid == 0 || now - _lastFind < FindWindowEveryMs)
        {
            return;
        }

        _lastFind = now;
        _target = _findGameWindow(executorPid);
        if (_target != 0)
        {
            _log($"browsers: over the game's window {_target:X} (pid {executorPid})");
            _backend.SetTarget(_target);
        }
    }

    //The scripts' pages and items gone, the cursor back to the game; the backend stays
    public void Reset()
    {
        _events.Clear();
        _cursor = false;
        if (_backend is { } b)
        {
            foreach (var id in _pages)
            {
                b.Host.Destroy(id);
            }

            b.World?.SetWorld("[]");
            b.World?.SetScreen("[]");
            b.Host.SetInput(false);
        }

        _pages.Clear();
    }

    private IWorldLayer? Layer(string itemsJson) =>
        _backend is null && itemsJson == "[]" ? null : Backend()?.World;

    private BrowserBackend? Backend()
    {
        if (_backend is not null || _factory is null || _failed)
        {
            return _backend;
        }

        BrowserBackend? backend = null;
        try
        {
            backend = _factory(_profile);
            var host = backend.Host;

            //Everything a page asks of the network passes the proxy; the server is reached on any port
            _proxy ??= new LocalFilterProxy(text => _log("browser proxy: " + text))
            {
                AnyPortHost = _host,
                AllowedHosts = _serverOnly ? [_host] : null,
            };
            host.SetProxy(_proxy.Port, _proxy.Realm, _proxy.Secret);
            if (_serverOnly)
            {
                host.SetAllowedHosts([_host]);
            }

            if (_root is not null)
            {
                host.SetPackageRoot(_root);
            }

            host.Trigger += (id, name, args) => _events.Enqueue(new { t = "browser", ev = "trigger", id, name, args });
            host.DomReady += id => _events.Enqueue(new { t = "browser", ev = "domReady", id });
            host.LoadFailed += (id, url, reason) => _events.Enqueue(new { t = "browser", ev = "loadFailed", id, url, reason });
            host.Log += text => _log("browser: " + text);
            host.SetInput(_cursor);
            _backend = backend;
        }
        catch (Exception e)
        {
            //One try: a machine without a working browser keeps running without pages
            _failed = true;
            backend?.Dispose();
            _log($"browsers: cannot start ({e.GetType().Name}: {e.Message})");
        }

        return _backend;
    }

    public void Dispose()
    {
        _backend?.Dispose();
        _proxy?.Dispose();
    }
}
