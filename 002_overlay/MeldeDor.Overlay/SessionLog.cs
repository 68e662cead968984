using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace MeldeDor.Overlay;

/// The session-log directory, the check whether standard error goes to a
/// session file, and fatal records and crash dumps — shared by the core
/// process and the overlay, which write into the same session directory.
public static class SessionLog
{
    /// The environment variable that names the session directory.  Given but
    /// not creatable is off, never a failed operation: a run must not die
    /// because a diagnostics directory could not be made.
    public const string Variable = "MELDEDOR_LOG_DIR";

    /// The directory the session logs go into — null when the variable is absent,
    /// empty, or unusable (off), creating it when needed.
    public static string? Dir
    {
        get
        {
            string? d = Environment.GetEnvironmentVariable(Variable);
            if (string.IsNullOrWhiteSpace(d)) return null;
            try { System.IO.Directory.CreateDirectory(d); return d; }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
        }
    }

    /// A path inside the session directory, or null when logging is off.
    public static string? PathOf(string file)
    {
        string? d = Dir;
        return d is null ? null : System.IO.Path.Combine(d, file);
    }

    /// Whether standard error is opened on the named session file.  False
    /// when it is not a file, not that file, or logging is off.
    public static bool StderrIs(string file)
    {
        try
        {
            string? expected = PathOf(file);
            if (expected is null || !OperatingSystem.IsWindows()) return false;
            const int STD_ERROR_HANDLE = -12;
            const uint FILE_TYPE_DISK = 1;
            IntPtr h = GetStdHandle(STD_ERROR_HANDLE);
            // INVALID_HANDLE_VALUE is (HANDLE)-1, not null.
            if (h == IntPtr.Zero || h == new IntPtr(-1) || GetFileType(h) != FILE_TYPE_DISK) return false;
            var b = new StringBuilder(1024);
            uint n = GetFinalPathNameByHandleW(h, b, (uint)b.Capacity, 0);
            if (n == 0 || n >= (uint)b.Capacity) return false;
            string path = b.ToString();
            if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) path = path[4..];
            return string.Equals(
                System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(expected),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is System.IO.IOException or ArgumentException or NotSupportedException
                                   or EntryPointNotFoundException or DllNotFoundException)
        {
            return false;
        }
    }
    private static readonly object Gate = new();

    /// Appends one record to a session file, ending it with a newline when the
    /// text does not already; nothing when logging is off or the file cannot
    /// be written.
    public static void Append(string file, string text)
    {
        string? path = PathOf(file);
        if (path is null) return;
        lock (Gate)
        {
            try { System.IO.File.AppendAllText(path, text.EndsWith('\n') ? text : text + "\n"); }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { }
        }
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetStdHandle(int which);
    [DllImport("kernel32.dll")]
    private static extern uint GetFileType(IntPtr handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(IntPtr handle, StringBuilder path, uint size, uint flags);

    // --- Fatal record and crash dump ---

    /// At most this many stack lines go into a fatal block, so a pathological
    /// stack does not bloat the log.
    public const int MaxStackLines = 100;

    /// "FATAL: <component>: <type>: <first line of the message>", then the
    /// exception's text, one indented line each, blank lines dropped and at
    /// most MaxStackLines of them.
    public static string FatalBlock(string component, Exception e)
    {
        string first = (e.Message ?? string.Empty).Split('\n')[0].TrimEnd('\r');
        var b = new StringBuilder($"FATAL: {component}: {e.GetType().FullName}: {first}\n");
        int kept = 0;
        foreach (string raw in e.ToString().Split('\n'))
        {
            string ln = raw.TrimEnd('\r');
            if (ln.Trim().Length == 0) continue;
            if (++kept > MaxStackLines) break;
            b.Append(char.IsWhiteSpace(ln[0]) ? ln : "    " + ln).Append('\n');
        }
        return b.ToString();
    }

    /// "FATAL: <component>: <message>" plus one newline; only the message's
    /// first line is kept, so an embedded break cannot forge a line of its own.
    public static string FatalLine(string component, string text) =>
        $"FATAL: {component}: {text.Split('\n')[0].TrimEnd('\r')}\n";

    /// The process's minidump into the session directory, or null when logging
    /// is off or the dump could not be written.
    public static string? WriteMiniDump(string component)
    {
        try
        {
            string? path = PathOf($"{component}-{Environment.ProcessId}.dmp");
            if (path is null || !OperatingSystem.IsWindows()) return null;
            using var fs = new System.IO.FileStream(path, System.IO.FileMode.Create,
                System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
            using var self = Process.GetCurrentProcess();
            return MiniDumpWriteDump(self.Handle, (uint)self.Id, fs.SafeFileHandle.DangerousGetHandle(),
                /* MiniDumpNormal */ 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) ? path : null;
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException
                                   or EntryPointNotFoundException or DllNotFoundException) { return null; }
    }

    [DllImport("dbghelp.dll", SetLastError = true)]
    private static extern bool MiniDumpWriteDump(IntPtr process, uint pid, IntPtr file, int type, IntPtr exception, IntPtr user, IntPtr callback);
}
