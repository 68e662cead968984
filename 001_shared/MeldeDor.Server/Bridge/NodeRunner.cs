/*
 * Starts the Node.js scripts as a child process configured from a NodeConfig, sending its output
 * to the console and keeping a rolling buffer of the last 30 lines. Start checks the scripts
 * folder, the entry file and any rooted executable path. It passes the bridge port, the streaming
 * range and an optional test script through environment variables, and hooks exit handling that
 * updates state and raises OnExited. Stop kills and disposes the process, and Dispose calls Stop
 * once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace MeldeDor.Server.Bridge;

/// <summary>Spawns the Node.js gameplay scripts as a child process.</summary>
public class NodeRunner : IDisposable
{
    private readonly NodeConfig config;
    private Process? nodeProcess;
    private bool isRunning;
    private bool disposed;
    public bool IsRunning    => isRunning;

    public event Action? OnExited;
    public int  ExitCode     { get; private set; }

    /// <summary>
    /// Shared by the stdout and stderr callbacks, which can run on different threads, so every
    /// access is locked.
    /// </summary>
    private readonly Queue<string> recent = new();

    /// <summary>Last stdout/stderr lines emitted by Node — diagnostic when it exits
    /// before the bridge ever connects.</summary>
    public IReadOnlyList<string> RecentOutput()
    {
        // Returns a copy taken under the lock, oldest line first, so callers can read it while
        // output keeps arriving.
        lock (recent) return recent.ToArray();
    }

    private void Remember(string line)
    {
        lock (recent)
        {
            // Keeps at most 30 lines, dropping the oldest first.
            recent.Enqueue(line);
            while (recent.Count > 30) recent.Dequeue();
        }
    }

    public NodeRunner(NodeConfig config) => this.config = config;

    public bool Start()
    {
        if (isRunning)
        {
            Console.WriteLine("[NodeRunner] Node.js is already running");
            return false;
        }

        try
        {
            var scriptsPath = GetScriptsPath();
            if (!Directory.Exists(scriptsPath))
            {
                Console.WriteLine($"[NodeRunner] Scripts directory not found: {scriptsPath}");
                return false;
            }

            // When a test script is set, test-runner.js in the scripts folder replaces the
            // configured entry point.
            var entryFile = string.IsNullOrEmpty(config.TestScript) ? config.EntryPoint : "test-runner.js";
            var entryPath = Path.Combine(scriptsPath, entryFile);
            if (!File.Exists(entryPath))
            {
                Console.WriteLine($"[NodeRunner] Entry script not found: {entryPath}");
                return false;
            }

            Console.WriteLine($"[NodeRunner] Starting Node.js from: {scriptsPath}");

            var nodeArgs = new System.Collections.Generic.List<string>();
            // ExtraArgs is added as one raw string, so it may hold several space-separated
            // options. All arguments are joined with spaces, with the entry file last.
            if (!string.IsNullOrEmpty(config.ExtraArgs)) nodeArgs.Add(config.ExtraArgs);
            // Surface library/Node-runtime deprecations in the log instead of hiding them.
            if (config.TraceWarnings)
            {
                nodeArgs.Add("--trace-deprecation");
                nodeArgs.Add("--trace-warnings");
            }
            nodeArgs.Add(entryFile);
            var arguments = string.Join(" ", nodeArgs);

            var execPath = config.Executable;
            // Only a rooted path is checked here. A bare name is left for Process.Start to
            // resolve, and a failure there ends in the catch below.
            if (Path.IsPathRooted(execPath))
            {
                if (!File.Exists(execPath))
                {
                    Console.WriteLine($"[NodeRunner] Node.js not found at: {execPath}");
                    return false;
                }
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = execPath,
                Arguments = arguments,
                WorkingDirectory = scriptsPath,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            // Environment values are strings. The streaming range below uses the invariant culture
            // so that its decimal separator does not depend on the server's locale.
            startInfo.EnvironmentVariables["BRIDGE_PORT"] = config.BridgePort.ToString();
            // Pass the game server's streaming range so Node uses the same distance.
            startInfo.EnvironmentVariables["STREAM_DISTANCE"] =
                Network.SpatialGrid.StreamingRange.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Test-mode scripts travel via env, not the command line.
            if (!string.IsNullOrEmpty(config.TestScript))
            {
                // Base64 keeps the script text intact as a single environment value whatever
                // newlines or quotes it contains.
                var encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(config.TestScript));
                startInfo.EnvironmentVariables["TEST_SCRIPT_B64"] = encoded;
                Console.WriteLine("[NodeRunner] Test mode: script passed via TEST_SCRIPT_B64");
            }

            // Releases any process object from an earlier run before replacing it.
            nodeProcess?.Dispose();
            nodeProcess = new Process { StartInfo = startInfo, EnableRaisingEvents = true };

            nodeProcess.OutputDataReceived += (_, args) =>
            {
                if (!string.IsNullOrEmpty(args.Data)) {
                    Remember(args.Data);
                    Console.WriteLine($"[Node.js] {args.Data}");
                }
            };

            nodeProcess.ErrorDataReceived += (_, args) =>
            {
                if (!string.IsNullOrEmpty(args.Data)) {
                    Remember(args.Data);
                    Console.WriteLine($"[Node.js ERROR] {args.Data}");
                }
            };

            nodeProcess.Exited += (_, _) =>
            {
                // The handler reads the field, which Stop may already have disposed or set to
                // null. Those two exceptions are swallowed, and ExitCode then keeps its previous
                // value. The parameterless WaitForExit also waits until the redirected output has
                // been fully read.
                try { nodeProcess.WaitForExit(); ExitCode = nodeProcess.ExitCode; } catch (Exception ex) when (ex is InvalidOperationException or NullReferenceException) { /* process handle released */ }
                Console.WriteLine($"[NodeRunner] Node.js process exited (code {ExitCode})");
                isRunning = false;
                OnExited?.Invoke();
            };

            // The async line readers can begin only after Start, and the handlers are attached
            // before them so that no line is missed.
            nodeProcess.Start();
            nodeProcess.BeginOutputReadLine();
            nodeProcess.BeginErrorReadLine();
            isRunning = true;

            Console.WriteLine($"[NodeRunner] Started Node.js (PID: {nodeProcess.Id})");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NodeRunner] Failed to start Node.js: {ex.Message}");
            nodeProcess?.Dispose();
            nodeProcess = null;
            return false;
        }
    }

    public void Stop()
    {
        if (nodeProcess != null)
            try
            {
                if (!nodeProcess.HasExited)
                {
                    // Waits at most two seconds after Kill. The finally block disposes the process
                    // and clears state whether this succeeds, fails, or finds the process already
                    // exited.
                    nodeProcess.Kill();
                    nodeProcess.WaitForExit(2000);
                    Console.WriteLine("[NodeRunner] Node.js stopped");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[NodeRunner] Error stopping Node.js: {ex.Message}");
            }
            finally
            {
                nodeProcess.Dispose();
                nodeProcess = null;
                isRunning = false;
            }
    }

    private string GetScriptsPath()
    {
        var path = config.ScriptsPath;
        if (!Path.IsPathRooted(path)) path = Path.GetFullPath(path);
        return path;
    }

    public void Dispose()
    {
        if (disposed) return;
        // The flag is set before calling Stop, so repeated Dispose calls do nothing.
        disposed = true;
        Stop();
    }
}
