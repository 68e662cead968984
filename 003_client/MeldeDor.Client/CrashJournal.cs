/*
 * Turns a runtime that exited with a nonzero code into a crash record in its session directory.
 * RuntimeExited reads runtime.log, takes the last FATAL block and the last 50 lines, adds build
 * info from a nearby MANIFEST.json, and builds one JSON entry. Append then holds crash.lock while
 * it adds that entry to the crashes array in crash.json and appends a readable summary to
 * crash.txt. Two writers can share a session directory, because each one must take the lock file
 * first.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MeldeDor.Overlay;

namespace MeldeDor.Client;

/// <summary>
/// One machine-readable record per crash of the runtime: what died, the
/// <c>FATAL:</c> block that says why the runtime stopped, the log tail and
/// the build.
/// </summary>
internal static class CrashJournal
{
    public const string JsonFile = "crash.json";
    public const string TextFile = "crash.txt";
    public const string LockFile = "crash.lock";

    /// <summary>Beyond this age a lock file is taken to be left by an aborted writer.</summary>
    public static readonly TimeSpan StaleLock = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Passing false means neither crash.json nor crash.txt gets a UTF-8 byte order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>
    /// The runtime died with a nonzero exit. No minidump is recorded here.
    /// </summary>
    public static void RuntimeExited(int pid, string exe, int exitCode)
    {
        try
        {
            string? dir = SessionLog.Dir;
            // With no session directory or a clean exit, nothing is recorded.
            if (dir is null || exitCode == 0) return;
            string? runtimeLog = SessionLog.PathOf(CoreLog.RuntimeFile);
            List<string> lines = runtimeLog is not null && File.Exists(runtimeLog)
                ? ReadLines(runtimeLog) : [];
            string? fatal = LastFatal(lines, "runtime");
            // The cast keeps the bits, so a negative exit code such as -1073741819 becomes
            // 0xC0000005, the value Meaning and LikelyCause match.
            uint code = (uint)exitCode;
            var (version, commit) = Build(exe);
            // logTail keeps only the last 50 lines, each clipped to 2000 characters; a 30-line log
            // is kept whole, since Skip gets 0.
            var entry = new JsonObject
            {
                ["time"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                ["process"] = "runtime",
                ["exe"] = exe,
                ["pid"] = pid,
                ["exitCode"] = code,
                ["exitCodeHex"] = "0x" + code.ToString("X8"),
                ["exitMeaning"] = Meaning(code),
                ["fatal"] = fatal,
                ["log"] = CoreLog.RuntimeFile,
                ["logTail"] = new JsonArray(lines.Skip(Math.Max(0, lines.Count - 50))
                    .Select(l => (JsonNode)Clip(l)).ToArray()),
                ["minidump"] = null,
                ["likelyCause"] = LikelyCause(fatal, code),
                ["version"] = version,
                ["commit"] = commit,
                ["protocol"] = null,
                ["gameBuild"] = null,
                ["sessionDir"] = dir,
            };
            Append(dir, entry);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException) { }
    }

    /// <remarks>
    /// Runs under a lock file: the JSON is rewritten through a temporary file that
    /// is moved into place, and the text record is appended.
    /// </remarks>
    internal static void Append(string dir, JsonObject entry)
    {
        // The lock spans the whole read, add and write; without it, two writers could both read
        // the same array and one entry would be lost.
        using (TakeLock(Path.Combine(dir, LockFile)))
        {
            string json = Path.Combine(dir, JsonFile);
            var root = new JsonObject();
            if (File.Exists(json))
            {
                try
                {
                    // The old file is reused only when it is an object with a crashes array;
                    // anything else is replaced by a fresh root, and its contents are dropped.
                    if (JsonNode.Parse(File.ReadAllText(json)) is JsonObject o &&
                        o["crashes"] is JsonArray)
                        root = o;
                }
                catch (JsonException) { /* torn by a killed writer: start over */ }
            }
            root["schema"] = 1;
            if (root["crashes"] is not JsonArray array)
            {
                array = new JsonArray();
                root["crashes"] = array;
            }
            array.Add(entry);

            // crash.json is written to a temporary file first and then moved over the old one, so
            // it is replaced whole instead of being rewritten in place.
            string tmp = json + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString(), Utf8);
            File.Move(tmp, json, overwrite: true);

            var text = new StringBuilder();
            text.Append("=== ").Append(entry["time"]).Append(" runtime crashed ===\n");
            text.Append("exit code: ").Append(entry["exitCodeHex"])
                .Append(" (").Append(entry["exitMeaning"]).Append(")\n");
            text.Append("likely cause: ").Append(entry["likelyCause"]).Append('\n');
            // When fatal is null, the pattern fails and the text record has no FATAL block.
            if (entry["fatal"] is { } fatalNode)
                text.Append(fatalNode.GetValue<string>()).Append('\n');
            text.Append("log: ").Append(Path.Combine(dir, CoreLog.RuntimeFile)).Append("\n\n");
            File.AppendAllText(Path.Combine(dir, TextFile), text.ToString(), Utf8);
        }
    }

    private static IDisposable TakeLock(string path)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(15);
        for (;;)
        {
            try
            {
                // CreateNew throws if the file exists, which makes the file a lock; DeleteOnClose
                // removes it when the returned stream is disposed.
                return new FileStream(path, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException) when (File.Exists(path))
            {
                // A lock older than StaleLock is deleted and creation is tried again at once; if
                // the delete fails, the loop still goes on.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > StaleLock)
                {
                    try { File.Delete(path); } catch (IOException) { }
                    continue;
                }
                // After 15 seconds the IOException is rethrown, and RuntimeExited catches it.
                if (DateTime.UtcNow > deadline) throw;
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Reads the log while others may still write, rename or delete it.
    /// </summary>
    private static List<string> ReadLines(string path)
    {
        // These share flags let the runtime keep writing, renaming or deleting the log while it is
        // read here.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(fs);
        var lines = new List<string>();
        for (string? l = reader.ReadLine(); l is not null; l = reader.ReadLine())
            lines.Add(l);
        return lines;
    }

    /// <summary>
    /// The last <c>FATAL: &lt;component&gt;:</c> block and its continuation.
    /// </summary>
    internal static string? LastFatal(IReadOnlyList<string> lines, string component)
    {
        // For component "runtime" the marker is "FATAL: runtime:", and lines are scanned from the
        // end so the newest block wins.
        string marker = "FATAL: " + component + ":";
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            int at = lines[i].IndexOf(marker, StringComparison.Ordinal);
            if (at < 0) continue;
            // The block starts at the marker, so any timestamp or prefix before it on that line is
            // dropped.
            var block = new List<string> { lines[i][at..] };
            // Continuation lines start with whitespace.
            for (int j = i + 1;
                 j < lines.Count && block.Count <= 100 && lines[j].Length > 0 && char.IsWhiteSpace(lines[j][0]);
                 j++)
                block.Add(lines[j]);
            // At most 101 lines are joined: the marker line plus up to 100 continuation lines,
            // stopping at the first empty or unindented line.
            return string.Join('\n', block);
        }
        return null;
    }

    private static string Clip(string s) => s.Length <= 2000 ? s : s[..2000];

    /// <summary>
    /// Any code not listed that is 0xC0000000 or more is called an NTSTATUS code; the rest are
    /// plain program exit codes.
    /// </summary>
    private static string Meaning(uint code) => code switch
    {
        1 => "general error (exit code 1)",
        0xC0000005 => "STATUS_ACCESS_VIOLATION: access violation",
        0xC00000FD => "STATUS_STACK_OVERFLOW: stack overflow",
        0xC000013A => "STATUS_CONTROL_C_EXIT: stopped by Ctrl+C or its console closing",
        0xC0000409 => "STATUS_STACK_BUFFER_OVERRUN: fail-fast (abort or a failed security check)",
        _ => code >= 0xC0000000
            ? "an NTSTATUS error code (a Windows exception)"
            : "error exit code of the program",
    };

    private static string LikelyCause(string? fatal, uint code)
    {
        // A fatal block always starts with its marker, so cutting "FATAL: " turns "FATAL: runtime:
        // out of memory" into "runtime: out of memory".
        if (fatal is not null)
            return "runtime stopped itself and logged why: " +
                fatal.Split('\n')[0][("FATAL: ".Length)..];
        return code switch
        {
            0xC0000005 => "memory error in node or a native addon",
            0xC00000FD => "stack overflow in node",
            0xC0000409 => "fail-fast in node",
            _ => $"exited with code {code}, see the log",
        };
    }

    /// <summary>
    /// Looks for MANIFEST.json in the assembly's folder and then in up to two parent folders; the
    /// first one that parses as an object wins, and missing keys become "unknown-dev" and
    /// "unknown".
    /// </summary>
    private static (string Version, string Commit) Build(string exe)
    {
        try
        {
            string? dir = Path.GetDirectoryName(typeof(CrashJournal).Assembly.Location);
            for (int i = 0; dir is not null && i < 3; i++, dir = Path.GetDirectoryName(dir))
            {
                string manifest = Path.Combine(dir, "MANIFEST.json");
                if (!File.Exists(manifest)) continue;
                if (JsonNode.Parse(File.ReadAllText(manifest)) is JsonObject m)
                    return (m["version"]?.ToString() ?? "unknown-dev",
                        m["commit"]?.ToString() ?? "unknown");
            }
        }
        catch (Exception e) when (e is IOException or JsonException
            or UnauthorizedAccessException) { }
        return ((typeof(CrashJournal).Assembly.GetName().Version?.ToString() ?? "0") + "-dev",
            "unknown");
    }
}
