using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using MeldeDor.Client.Net;

namespace MeldeDor.Client.Scripts;

/// <summary>The Node process running client scripts, its one-line JSON protocol, and its restarting.</summary>
internal sealed class ScriptRuntime : IDisposable
{
    /// <param name="storage">The storage file, or null when storage is disabled.</param>
    public ScriptRuntime(string node, string main, string scripts, ScriptStorage? storage = null)
    {
        // The storage is read on every Start and sent with that process's init.
        _storage = storage;
        _node = node;
        _main = main;
        _scripts = scripts;
    }

    /// <summary>Pass <c>--raw-scripts</c> to the runtime, for the layer type tests.</summary>
    public bool RawScriptsForLayerTests { get; set; }

    /// <summary>True when the running process is sandboxed.</summary>
    public bool IsSandboxed => _process?.Sandboxed == true;

    /// <summary>The language named in the runtime's init.</summary>
    public string Language { get; set; } = "en";

    /// <summary>Start the process inside the sandbox; on by default on Windows.</summary>
    public bool Sandboxed { get; set; } = OperatingSystem.IsWindows();

    /// <summary>
    /// Turn on Node's permission model, so the runtime may read only its own directory and the scripts directory.
    /// </summary>
    public bool UseNodePermissions { get; set; } = true;

    /// <summary>Where the running Node came from, for the start-up line.</summary>
    public string NodeSource { get; set; } = "given";

    /// <summary>
    /// Pick Node: the explicit path, the one shipped beside this program, or whatever the system has.
    /// </summary>
    public static (string Path, string From) ResolveNode(string? explicitPath, string coreDir)
    {
        if (!string.IsNullOrEmpty(explicitPath))
        {
            return (explicitPath, "--node");
        }

        // One level up, then node/node.exe.
        try
        {
            var bundled = Path.Combine(coreDir, "..", "node", "node.exe");
            var full = Path.GetFullPath(bundled);
            if (File.Exists(full))
            {
                return (full, "bundled");
            }
        }
        catch (ArgumentException)
        {
        }

        return ("node" /* from PATH */, "PATH");
    }

    /// <summary>Find the runtime's compiled entry, from where the client says it is or by walking up.</summary>
    public static string? FindMain(string? given)
    {
        if (!string.IsNullOrEmpty(given))
        {
            return File.Exists(given) ? Path.GetFullPath(given) : null;
        }

        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null)
        {
            var candidate = Path.Combine(dir.FullName, "runtime", "dist", "main.js");
            if (File.Exists(candidate))
            {
                return candidate;
            }

            // The same entry under a client directory at this level.
            candidate = Path.Combine(dir.FullName, "client", "runtime", "dist", "main.js");
            if (File.Exists(candidate))
            {
                return candidate;
            }

            dir = dir.Parent;
        }

        return null;
    }

    /// <summary>True once the runtime has sent its ready line.</summary>
    public bool Ready { get; private set; }

    /// <summary>How many times the runtime has been started again after exiting.</summary>
    public int Restarts { get; private set; }

    /// <summary>"running", "exited N", or "none".</summary>
    public string State => _process is null ? "none" : _process.HasExited ? $"exited {_process.ExitCode}" : "running";

    /// <summary>
    /// Start Node on the runtime entry and the scripts directory, start the output pumps, and send the init.
    /// </summary>
    public void Start()
    {
        _stopping = false;
        Ready = false;

        // The stored state is read once per process and sent with its init.
        var source = _storage?.Load() ?? new JsonObject();

        try
        {
            var full = Path.GetFullPath(_main);
            var args = new List<string>
            {
                "--preserve-symlinks", "--preserve-symlinks-main",
                "--report-on-signal=false", "--report-on-fatalerror=false", "--report-uncaught-exception=false",
            };
            // Node's permission model: reads only from the runtime's directory and the scripts directory.
            if (UseNodePermissions)
            {
                args.Add("--permission");
                args.Add("--allow-fs-read=" + Path.GetDirectoryName(full));
                args.Add("--allow-fs-read=" + _scripts);
            }
            args.Add(full);
            args.Add(_scripts);
            if (RawScriptsForLayerTests)
            {
                args.Add("--raw-scripts");
            }

            var process = RuntimeProcess.Start(_node, args,
                _scripts,
                new[] { Path.GetDirectoryName(full)!, _scripts },
                Sandboxed);
            _stdin = process.StandardInput;
            _process = process;

            // Captured for this process: a pump only ever reads from the process it was started with.
            var thisProcess = process;

            var outPump = new Thread(() => Pump(thisProcess.StandardOutput, line => _lines.Enqueue(line)))
            {
                IsBackground = true,
                Name = "runtime stdout",
            };
            var errPump = new Thread(() => Pump(thisProcess.StandardError, line =>
            {
                // Into the runtime log, and queued as an error log event for the event loop.
                CoreLog.Runtime(line);
                _lines.Enqueue(JsonSerializer.Serialize(new { t = "log", level = "error", text = $"stderr: {line}" }));
            }))
            {
                IsBackground = true,
                Name = "runtime stderr",
            };

            // Finished pumps from the previous process are dropped here, or _pumps outgrows the processes.
            _pumps.Clear();
            _pumps.Add(outPump);
            _pumps.Add(errPump);
            outPump.Start();
            errPump.Start();

            Send(new { t = "init", storage = source, language = Language });
            Log($"started the scripts runtime (pid {process.Id}), node {_node} ({NodeSource}): {_main} {_scripts}");
        }
        catch (Exception e)
        {
            Log($"cannot start the scripts runtime ({_node}): {e.Message}");
            _process = null;

            // Arms a retry, so Watch starts it again after the backoff.
            _backoff.Lost((ulong)Environment.TickCount64, kicked: false);
        }
    }

    /// <summary>
    /// Start Node again once it has exited, paced by the backoff. Does nothing after <see cref="Dispose"/>.
    /// </summary>
    public void Watch(ulong nowMs)
    {
        if (_stopping)
        {
            return;
        }

        if (_process is not null && _process.HasExited)
        {
            // Let the pumps reach EOF before the replacement starts, bounded in case a descendant holds the pipe.
            foreach (var thread in _pumps)
            {
                thread.Join(500);
            }

            Log($"the scripts runtime exited (code {_process.ExitCode}): starting it again");

            // Only a non-zero exit is recorded as a crash.
            var code = _process.ExitCode;
            if (code != 0)
            {
                CrashJournal.RuntimeExited(_process.Id, _node, code);
            }

            _process.Dispose();
            _process = null;
            _stdin = null;
            Ready = false;
            _backoff.Lost(nowMs, kicked: false);
        }

        if (_process is null && _backoff.Due(nowMs))
        {
            Restarts++;
            Start();
        }
    }

    /// <summary>Deliver queued runtime lines to the event loop.</summary>
    public void Drain(Action<JsonObject> handle)
    {
        while (_lines.TryDequeue(out var line))
        {
            JsonObject? message;
            try   { message = JsonNode.Parse(line) as JsonObject; }
            catch (JsonException) { message = null; }

            if (message is null)
            {
                Log("runtime wrote a line that is not protocol: " + line);
                continue;
            }

            // Before the handler, so the handler already sees the runtime as ready.
            if ((string?)message["t"] == "ready")
            {
                Ready = true;
                _backoff.Connected();
            }

            handle(message);
        }
    }

    /// <summary>Send one line to Node, if it is running.</summary>
    public void Send(object message)
    {
        var stdin = _stdin;

        if (stdin is null)
        {
            return;
        }

        try
        {
            stdin.WriteLine(JsonSerializer.Serialize(message, Json));
        }
        catch (IOException)
        {
            // The process is going away; Watch notices the exit.
        }
    }

    /// <summary>Ask Node to leave, then end it. Safe to call twice.</summary>
    public void Dispose()
    {
        _stopping = true;

        var process = _process;
        _process = null;

        if (process is null)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                _stdin?.WriteLine("{\"t\":\"exit\"}");

                if (!process.WaitForExit(ExitGrace))
                {
                    process.Kill();
                }
            }
        }
        catch (Exception e) when (e is InvalidOperationException or IOException)
        {
            // Already gone, or its pipe already closed; either way there is nothing left to do.
        }
        finally
        {
            foreach (var thread in _pumps)
            {
                thread.Join(500);
            }

            process.Dispose();
        }
    }

    private static void Pump(StreamReader reader, Action<string> onLine)
    {
        try
        {
            while (reader.ReadLine() is { } line)
            {
                onLine(line);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // The process went away; nothing is left to read.
        }
    }

    private static void Log(string text)
    {
        // Into the run log and, time-stamped, into the runtime log.
        CoreLog.Write("scripts", text);
        CoreLog.Runtime($"{DateTime.Now:HH:mm:ss.fff} [scripts] {text}");
    }

    /// <summary>How long Node gets to leave after the exit message before it is killed.</summary>
    private const int ExitGrace = 1000;

    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };

    private readonly string _node;
    private readonly string _main;
    private readonly string _scripts;
    private readonly ConcurrentQueue<string> _lines = new();
    private readonly Backoff _backoff = new();

    private RuntimeProcess? _process;
    private StreamWriter? _stdin;
    private bool _stopping;
    // Two per running process, replaced by the next Start.
    private readonly List<Thread> _pumps = [];
    private readonly ScriptStorage? _storage;
}
