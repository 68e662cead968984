/*
 * Writes tagged, UTC-timestamped lines to the console, filtered by one process-wide Level that
 * callers set. Each method prints only when Level is at or below its own severity, so setting
 * Level to Warning silences Trace, Debug and Info, while both Error overloads print regardless of
 * Level.
 */
using Microsoft.Extensions.Logging;

namespace MeldeDor.Server.Utils;

public static class Logger
{
    public static LogLevel Level { get; set; } = LogLevel.Information;

    private static string Timestamp => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

    public static void Trace(string tag, string message)
    {
        if (Level <= LogLevel.Trace) Console.WriteLine($"{Timestamp} [{tag}] {message}");
    }

    public static void Debug(string tag, string message)
    {
        if (Level <= LogLevel.Debug) Console.WriteLine($"{Timestamp} [{tag}] {message}");
    }

    public static void Info(string tag, string message)
    {
        if (Level <= LogLevel.Information) Console.WriteLine($"{Timestamp} [{tag}] {message}");
    }

    public static void Warning(string tag, string message)
    {
        if (Level <= LogLevel.Warning) Console.WriteLine($"{Timestamp} [{tag}] WARNING: {message}");
    }

    public static void Error(string tag, string message)
    {
        Console.WriteLine($"{Timestamp} [{tag}] ERROR: {message}");
    }

    public static void Error(string tag, string message, Exception ex)
    {
        // Only the exception's message is printed, not its stack trace or inner exceptions.
        Console.WriteLine($"{Timestamp} [{tag}] ERROR: {message}: {ex.Message}");
    }
}
