using System.Runtime.InteropServices;
using System.Text;

namespace MeldeDor.Client.Launcher;

/// <summary>
/// The launcher's stdin, read for the one thing it may say: a leave request.
///
/// It is read on its own background thread, blocking, and only when stdin is a real
/// pipe: a console or nothing at all would never speak, and reading it anyway would
/// just leave a thread waiting forever. A closed pipe means the launcher is gone, and
/// is treated as a quit.
/// </summary>
internal sealed class StdinChannel
{
    private readonly TextReader _input;
    private readonly Action<LeaveRequest> _onLeave;
    private readonly Action<string> _log;
    private Thread? _thread;

    /// <summary>
    /// These Windows imports are only called after the OS check in StdinIsPipe.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern nint GetStdHandle(int which);

    [DllImport("kernel32.dll")]
    private static extern uint GetFileType(nint handle);

    /// <summary>STD_INPUT_HANDLE.</summary>
    private const int StdInputHandle = -10;

    /// <summary>FILE_TYPE_PIPE.</summary>
    private const uint FileTypePipe = 3;

    /// <param name="input">the process's stdin. Tests pass a string.</param>
    /// <param name="onLeave">called at most ONCE, with the request that ended the loop.</param>
    /// <param name="log">one line per ignored line: why-we-did-nothing is the whole point of this file.</param>
    public StdinChannel(TextReader input, Action<LeaveRequest> onLeave, Action<string> log)
    {
        _input = input;
        _onLeave = onLeave;
        _log = log;
    }

    /// <summary>
    /// Starts the reader on a background thread.
    /// </summary>
    public void Start()
    {
        // Background, so a thread still blocked in ReadLine does not keep the process alive at
        // exit.
        _thread = new Thread(Pump) { Name = "meldedor-stdin", IsBackground = true };
        _thread.Start();
    }

    /// <summary>
    /// With no thread started there is nothing to wait for, and that counts as joined.
    /// </summary>
    public bool Join(int ms) => _thread?.Join(ms) ?? true;

    /// <summary>
    /// Stdin as the channel it is meant to be, or null when there is nothing to
    /// read. MELDEDOR_STDIN=off switches it off.
    /// </summary>
    public static StdinChannel? ForProcess(Action<LeaveRequest> onLeave, Action<string> log)
    {
        // The switch is case-insensitive ("OFF" works) and is checked before the pipe probe.
        if (string.Equals(Environment.GetEnvironmentVariable("MELDEDOR_STDIN"), "off",
                StringComparison.OrdinalIgnoreCase) || !StdinIsPipe()) return null;
        return new StdinChannel(new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)),
            onLeave, log);
    }

    private void Pump()
    {
        // One line decides it: the first leave ends the loop, and a line that is not one
        // is dropped. A closed or broken pipe ends it too, and is handled as a quit below.
        try
        {
            // ReadLine returns null at end of stream, which ends the loop and falls through to the
            // quit below.
            for (var line = _input.ReadLine(); line is not null; line = _input.ReadLine())
            {
                var req = LauncherCommands.Parse(line, out var ignored);
                // A leave with an unknown reason is logged here and still acted on.
                if (ignored is not null) _log("stdin line ignored: " + ignored);
                if (req is null) continue;
                _onLeave(req.Value);
                // Returning skips the end-of-stream quit, so onLeave runs only once.
                return;
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or DecoderFallbackException)
        {
            // A caught read error falls through to the same quit as end of stream.
            _log("stdin ended with " + e.GetType().Name);
        }
        // EOF: the launcher is gone without having said goodbye, so leave as a quit.
        _log("stdin closed: the launcher is gone, leaving as quit");
        // Reached after end of stream or a caught read error, so losing the launcher always
        // becomes a quit.
        _onLeave(new LeaveRequest(LauncherCommands.Quit));
    }

    /// <summary>
    /// Whether stdin is a real pipe to read. On Windows the handle's file type decides;
    /// elsewhere a redirected stdin counts.
    /// </summary>
    private static bool StdinIsPipe()
    {
        // Off Windows, any redirection counts, including a file.
        if (!OperatingSystem.IsWindows()) return Console.IsInputRedirected;

        // Only the pipe type counts. A console, a disk file or an unknown handle type gives false,
        // so on Windows a stdin redirected from a file is not read.
        try { return GetFileType(GetStdHandle(StdInputHandle)) == FileTypePipe; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        { return false; }
    }
}
