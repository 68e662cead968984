using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MeldeDor.Server.Network;

namespace MeldeDor.Tests.Server;

/// <summary>The built game server run as a process, the way an operator starts it: from a folder holding
/// its config, with <c>--no-node</c> unless it runs scripts, and free ports on 127.0.0.1. Dispose stops it and deletes the folder.</summary>
internal sealed class ServerProcess : IDisposable
{
    public static readonly HttpClient Http = new(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(10) };

    private static readonly object PortGate = new();
    private static int nextPort = 20000 + Environment.ProcessId % 2000 * 20;

    private readonly StringBuilder output = new();

    private ServerProcess(string dir, int gamePort, int bridgePort, string[] args, IDictionary<string, string> env)
    {
        Dir = dir;
        GamePort = gamePort;
        BridgePort = bridgePort;
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(typeof(GameServer).Assembly.Location);
        foreach (var a in args) start.ArgumentList.Add(a);
        foreach (var v in new[] { "HTTP_PROXY", "HTTPS_PROXY", "ALL_PROXY", "http_proxy", "https_proxy", "all_proxy", "MELDEDOR_RECORD", "MELDEDOR_NET_PROFILE" })
            start.Environment.Remove(v);
        foreach (var (name, value) in env) start.Environment[name] = value;
        Process = new Process { StartInfo = start };
        Process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        Process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        Process.Start();
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    public Process Process { get; }
    public string Dir { get; }
    public int GamePort { get; }
    public int BridgePort { get; }
    public int ShardPort => GamePort + 2;
    public string Entry => $"http://127.0.0.1:{GamePort}";
    public string Control => $"http://localhost:{BridgePort + 1}";

    public string Output { get { lock (output) return output.ToString(); } }

    /// <summary>Writes server.json (and whatever <paramref name="prepare"/> adds to the folder), then runs
    /// the server with the given arguments; the ports are passed on the command line.</summary>
    public static ServerProcess Run(string? config, Action<string>? prepare = null, params string[] args) =>
        Run(new Dictionary<string, string>(), config, prepare, args);

    /// <summary>Runs the server with these environment variables set.</summary>
    public static ServerProcess Run(IDictionary<string, string> env, string? config, Action<string>? prepare, params string[] args)
    {
        var dir = Directory.CreateTempSubdirectory("meldedor-server-").FullName;
        if (config != null) File.WriteAllText(Path.Combine(dir, "server.json"), config);
        prepare?.Invoke(dir);
        int port = FreePorts();
        // Node runs only for a --script start or a config naming the scripts folder
        string[] node = args.Contains("--script") || config?.Contains("scriptsPath") == true ? [] : ["--no-node"];
        string[] all = ["--config", Path.Combine(dir, "server.json"), .. node, "--log-dir", Path.Combine(dir, "logs"),
            "--port", port.ToString(), "--bridge-port", (port + 10).ToString(), .. args];
        return new ServerProcess(dir, port, port + 10, all, env);
    }

    /// <summary>Runs the server and waits until /status answers.</summary>
    public static Task<ServerProcess> Up(string config, Action<string>? prepare = null, params string[] args) =>
        Up(new Dictionary<string, string>(), config, prepare, args);

    public static async Task<ServerProcess> Up(IDictionary<string, string> env, string config, Action<string>? prepare, params string[] args)
    {
        var server = Run(env, config, prepare, args);
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline && !server.Process.HasExited)
        {
            try
            {
                await Http.GetStringAsync(server.Control + "/status");
                return server;
            }
            catch (HttpRequestException) { await Task.Delay(100); }
        }
        server.Dispose();
        throw new TimeoutException("the server did not come up:\n" + server.Output);
    }

    /// <summary>True once the output holds the text, false after the timeout.</summary>
    public async Task<bool> Printed(string text, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!Output.Contains(text))
        {
            if (DateTime.UtcNow > deadline) return false;
            await Task.Delay(50);
        }
        return true;
    }

    /// <summary>Asks for a shutdown and waits for the exit (kills it after 10 s); the folder stays.</summary>
    public void Stop()
    {
        if (!Process.HasExited)
        {
            try { Http.GetAsync(Control + "/shutdown").Wait(5000); } catch (Exception) { }
            if (!Process.WaitForExit(10000)) Process.Kill(true);
        }
        Process.WaitForExit();
    }

    public void Dispose()
    {
        Stop();
        Process.Dispose();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    /// <summary>A game port whose layout (TCP p, UDP p+1..p+3, TCP p+10, p+11) is free right now.</summary>
    private static int FreePorts()
    {
        lock (PortGate)
        {
            for (int tries = 0; tries < 200; tries++)
            {
                int p = nextPort;
                nextPort = nextPort > 60000 ? 20000 : nextPort + 20;
                if (Free(p, ProtocolType.Tcp) && Free(p + 1, ProtocolType.Udp) && Free(p + 2, ProtocolType.Udp)
                    && Free(p + 3, ProtocolType.Udp) && Free(p + 10, ProtocolType.Tcp) && Free(p + 11, ProtocolType.Tcp))
                    return p;
            }
            throw new InvalidOperationException("no free ports");
        }
    }

    private static bool Free(int port, ProtocolType protocol)
    {
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, protocol == ProtocolType.Tcp ? SocketType.Stream : SocketType.Dgram, protocol);
            s.Bind(new IPEndPoint(IPAddress.Loopback, port));
            return true;
        }
        catch (SocketException) { return false; }
    }
}
