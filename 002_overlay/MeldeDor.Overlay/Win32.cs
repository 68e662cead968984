/*
 * Collects Win32 bindings for window classes, creation, styles and placement, message loops,
 * WinEvent and low-level hooks, desktops, DPI awareness, mouse tracking, keyboard translation and
 * DWM cloaking. Structs mirror the native layouts they are passed as. Callers must keep each
 * callback delegate referenced while native code holds its pointer. ClassName and Awareness turn
 * handles into diagnostic strings, and Activate tries to bring a window to the foreground.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace MeldeDor.Overlay;

internal static class Win32
{
    /// <summary>
    /// Bit flags combined with |; the WS_EX_ values are extended styles, given as CreateWindowExW's
    /// first argument or read and written through GWL_EXSTYLE.
    /// </summary>
    public const uint WS_POPUP = 0x80000000,
        WS_OVERLAPPEDWINDOW = 0x00CF0000,
        WS_VISIBLE = 0x10000000,
        WS_EX_TOPMOST = 0x00000008,
        WS_EX_TRANSPARENT = 0x00000020,
        WS_EX_TOOLWINDOW = 0x00000080,
        WS_EX_LAYERED = 0x00080000,
        WS_EX_NOACTIVATE = 0x08000000,
        WS_EX_NOREDIRECTIONBITMAP = 0x00200000;
    public const int GWL_EXSTYLE = -20;

    public const uint WM_DESTROY = 0x0002, WM_CLOSE = 0x0010, WM_NCHITTEST = 0x0084, WM_MOUSEACTIVATE = 0x0021, WM_TIMER = 0x0113, WM_APP = 0x8000, WM_QUIT = 0x0012;
    /// <summary>
    /// HTTRANSPARENT, returned from WM_NCHITTEST, passes the hit to the window beneath on the same
    /// thread; MA_NOACTIVATE, returned from WM_MOUSEACTIVATE, keeps a click from activating the
    /// window.
    /// </summary>
    public const int HTTRANSPARENT = -1, MA_NOACTIVATE = 3;

    public const int SW_HIDE = 0, SW_SHOWNORMAL = 1, SW_MINIMIZE = 6, SW_SHOWNOACTIVATE = 4, SW_RESTORE = 9;

    public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010,
        SWP_FRAMECHANGED = 0x0020, SWP_SHOWWINDOW = 0x0040, SWP_NOOWNERZORDER = 0x0200;
    public const uint LWA_ALPHA = 0x2;
    /// <summary>
    /// With WINEVENT_OUTOFCONTEXT the callback runs on the thread that set the hook, and only while
    /// that thread pumps messages.
    /// </summary>
    public const uint EVENT_SYSTEM_FOREGROUND = 0x0003, EVENT_SYSTEM_MINIMIZESTART = 0x0016, EVENT_SYSTEM_MINIMIZEEND = 0x0017,
        EVENT_OBJECT_LOCATIONCHANGE = 0x800B, EVENT_OBJECT_REORDER = 0x8004, WINEVENT_OUTOFCONTEXT = 0;
    public static readonly nint HWND_TOPMOST = -1, HWND_TOP = 0;

    [DllImport("user32", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern ushort RegisterClassExW(ref WndClassEx c);
    [DllImport("user32", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateWindowExW(uint exStyle, string cls, string title, uint style, int x, int y, int w, int h,
        nint parent, nint menu, nint instance, nint param);
    [DllImport("user32")]
    public static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32")]
    public static extern nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32")]
    public static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32")]
    public static extern bool IsWindow(nint hwnd);
    [DllImport("user32")]
    public static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32")]
    public static extern bool IsIconic(nint hwnd);
    [DllImport("user32")]
    public static extern bool GetClientRect(nint hwnd, out Rect r);
    [DllImport("user32")]
    public static extern bool GetWindowRect(nint hwnd, out Rect r);
    [DllImport("user32")]
    public static extern bool ClientToScreen(nint hwnd, ref Point p);
    [DllImport("user32")]
    public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int w, int h, uint flags);
    [DllImport("user32")]
    public static extern bool MoveWindow(nint hwnd, int x, int y, int w, int h, bool repaint);
    /// <summary>
    /// GetWindowLongPtrW and SetWindowLongPtrW are exported only by 64-bit user32, so these two
    /// bindings resolve only in a 64-bit process.
    /// </summary>
    [DllImport("user32", EntryPoint = "GetWindowLongPtrW")]
    public static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32", EntryPoint = "SetWindowLongPtrW")]
    public static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32")]
    public static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    [DllImport("user32")]
    public static extern nint GetForegroundWindow();
    [DllImport("user32")]
    public static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32")]
    public static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32")]
    public static extern nint WindowFromPoint(Point p);
    [DllImport("user32")]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    /// <summary>
    /// Returns a positive value for a message, 0 on WM_QUIT and -1 on error, so a pump loop must
    /// test for greater than zero, not for nonzero.
    /// </summary>
    [DllImport("user32")]
    public static extern int GetMessageW(out Msg m, nint hwnd, uint min, uint max);
    [DllImport("user32")]
    public static extern bool TranslateMessage(ref Msg m);
    [DllImport("user32")]
    public static extern nint DispatchMessageW(ref Msg m);
    [DllImport("user32")]
    public static extern bool PostMessageW(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32")]
    public static extern bool PostThreadMessageW(uint thread, uint msg, nint wParam, nint lParam);
    [DllImport("user32")]
    public static extern nint SetTimer(nint hwnd, nint id, uint ms, nint proc);
    [DllImport("user32")]
    public static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc proc, uint pid, uint thread, uint flags);
    [DllImport("user32")]
    public static extern bool UnhookWinEvent(nint hook);
    [DllImport("user32", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateDesktopW(string name, nint device, nint mode, uint flags, uint access, nint sa);
    [DllImport("user32")]
    public static extern bool SetThreadDesktop(nint desktop);
    [DllImport("user32")]
    public static extern bool CloseDesktop(nint desktop);
    public const uint DESKTOP_ALL = 0x1FF;
    [DllImport("kernel32")]
    public static extern uint GetCurrentThreadId();
    [DllImport("user32")]
    public static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32")]
    public static extern nint SetCapture(nint hwnd);
    [DllImport("user32")]
    public static extern bool ReleaseCapture();
    [DllImport("user32")]
    public static extern bool TrackMouseEvent(ref TrackMouseEventArgs a);
    [DllImport("user32")]
    public static extern nint SetCursor(nint cursor);
    [DllImport("user32")]
    public static extern bool ScreenToClient(nint hwnd, ref Point p);
    [DllImport("user32")]
    public static extern bool BringWindowToTop(nint hwnd);
    [DllImport("user32")]
    public static extern bool AttachThreadInput(uint from, uint to, bool attach);
    [DllImport("user32")]
    public static extern nint SendMessageW(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32")]
    public static extern nint GetFocus();
    [DllImport("user32")]
    public static extern bool GetCursorPos(out Point p);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    public static extern unsafe int GetClassNameW(nint hwnd, char* text, int max);
    [DllImport("user32")]
    public static extern nint GetWindow(nint hwnd, uint cmd);
    [DllImport("user32")]
    public static extern nint SetThreadDpiAwarenessContext(nint context);
    [DllImport("user32")]
    public static extern nint GetThreadDpiAwarenessContext();
    [DllImport("user32")]
    public static extern nint GetWindowDpiAwarenessContext(nint hwnd);
    [DllImport("user32")]
    public static extern int GetAwarenessFromDpiAwarenessContext(nint context);
    [DllImport("user32")]
    public static extern uint GetDpiForSystem();
    /// <summary>
    /// Returns an HRESULT, 0 on success; with DWMWA_CLOAKED, size is 4, and a nonzero value means
    /// the window is cloaked and not drawn even though IsWindowVisible may be true.
    /// </summary>
    [DllImport("dwmapi")]
    public static extern int DwmGetWindowAttribute(nint hwnd, uint attribute, out int value, int size);
    public const uint GW_HWNDNEXT = 2, GW_HWNDPREV = 3, GW_OWNER = 4, DWMWA_CLOAKED = 14;

    /// <summary>
    /// GetClassNameW writes at most 127 characters plus a terminator into the 128-char buffer and
    /// returns the count, so longer names come back truncated; a 0 return, as for a dead handle,
    /// yields "?".
    /// </summary>
    public static unsafe string ClassName(nint hwnd) { var b = stackalloc char[128]; var n = GetClassNameW(hwnd, b, 128); return n > 0 ? new(b, 0, n) : "?"; }

    /// <summary>
    /// Unknown levels keep their number, so an invalid context, reported as -1, gives "?-1".
    /// </summary>
    public static string Awareness(nint context) => GetAwarenessFromDpiAwarenessContext(context) switch
    {
        0 => "unaware",
        1 => "system",
        2 => "per-monitor",
        var n => "?" + n,
    };

    /// <summary>
    /// Pseudo-handle contexts for SetThreadDpiAwarenessContext, which returns the previous context,
    /// or 0 on failure, so a caller can restore it.
    /// </summary>
    public static readonly nint DPI_UNAWARE = -1, DPI_SYSTEM_AWARE = -2, DPI_PER_MONITOR_AWARE = -3, DPI_PER_MONITOR_AWARE_V2 = -4;
    /// <summary>
    /// MK_ANY_BUTTON is 0x001|0x002|0x010|0x020|0x040 = 0x073, so a nonzero wParam &amp;
    /// MK_ANY_BUTTON on a mouse message means some button is held. TME_LEAVE asks for one
    /// WM_MOUSELEAVE and must be re-armed after it.
    /// </summary>
    public const uint GA_ROOTOWNER = 3, HTCLIENT = 1, WM_SETFOCUS = 0x7, WM_SETCURSOR = 0x20,
        WM_MOUSEMOVE = 0x200, WM_MOUSEHWHEEL = 0x020E, WM_MOUSELEAVE = 0x02A3, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202,
        WM_XBUTTONDOWN = 0x20B, WM_XBUTTONUP = 0x20C, WM_XBUTTONDBLCLK = 0x20D, TME_LEAVE = 0x2, MK_ANY_BUTTON = 0x001 | 0x002 | 0x010 | 0x020 | 0x040;
    public const uint WM_MOUSEFIRST = 0x200, WM_MOUSEWHEEL = 0x20A, WM_RBUTTONDOWN = 0x204, WM_RBUTTONUP = 0x205,
        WM_MBUTTONDOWN = 0x207, WM_MBUTTONUP = 0x208,
        MK_LBUTTON = 0x001, MK_RBUTTON = 0x002, MK_MBUTTON = 0x010, MK_XBUTTON1 = 0x020, MK_XBUTTON2 = 0x040;
    public const int GWL_STYLE = -16;
    // the low-level keyboard hook's wParam; int, since a caller hands it on as the hook's nint
    public const int WmKeydown = 0x100, WmKeyup = 0x101, WmSyskeydown = 0x104;

    /// <summary>
    /// Counts the plain SetForegroundWindow only if the foreground really changed. Otherwise it
    /// joins this thread's input to the foreground thread, retries, then detaches. The result tags
    /// the path taken. It is "refused" when there is no foreground window, when that window belongs
    /// to this thread, or when the attach fails; for example, fg 0 gives other 0, so no attach is
    /// tried.
    /// </summary>
    public static string Activate(nint hwnd)
    {
        if (SetForegroundWindow(hwnd) && GetForegroundWindow() == hwnd)
        {
            return "direct";
        }

        var fg = GetForegroundWindow();
        var other = fg == 0 ? 0u : GetWindowThreadProcessId(fg, out _);
        var self = GetCurrentThreadId();
        if (other != 0 && other != self && AttachThreadInput(self, other, true))
        {
            try
            {
                BringWindowToTop(hwnd);
                SetForegroundWindow(hwnd);
            }
            finally
            {
                // Detaching in finally keeps the two threads' input from staying joined if a call
                // above throws.
                AttachThreadInput(self, other, false);
            }
            return GetForegroundWindow() == hwnd ? "attached" : "attached-refused";
        }
        return "refused";
    }

    public delegate nint HookProc(int code, nint wParam, nint lParam);
    /// <summary>
    /// Returns 0 on failure; the HookProc must stay referenced until UnhookWindowsHookEx, and
    /// should return CallNextHookEx's result unless it means to stop the event.
    /// </summary>
    [DllImport("user32", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint SetWindowsHookExW(int id, HookProc proc, nint module, uint thread);
    [DllImport("user32")]
    public static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32")]
    public static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("user32")]
    public static extern nint GetKeyboardLayout(uint thread);
    [DllImport("user32")]
    public static extern short GetKeyState(int vk);
    /// <summary>
    /// state is a 256-byte key-state array and buf must hold size characters. The result is the
    /// count written, 0 for none, or negative for a dead key, which also changes the layout's
    /// pending dead-key state.
    /// </summary>
    [DllImport("user32", CharSet = CharSet.Unicode)]
    public static extern int ToUnicodeEx(uint vk, uint scan, byte[] state, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder buf, int size, uint flags, nint layout);
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandleW(string name);

    /// <summary>
    /// Mirrors WNDCLASSEXW field for field; Size must be set to Marshal.SizeOf&lt;WndClassEx&gt;()
    /// before RegisterClassExW, and WndProc's delegate must outlive every window of the class.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WndClassEx
    {
        public uint Size;
        public uint Style;
        public nint WndProc;
        public int ClsExtra, WndExtra;
        public nint Instance, Icon, Cursor, Background;
        public string MenuName, ClassName;
        public nint IconSm;
    }
    public delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);
    public struct Point { public int X; public int Y; }
    public struct TrackMouseEventArgs { public uint Size, Flags; public nint Hwnd; public uint HoverTime; }
    public delegate void WinEventProc(nint hook, uint ev, nint hwnd, int idObject, int idChild, uint thread, uint time);
    public struct Msg
    {
        public nint Hwnd; public uint Message; public nint WParam, LParam; public uint Time; public int X, Y;
    }
}
