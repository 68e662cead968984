using System;
using System.IO;
using System.Text;

namespace MeldeDor.Overlay;

/// Where the overlay says what it is doing, when someone asked it to:
/// MELDEDOR_OVERLAY_TRACE=1 in the environment.  One line per interesting
/// event — the window hidden or shown and why, the game seen or lost, the mode,
/// the z-order decision — so a user's trace file is enough to know why the
/// overlay is not where it should be.
/// An ordinary run neither computes nor writes a line of it.
public static class OverlayTrace
{
    public const string Variable = "MELDEDOR_OVERLAY_TRACE";
    public const string File = "overlay.log";

    /// Where the lines go besides the overlay's file, when this process has a
    /// sink.
    public static Action<string>? Sink { get; set; }

    /// Whether the overlay was asked to say what it is doing.
    public static bool FromEnvironment { get; } = Environment.GetEnvironmentVariable(Variable) == "1";

    /// The trace an OverlayHost uses when its caller did not pass one: the sink
    /// and the overlay's file when tracing was asked for, nothing otherwise.
    internal static Action<string>? Default => FromEnvironment ? Both : null;

    private static void Both(string line)
    {
        Sink?.Invoke(line);
        SessionLog.Append(File, $"{DateTime.Now:HH:mm:ss.fff} {line}");
    }

    /// An expected failure, recorded to the overlay's file.
    public static void Error(string text) =>
        SessionLog.Append(File, $"{DateTime.Now:HH:mm:ss.fff} ERROR: {text}");

    /// The overlay process's own unexpected death, recorded to the overlay's
    /// file.
    public static void Fatal(string text) =>
        SessionLog.Append(File, $"{DateTime.Now:HH:mm:ss.fff} {SessionLog.FatalLine("overlay", text).TrimEnd()}");

    /// A window, described for a person: its handle in hex (which is what
    /// tools print), its class, its process, its styles, its rectangle, and
    /// whether it is hidden, minimized or cloaked.
    internal static string Describe(nint hwnd)
    {
        if (hwnd == 0) return "0";
        if (!Win32.IsWindow(hwnd)) return $"{hwnd:X} (gone)";
        Win32.GetWindowThreadProcessId(hwnd, out uint pid);
        Win32.GetWindowRect(hwnd, out Rect r);
        long ex = Win32.GetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE).ToInt64();
        long style = Win32.GetWindowLongPtr(hwnd, Win32.GWL_STYLE).ToInt64();
        Win32.DwmGetWindowAttribute(hwnd, Win32.DWMWA_CLOAKED, out int cloaked, sizeof(int));
        var s = new StringBuilder();
        s.Append($"{hwnd:X} {Win32.ClassName(hwnd)} pid={pid} style={style:X} ex={ex:X} rect={r}");
        s.Append(Win32.IsWindowVisible(hwnd) ? " visible" : " HIDDEN");
        if (Win32.IsIconic(hwnd)) s.Append(" ICONIC");
        if (cloaked != 0) s.Append($" CLOAKED={cloaked}");
        return s.ToString();
    }

    /// What is drawn at a point on the screen, and every window above the
    /// overlay that covers that point: when the overlay does not show, this
    /// says who is on top of it.
    internal static string Probe(nint overlay, int x, int y)
    {
        var pt = new Win32.Point { X = x, Y = y };
        var s = new StringBuilder($"at ({x},{y}): under=[{Describe(Win32.WindowFromPoint(pt))}]");
        int guard = 0;
        for (nint w = Win32.GetWindow(overlay, Win32.GW_HWNDPREV); w != 0 && guard < 40;
             w = Win32.GetWindow(w, Win32.GW_HWNDPREV), guard++)
        {
            if (Win32.IsWindowVisible(w) && Win32.GetWindowRect(w, out Rect r) &&
                x >= r.Left && x < r.Right && y >= r.Top && y < r.Bottom)
                s.Append($" above=[{Describe(w)}]");
        }
        return s.ToString();
    }
}
