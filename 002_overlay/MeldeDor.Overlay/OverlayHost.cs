using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeDor.Overlay;

/// The borderless window that draws over the game.  It lives on its own
/// thread with its own message loop, so a game that stops answering cannot
/// take it down.
///
/// Everything here runs on that one thread: the body that makes the window,
/// the system calls that move it, and the core process's calls into it.  Calls
/// arrive through a posted queue.  Before it creates anything, the thread
/// switches to the desktop it was given, if any.
public sealed class OverlayHost : IDisposable
{
    /// How often the window checks where the game is.  Move-follow also comes
    /// from the game's own events; this is the floor under it.
    public const uint FollowMs = 250;

    private const string ClassName = "MeldeDorOverlay";

    /// The window message that tells the overlay's thread to run its queue.
    private const uint WM_WORK = Win32.WM_APP;

    private readonly Thread _thread;
    private readonly IntPtr _desktop;
    private readonly Func<IntPtr> _foreground;
    private Win32.WndProc? _proc;
    private Win32.WinEventProc? _onEvent;
    private nint _hookForeground;
    private nint _hookLocation;
    private nint _hookReorder;
    private uint _threadId;
    private nint _target;
    private bool _wanted;
    private OverlayMode _mode;
    private Exception? _failed;
    private (int, int) _size;
    private readonly Action<string>? _trace;
    private long _lastTick;
    private int _ticks;
    private readonly KeyboardHook _keys;
    private volatile bool _keyTarget;
    private volatile bool _gameFront;
    private nint _lastAfter;
    private readonly ManualResetEventSlim _ready = new();
    private readonly ConcurrentQueue<Action> _work = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private string _lastState = "";
    private string _lastProbe = "";

    /// How long a call through Invoke waits for the overlay's thread.
    public int InvokeTimeoutMs { get; set; } = 10000;

    public OverlayHost(IntPtr desktop = default, Func<IntPtr>? foreground = null, Action<string>? trace = null)
    {
        _trace = trace ?? OverlayTrace.Default;
        _desktop = desktop;
        _foreground = foreground ?? Win32.GetForegroundWindow;
        _keys = new KeyboardHook(_trace is null ? null : t => { Trace(t); },
                                 Post,
                                 k => { KeyEvent?.Invoke(k); },
                                 () => { KeysReleased?.Invoke(); });
        _thread = new Thread(Run) { IsBackground = true, Name = "meldedor-overlay" };
        // The window's thread is STA unless it runs on a desktop of its own.
        if (desktop == 0) _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        _ready.Wait();
        if (_failed is not null)
            throw new InvalidOperationException("the overlay window could not be made", _failed);
    }

    public IntPtr Handle { get; private set; }

    /// Whether the window is shown right now — it is hidden whenever the game
    /// is not visible, minimized or cloaked.
    public bool Shown { get; private set; }

    /// Where the window is, in screen pixels.
    public Rect Bounds { get; private set; }

    public OverlayMode Mode => _mode;

    /// The sink the overlay writes its diagnostics to, or null when tracing is
    /// off.  The keyboard hook writes to the same one.
    public Action<string>? TraceSink => _trace;

    /// Whether the keyboard hook is installed right now — only while Ui mode is
    /// up, the overlay on screen and a page there to take it (KeyboardHook).
    public bool KeyboardHookInstalled => _keys.Installed;

    /// Keys taken by the low-level hook since it was installed.
    public long KeysForwarded => _keys.Forwarded;

    /// A key the low-level hook took, delivered on the overlay's thread.
    public event Action<KeyInput>? KeyEvent;

    /// The keyboard hook let go of the keys it held.
    public event Action? KeysReleased;

    /// Whether there is a page that could take the keyboard at all.  When there
    /// is not, the keyboard goes where it goes for any window on the machine and
    /// the overlay is out of it entirely.
    public void SetKeyTarget(bool available)
    {
        Post(() =>
        {
            _keyTarget = available;
            SyncKeyboard();
        });
    }

    /// Has the overlay's thread type a key through the keyboard hook, and
    /// waits for the answer.
    public bool SimulateKey(uint vk, uint scan, uint flags, bool down) => Invoke(() => _keys.Simulate(vk, scan, flags, down));

    /// Fires on the overlay's own thread once a FollowMs, after the position
    /// check.
    public event Action? Tick;

    private void Trace(string text) => _trace?.Invoke("overlay: " + text);

    /// Fires on the overlay's thread when its size changes.
    public event Action? BoundsChanged;

    /// Fires on the overlay's thread when a job posted with Post threw.  The job
    /// ran while nobody was waiting for it, so this is the only place the
    /// exception is seen.
    public event Action<Exception>? WorkFailed;

    /// Fires on the overlay's thread when Shown changes — the window is shown
    /// and hidden quietly (move-follow, mode), so a client that needs to know has
    /// to be told.
    public event Action? ShownChanged;

    /// Sees every message to the window first; when it says it handled one,
    /// its result is the answer.
    public Func<uint, nint, nint, (bool, nint)>? MessageHook { get; set; }

    public bool IsSta => _thread.GetApartmentState() == ApartmentState.STA;

    /// The game window to follow.
    public void SetTarget(nint hwnd)
    {
        Post(() =>
        {
            bool alive = hwnd != 0 && Win32.IsWindow(hwnd);
            Trace($"target {OverlayTrace.Describe(hwnd)} dpi={(alive ? Win32.GetDpiForWindow(hwnd) : 0)} " +
                  $"awareness={(alive ? Win32.Awareness(Win32.GetWindowDpiAwarenessContext(hwnd)) : "-")}");
            _target = hwnd;
            Hook();
            Update();
        });
    }

    /// Whether anything wants the overlay on screen.
    public void SetWanted(bool wanted)
    {
        Post(() =>
        {
            Trace("wanted " + wanted);
            _wanted = wanted;
            Update();
        });
    }

    /// Switches between the click-through overlay and the one that takes the
    /// mouse.  Either way the window is never activated.
    public void SetMode(OverlayMode mode)
    {
        Post(() =>
        {
            _mode = mode;
            long ex = Win32.GetWindowLongPtr(Handle, Win32.GWL_EXSTYLE);
            ex = mode == OverlayMode.Game
                ? ex | Win32.WS_EX_NOACTIVATE | Win32.WS_EX_TRANSPARENT
                : ex & ~Win32.WS_EX_TRANSPARENT | Win32.WS_EX_NOACTIVATE;
            Win32.SetWindowLongPtr(Handle, Win32.GWL_EXSTYLE, (nint)ex);
            Win32.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE | Win32.SWP_FRAMECHANGED);
            Update();
            SyncKeyboard();
            Trace($"mode {mode}: ex={Win32.GetWindowLongPtr(Handle, Win32.GWL_EXSTYLE).ToInt64():X}, no activation, " +
                  $"foreground now {OverlayTrace.Describe(_foreground())}, keyboard hook {(_keys.Installed ? "on" : "off")}");
        });
    }

    /// Runs f on the overlay's thread and waits for its result, at most
    /// InvokeTimeoutMs.
    public T Invoke<T>(Func<T> f)
    {
        if (_threadId == 0) throw new ObjectDisposedException(nameof(OverlayHost));
        if (Environment.CurrentManagedThreadId == _thread.ManagedThreadId) return f();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try { done.SetResult(f()); }
            catch (Exception e) { done.SetException(e); }
        });
        if (!Task.WhenAny(done.Task).Wait(InvokeTimeoutMs))
        {
            Trace($"Invoke gave up after {InvokeTimeoutMs} ms: the overlay's thread does not answer");
            OverlayTrace.Error($"the overlay's thread did not answer in {InvokeTimeoutMs} ms");
            throw new TimeoutException($"the overlay's thread did not answer in {InvokeTimeoutMs} ms");
        }
        return done.Task.GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        if (_threadId == 0) return;
        Win32.PostThreadMessageW(_threadId, Win32.WM_QUIT, 0, 0);
        _thread.Join(5000);
        _threadId = 0;
        _keys.Dispose();
    }

    /// Queues a job for the overlay's thread and does not wait for it.
    public void Post(Action job)
    {
        _work.Enqueue(job);
        if (Handle == 0 || !Win32.PostMessageW(Handle, WM_WORK, 0, 0))
            Win32.PostThreadMessageW(_threadId, WM_WORK, 0, 0);
    }

    private void Run()
    {
        try
        {
            if (_desktop != 0 && !Win32.SetThreadDesktop(_desktop))
                throw new InvalidOperationException("SetThreadDesktop failed");
            _threadId = Win32.GetCurrentThreadId();
            _proc = WndProc;
            var wc = new Win32.WndClassEx
            {
                Size = (uint)Marshal.SizeOf<Win32.WndClassEx>(),
                WndProc = Marshal.GetFunctionPointerForDelegate(_proc),
                Instance = Win32.GetModuleHandleW(null),
                ClassName = ClassName + _threadId,
            };
            if (Win32.RegisterClassExW(ref wc) == 0)
                throw new InvalidOperationException($"RegisterClassEx failed ({Marshal.GetLastWin32Error()})");
            const uint exStyle = Win32.WS_EX_NOACTIVATE | Win32.WS_EX_NOREDIRECTIONBITMAP | Win32.WS_EX_TOOLWINDOW | Win32.WS_EX_TRANSPARENT;
            Handle = Win32.CreateWindowExW(exStyle, wc.ClassName, "MeldeDor overlay", Win32.WS_POPUP,
                0, 0, 1, 1, 0, 0, wc.Instance, 0);
            if (Handle == 0)
                throw new InvalidOperationException($"CreateWindowEx failed ({Marshal.GetLastWin32Error()})");
            SynchronizationContext.SetSynchronizationContext(new Context(this));
            Win32.SetTimer(Handle, 1, FollowMs, 0);
            Trace($"window created: {OverlayTrace.Describe(Handle)}, thread {Win32.Awareness(Win32.GetThreadDpiAwarenessContext())}," +
                  $" dpi {Win32.GetDpiForWindow(Handle)}, system dpi {Win32.GetDpiForSystem()}");
        }
        catch (Exception e)
        {
            _failed = e;
            _ready.Set();
            return;
        }
        _ready.Set();

        while (Win32.GetMessageW(out Win32.Msg msg, 0, 0, 0) > 0)
        {
            if (msg.Message == WM_WORK && msg.Hwnd == 0)
                Drain();
            else
            {
                Win32.TranslateMessage(ref msg);
                Win32.DispatchMessageW(ref msg);
            }
        }
        _keys.Remove("the overlay's thread ends");
        Unhook();
        Win32.DestroyWindow(Handle);
    }

    /// Runs every queued job; a job that throws goes to WorkFailed.
    private void Drain()
    {
        _keys.Beat();
        while (_work.TryDequeue(out Action? job))
        {
            long start = _clock.ElapsedMilliseconds;
            try
            {
                job();
                if (_clock.ElapsedMilliseconds - start > 100)
                    Trace($"a job took {_clock.ElapsedMilliseconds - start} ms on the overlay's thread");
            }
            catch (Exception e)
            {
                WorkFailed?.Invoke(e);
            }
        }
    }

    private nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        if (MessageHook is { } hook)
        {
            var (handled, result) = hook(msg, wParam, lParam);
            if (handled) return result;
        }
        switch (msg)
        {
            case WM_WORK:
                Drain();
                return 0;
            case Win32.WM_TIMER:
                OnTimer();
                return 0;
            case Win32.WM_MOUSEACTIVATE:
                return Win32.MA_NOACTIVATE;
            case Win32.WM_NCHITTEST when _mode == OverlayMode.Game:
                return Win32.HTTRANSPARENT;
        }
        return Win32.DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    /// Listens for the foreground changing, for windows reordering, and for the
    /// game's own windows moving.
    private void Hook()
    {
        Unhook();
        if (_target == 0) return;
        _onEvent ??= (_, ev, hwnd, _, _, _, _) =>
        {
            if (ev == Win32.EVENT_OBJECT_REORDER)
            {
                if (Shown && Win32.GetWindow(_target, Win32.GW_HWNDPREV) != Handle)
                    Update();
            }
            else if (ev == Win32.EVENT_SYSTEM_FOREGROUND || hwnd == _target)
                Update();
        };
        Win32.GetWindowThreadProcessId(_target, out uint pid);
        _hookForeground = Win32.SetWinEventHook(Win32.EVENT_SYSTEM_FOREGROUND, Win32.EVENT_SYSTEM_FOREGROUND, 0, _onEvent, 0, 0, 0);
        _hookReorder = Win32.SetWinEventHook(Win32.EVENT_OBJECT_REORDER, Win32.EVENT_OBJECT_REORDER, 0, _onEvent, 0, 0, 0);
        _hookLocation = Win32.SetWinEventHook(Win32.EVENT_OBJECT_LOCATIONCHANGE, Win32.EVENT_OBJECT_LOCATIONCHANGE, 0, _onEvent, pid, 0, 0);
    }

    private void Unhook()
    {
        foreach (nint h in new[] { _hookForeground, _hookLocation, _hookReorder })
            if (h != 0) Win32.UnhookWinEvent(h);
        _hookForeground = _hookLocation = _hookReorder = 0;
    }

    private void OnTimer()
    {
        long now = _clock.ElapsedMilliseconds;
        if (_lastTick != 0 && now - _lastTick > 1000)
            Trace($"the overlay's thread was late: {now - _lastTick} ms between timer ticks");
        _lastTick = now;
        _keys.Beat();
        Update();

        // Every eighth tick, what covers the overlay at two points on screen.
        if (_trace is not null && ++_ticks % 8 == 0 && Shown)
        {
            Rect b = Bounds;
            string probe = OverlayTrace.Probe(Handle, b.Left + b.Width / 10 + 100, b.Top + b.Height / 10 + 60) + "; " +
                           OverlayTrace.Probe(Handle, b.Left + b.Width / 2, b.Top + b.Height / 2);
            if (probe != _lastProbe)
            {
                _lastProbe = probe;
                Trace("screen " + probe);
            }
        }
        Tick?.Invoke();
    }

    /// The window the overlay goes behind so that it sits just above the game:
    /// the one above the game, skipping the overlay itself, or the top of the
    /// game's band when there is none.
    private nint AboveGame()
    {
        bool topmost = (Win32.GetWindowLongPtr(_target, Win32.GWL_EXSTYLE).ToInt64() & Win32.WS_EX_TOPMOST) != 0;
        nint above = Win32.GetWindow(_target, Win32.GW_HWNDPREV);
        for (int i = 0; above == Handle && i < 4; i++)
            above = Win32.GetWindow(above, Win32.GW_HWNDPREV);
        if (above == 0)
            return topmost ? Win32.HWND_TOPMOST : Win32.HWND_TOP;
        return above;
    }

    /// Whether the keyboard should go with the overlay for now: Ui mode, the
    /// overlay on screen, a page to take it, the game in front.
    private void SyncKeyboard()
    {
        bool want = _mode == OverlayMode.Ui && Shown && _keyTarget && _gameFront;
        if (want && !_keys.Installed)
            _keys.Install("Ui mode, overlay shown");
        else if (!want)
            _keys.Remove(_mode != OverlayMode.Ui ? "Ui mode off"
                : !Shown ? "overlay hidden"
                : !_gameFront ? "game not in front" : "no page takes keys");
    }

    /// Lays the window over the game's client area, or hides it, and says why.
    private void Update()
    {
        bool show = false;
        string why = "no target";
        nint fg = 0;
        if (_target != 0 && Win32.IsWindow(_target) &&
            Win32.GetClientRect(_target, out Rect c))
        {
            var origin = new Win32.Point();
            Win32.ClientToScreen(_target, ref origin);
            Bounds = new Rect(origin.X, origin.Y, origin.X + c.Width, origin.Y + c.Height);

            // Whether the game is the foremost app: its own window, this
            // overlay, or a window it owns.
            fg = _foreground();
            _gameFront = fg == _target || fg == Handle || (fg != 0 && Win32.GetAncestor(fg, Win32.GA_ROOTOWNER) == _target);
            bool visible = Win32.IsWindowVisible(_target);
            bool iconic = Win32.IsIconic(_target);
            bool cloaked = Win32.DwmGetWindowAttribute(_target, Win32.DWMWA_CLOAKED, out int cloak, sizeof(int)) == 0 && cloak != 0;
            bool onScreen = visible && !iconic && !cloaked;
            show = _wanted && onScreen && c.Width > 0 && c.Height > 0;
            why = show ? "ok" : !_wanted ? "nothing wanted" : !visible ? "game hidden"
                : iconic ? "game minimized" : cloaked ? "game cloaked"
                : "empty client area";
        }
        else if (_target != 0)
        {
            _gameFront = false;
            why = "game gone";
        }

        if (show)
        {
            Rect b = Bounds;
            // The window goes just above the game, not topmost: a topmost
            // overlay would cover the game's own dialogs and other windows.
            nint after = AboveGame();
            bool ok = Win32.SetWindowPos(Handle, after, b.Left, b.Top, b.Width, b.Height,
                Win32.SWP_NOACTIVATE | (Shown ? 0 : Win32.SWP_SHOWWINDOW));
            if (after != _lastAfter)
            {
                _lastAfter = after;
                Trace("z-order: just above the game, behind " + (after == Win32.HWND_TOP ? "nothing" : after == Win32.HWND_TOPMOST ? "(game is topmost)" : OverlayTrace.Describe(after)));
            }
            if (_size != (b.Width, b.Height))
            {
                _size = (b.Width, b.Height);
                Trace($"size {b.Width}x{b.Height} (SetWindowPos {ok})");
                BoundsChanged?.Invoke();
            }
        }
        else if (Shown)
            Win32.ShowWindow(Handle, Win32.SW_HIDE);

        bool wasShown = Shown;
        Shown = show;
        SyncKeyboard();

        // Every change of what we know travels to the trace: the numbers that
        // decide what the user sees.  One line per change, not per tick.
        if (_trace is not null)
        {
            Win32.GetWindowRect(Handle, out Rect wr);
            string state = $"shown={show} why={why} bounds={Bounds} window={wr} mode={_mode} " +
                $"foreground=[{OverlayTrace.Describe(fg)}]";
            if (state != _lastState)
            {
                _lastState = state;
                Trace(state);
            }
        }
        if (wasShown != Shown) ShownChanged?.Invoke();
    }

    /// The overlay thread's synchronization context: continuations awaited on
    /// this thread also resume here.
    private sealed class Context : SynchronizationContext
    {
        private readonly OverlayHost host;
        public Context(OverlayHost host) => this.host = host;
        public override void Post(SendOrPostCallback d, object? state) => host.Post(() => d(state));
        public override void Send(SendOrPostCallback d, object? state) => host.Invoke(() => { d(state); return 0; });
        public override SynchronizationContext CreateCopy() => new Context(host);
    }
}
