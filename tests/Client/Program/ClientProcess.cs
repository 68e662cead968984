using System.Diagnostics;
using System.Text.Json.Nodes;
using MeldeDor.Client.Executor;
using MeldeDor.Tests.Client.Executor;
using MeldeDor.Tests.Server;

namespace MeldeDor.Tests.Client.Standalone;

/// <summary>
/// The built client run as the launcher runs it: a process with its options on the command line, its
/// MELDEDOR-EVENT lines read from stdout, a leave written to its stdin. Its files go to a folder of its
/// own (logs, resources, storage, game lock); Dispose closes its stdin, stops it and deletes the folder.
/// </summary>
internal sealed class ClientProcess : IDisposable
{
    private readonly Process process;
    private readonly List<string> lines = new();
    private bool disposed;

    private ClientProcess(string dir, ProcessStartInfo start)
    {
        Dir = dir;
        process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Dir { get; }

    public string Output { get { lock (lines) return string.Join('\n', lines); } }

    /// <summary>The player id the server welcomed this client with.</summary>
    public uint PlayerId => uint.Parse(Output.Split("[core] welcome: player ")[1].Split('\n')[0]);

    /// <summary>Starts the client against the server, on the stand-in's block (none: --no-executor);
    /// <paramref name="holder"/> is the game lock's holder file, when there is one.</summary>
    public static ClientProcess Start(ServerProcess server, StandIn? game, string? holder = null, (string Name, string Value)[]? env = null, params string[] args)
    {
        var dir = Directory.CreateTempSubdirectory("meldedor-client-").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "lock"));
        if (holder != null) File.WriteAllText(Path.Combine(dir, "lock", "game.holder"), holder);

        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        string[] all = [Path.Combine(AppContext.BaseDirectory, "MeldeDor.Client.dll"), "--port", server.GamePort.ToString(),
            "--resources", Path.Combine(dir, "resources"), "--storage", Path.Combine(dir, "storage"),
            .. game == null ? ["--no-executor"] : new[] { "--executor", game.Name }, .. args];
        foreach (var a in all) start.ArgumentList.Add(a);
        foreach (var name in start.Environment.Keys.Where(k => k.StartsWith("MELDEDOR_") || k.EndsWith("_proxy", StringComparison.OrdinalIgnoreCase)).ToList())
            start.Environment.Remove(name);
        start.Environment["MELDEDOR_LOG_DIR"] = Path.Combine(dir, "logs");
        start.Environment["MELDEDOR_GAME_LOCK_DIR"] = Path.Combine(dir, "lock");
        foreach (var (name, value) in env ?? []) start.Environment[name] = value;
        return new ClientProcess(dir, start);
    }

    /// <summary>The nth launcher event that matches, once it is printed.</summary>
    public JsonObject Event(Func<JsonObject, bool> match, int nth = 1, int timeoutMs = 20000)
    {
        JsonObject? found = null;
        Assert.True(StandIn.Until(() =>
        {
            string[] events;
            lock (lines) events = lines.Where(l => l.StartsWith("MELDEDOR-EVENT ")).ToArray();
            found = events.Select(l => (JsonObject)JsonNode.Parse(l["MELDEDOR-EVENT ".Length..])!).Where(match).Skip(nth - 1).FirstOrDefault();
            return found != null;
        }, timeoutMs), "no such event in:\n" + Output);
        return found!;
    }

    public JsonObject Event(string name, string? stage = null, int nth = 1) =>
        Event(e => (string?)e["event"] == name && (stage == null || (string?)e["stage"] == stage), nth);

    public bool Printed(string text, int timeoutMs = 20000) => StandIn.Until(() => Output.Contains(text), timeoutMs);

    public void Say(string line) => process.StandardInput.WriteLine(line);

    public void CloseInput() => process.StandardInput.Close();

    public int Exit(int timeoutMs = 20000)
    {
        Assert.True(process.WaitForExit(timeoutMs), "the client did not exit:\n" + Output);
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>The players the core wrote into the stand-in's slots: id, newest position, and whether the stand-in shows them.</summary>
    public static unsafe List<(uint Id, GxVec3 At, bool Shown)> Slots(StandIn game)
    {
        using var file = GxBlock.Open(game.Name, false)!;
        using var view = file.CreateViewAccessor(0, GxBlock.Size);
        byte* p = null;
        view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
        try
        {
            var found = new List<(uint, GxVec3, bool)>();
            var block = p + view.PointerOffset;
            for (var i = 0; i < GxBlock.Slots; i++)
            {
                if (GxBlock.ReadSlot(block + GxBlock.PlayerSlots + i * GxBlock.PlayerSlotSize, out GxPlayerSlotHead head, out GxPlayerSample sample)
                    && head.Active != 0 && head.Count > 0
                    && GxBlock.Read(block + GxBlock.PlayerFeedback + i * sizeof(GxPlayerFeedback), out GxPlayerFeedback shown))
                    found.Add((head.PlayerId, sample.Position, shown.Shown != 0));
            }
            return found;
        }
        finally
        {
            view.SafeMemoryMappedViewHandle.ReleasePointer();
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (!process.HasExited)
        {
            try { process.StandardInput.Close(); } catch (IOException) { }
            if (!process.WaitForExit(5000)) process.Kill(true);
        }
        process.WaitForExit();
        process.Dispose();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
