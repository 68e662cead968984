using MeldeDor.Overlay;

namespace MeldeDor.Client;

/// <summary>
/// The one sink of MeldeDor.Client. Every diagnostic line it writes is echoed to the
/// console and, when stderr is not already captured there, to the session's
/// <c>core.log</c>. <see cref="Runtime"/> is the only exception: runtime lines go
/// straight to <c>runtime.log</c> and are not echoed to the console.
/// </summary>
internal static class CoreLog
{
    public const string CoreFile = "core.log";
    public const string RuntimeFile = "runtime.log";

    public static void Write(string tag, string text)
    {
        string line = $"{DateTime.Now:HH:mm:ss.fff} [{tag}] {text}";
        Console.WriteLine(line);
        if (!Captured.Value) SessionLog.Append(CoreFile, line);
    }

    /// <summary>One runtime stderr line, to the session's <c>runtime.log</c>.</summary>
    public static void Runtime(string line) => SessionLog.Append(RuntimeFile, line);

    /// <summary>
    /// A <c>FATAL: component: message</c> block, to stderr and, unless stderr is
    /// already captured there, to <c>core.log</c>.
    /// Unlike <see cref="Write"/>, the block is already fully formed: it does not
    /// get the timestamp tag written onto its first line.
    /// </summary>
    public static void Fatal(string block)
    {
        try
        {
            Console.Error.Write(block);
            Console.Error.Flush();
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }

        if (!Captured.Value) SessionLog.Append(CoreFile, block);
    }

    /// <summary>
    /// Record why MeldeDor.Client itself died before the process is gone.
    /// </summary>
    public static void InstallCrashHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Exception? ex = e.ExceptionObject as Exception;
            Fatal(ex is not null
                ? SessionLog.FatalBlock("core", ex)
                : SessionLog.FatalLine("core", "unhandled exception: " + e.ExceptionObject));
            SessionLog.WriteMiniDump("core");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
            Write("core", "ERROR: unobserved task exception: " +
                e.Exception.GetBaseException().GetType().FullName + ": " +
                e.Exception.GetBaseException().Message);
    }

    // Whether stderr already lands in core.log; asked once.
    private static readonly Lazy<bool> Captured = new(() => SessionLog.StderrIs(CoreFile));
}
