using System.Text;

namespace MeldeDor.Server.Utils;

/// <summary>
/// Writes the server's logging to a file as well as to the console.
///
/// `Console.SetOut` / `Console.SetError` are replaced with writers that copy every
/// write to the log file, so everything already written to the console lands there too.
/// </summary>
public static class ServerLog
{
    public const string FileName = "server.log";

    /// <summary>Keep: the number of log files, the current one included, kept in the directory.</summary>
    public const int Keep = 10;

    /// <summary>The most frames `FatalBlock` writes, so a crash isn't ten pages.</summary>
    public const int MaxStackLines = 100;

    public const string DirVariable = "MELDEDOR_SERVER_LOG_DIR";

    private static TeeWriter? outTee;
    private static TeeWriter? errTee;

    /// <summary>
    /// The directory the logs go to, in precedence order: the <c>--log-dir</c> argument,
    /// the <c>MELDEDOR_SERVER_LOG_DIR</c> environment variable, then <c>logs</c> next to the
    /// executable. Relative paths are resolved against the current directory.
    /// </summary>
    public static string ResolveDir(string[] args)
    {
        // Stops one short of the end, so a trailing "--log-dir" with no value is ignored and the
        // lookup falls through to the environment variable.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--log-dir")
            {
                return Path.GetFullPath(args[i + 1]);
            }
        }

        string? env = Environment.GetEnvironmentVariable(DirVariable);
        // An empty or whitespace-only variable counts as unset.
        if (!string.IsNullOrWhiteSpace(env))
        {
            return Path.GetFullPath(env);
        }

        // BaseDirectory is already absolute, so no GetFullPath is needed here.
        return Path.Combine(AppContext.BaseDirectory, "logs");
    }

    /// <summary>
    /// Creates the directory, rolls the old logs over and starts the file, then routes
    /// the console's output and error streams through it.
    /// </summary>
    /// <returns>The file's path if it is writable, <c>null</c> if it could not be opened.</returns>
    public static string? Start(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            // Must run before the new file is created with FileMode.Create, which would otherwise
            // truncate the previous run's log.
            Rotate(dir);

            string file = Path.Combine(dir, FileName);
            StreamWriter writer = new(
                new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete),
                new UTF8Encoding(false))
            {
                AutoFlush = true,
            };

            // One lock shared by both tees, so stdout and stderr writes never interleave mid-line
            // in the shared file.
            object gate = new();
            outTee = new TeeWriter(Console.Out, writer, gate);
            errTee = new TeeWriter(Console.Error, writer, gate);
            Console.SetOut(outTee);
            Console.SetError(errTee);
            return file;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Console.Error.WriteLine("[Log] cannot write logs in " + dir + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The name `index` of the last `Keep` runs gets on disk: `0` is the current file and
    /// `9` is `server.9.log`.
    /// </summary>
    public static string Name(int index) => index == 0 ? FileName : $"server.{index}.log";

    /// <summary>
    /// This run has not opened its file yet, so what was there is still `server.log`. Ten
    /// generations are kept; the oldest falls off the end.
    /// </summary>
    public static void Rotate(string dir)
    {
        // The oldest generation is removed first so the slot is free for the shift below.
        TryDelete(Path.Combine(dir, Name(Keep - 1)));

        // Works from the highest index down so each file moves into a slot already vacated. For
        // example server.8.log becomes server.9.log, and server.log becomes server.1.log last.
        for (int i = Keep - 2; i >= 0; i--)
        {
            string from = Path.Combine(dir, Name(i));
            if (File.Exists(from))
            {
                File.Move(from, Path.Combine(dir, Name(i + 1)), true);
            }
        }
    }

    /// <summary>
    /// A crash as one block: the cause and its type on the first line, then at most
    /// <see cref="MaxStackLines"/> lines indented so the whole thing reads as a unit.
    /// </summary>
    public static string FatalBlock(string what, Exception ex)
    {
        // Only the first line of a multi-line message goes into the header.
        string head = (ex.Message ?? string.Empty).Split('\n')[0].TrimEnd('\r');
        // `what` is prepended to the type name with no separator. An empty string gives just the
        // type.
        StringBuilder block = new($"FATAL: server: {what}{ex.GetType().FullName}: {head}\n");

        int frames = 0;
        foreach (string line in ex.ToString().Split('\n'))
        {
            string trimmed = line.TrimEnd('\r');
            // Blank lines are skipped and don't count toward MaxStackLines.
            if (trimmed.Trim().Length == 0)
            {
                continue;
            }
            if (++frames > MaxStackLines)
            {
                break;
            }
            // Lines that are not already indented get four spaces, so the exception text sits
            // under the FATAL header.
            block.Append(char.IsWhiteSpace(trimmed[0]) ? trimmed : "    " + trimmed).Append('\n');
        }
        return block.ToString();
    }

    /// <summary>A fatal condition described by text rather than an exception, with optional detail lines.</summary>
    public static string FatalLine(string text, IEnumerable<string>? detail = null)
    {
        // Only the first line of `text` is used. Detail lines are capped at MaxStackLines, and a
        // null detail gives the header alone.
        StringBuilder block = new("FATAL: server: " + text.Split('\n')[0].TrimEnd('\r') + "\n");
        foreach (string line in (detail ?? Array.Empty<string>()).Take(MaxStackLines))
        {
            block.Append("    ").Append(line.TrimEnd('\r', '\n')).Append('\n');
        }
        return block.ToString();
    }

    /// <summary>
    /// Writes straight to the console's error stream, which after <see cref="Start"/> also
    /// copies to the log file. Write failures are swallowed.
    /// </summary>
    public static void Fatal(string block)
    {
        try
        {
            Console.Error.Write(block);
            Console.Error.Flush();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // No console and stderr already gone — nowhere left to write.
        }
    }

    /// <summary>
    /// Observers, not handlers: these only see what nothing else caught, nothing is
    /// rethrown, so they change no shutdown behaviour — they make such crashes visible.
    /// </summary>
    public static void InstallCrashHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Fatal(e.ExceptionObject is Exception ex
                ? FatalBlock(string.Empty, ex)
                : FatalLine("unhandled exception: " + e.ExceptionObject));

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Unwraps the AggregateException so the log shows the underlying type and message.
            Exception ex = e.Exception.GetBaseException();
            Logger.Error("Server", "unobserved task exception: " + ex.GetType().FullName + ": " + ex.Message);
        };
    }

    private static void TryDelete(string path)
    {
        try
        {
            // A missing file is not an error for File.Delete. Lock or permission failures are
            // ignored, and the following overwriting move replaces the file anyway.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed class TeeWriter(TextWriter console, TextWriter file, object gate) : TextWriter
    {
        private readonly TextWriter console = console;
        private readonly TextWriter file = file;
        private readonly object gate = gate;

        /// <summary>
        /// Reports the console's encoding, which may differ from the file's UTF-8.
        /// </summary>
        public override Encoding Encoding => console.Encoding;

        public override void Write(char value)
        {
            lock (gate)
            {
                // The console is written first, so a failure on the file side never holds back
                // console output.
                console.Write(value);
                ToFile(() => file.Write(value));
            }
        }

        public override void Write(string? value)
        {
            lock (gate)
            {
                console.Write(value);
                ToFile(() => file.Write(value));
            }
        }

        public override void WriteLine(string? value)
        {
            lock (gate)
            {
                console.WriteLine(value);
                ToFile(() => file.WriteLine(value));
            }
        }

        public override void Flush()
        {
            lock (gate)
            {
                console.Flush();
                ToFile(file.Flush);
            }
        }

        // The console's own output is more important than the copy: a disk that stops
        // taking writes must not take stdout down with it.
        private void ToFile(Action write)
        {
            try
            {
                write();
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
            }
        }
    }
}
