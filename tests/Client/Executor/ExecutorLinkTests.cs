using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using MeldeDor.Client.Executor;
using MeldeDor.Client.Scripts;
using MeldeDor.Client.Sync;

namespace MeldeDor.Tests.Client.Executor;

/// <summary>The stand-in executor (stubs/executor) as a process, making its block under a name of its own.</summary>
public class StandIn : IDisposable
{
    public string Name { get; } = "md-test-" + Guid.NewGuid().ToString("N")[..12];
    readonly List<Process> _started = [];
    readonly StringBuilder _output = new();

    /// <summary>What the stand-ins printed: the calls they took, among others.</summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    public Process Start()
    {
        var host = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath! : "dotnet";
        var info = new ProcessStartInfo(host) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "MeldeDor.Stubs.Executor.dll"), "--name", Name, "--at", "1,2,3" })
            info.ArgumentList.Add(a);
        var p = Process.Start(info)!;
        p.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        _started.Add(p);
        return p;
    }

    /// <summary>A line to the last stand-in started: one of its player's actions.</summary>
    public void Say(string line) => _started[^1].StandardInput.WriteLine(line);

    /// <summary>A link attached to the stand-in's block once the stand-in has made it.</summary>
    internal ExecutorLink Attach()
    {
        var link = new ExecutorLink(Name);
        Assert.True(Until(() => link.TryAttach(out _) && link.ExecutorBeat != 0), "the stand-in's block never came up");
        return link;
    }

    public static bool Until(Func<bool> done, int ms = 10000)
    {
        var until = Environment.TickCount64 + ms;
        while (!done())
        {
            if (Environment.TickCount64 > until) return false;
            Thread.Sleep(5);
        }
        return true;
    }

    public void Dispose()
    {
        foreach (var p in _started)
        {
            if (!p.HasExited) p.Kill();
            p.WaitForExit(5000);
            p.Dispose();
        }
        if (!OperatingSystem.IsWindows()) File.Delete(GxBlock.PathOf(Name));
    }
}

public sealed class RunningStandIn : StandIn
{
    public RunningStandIn() => Start();
}

public sealed class ExecutorLinkTests(RunningStandIn game) : IClassFixture<RunningStandIn>
{
    readonly StandIn _game = game;

    /// <summary>Messages from the executor, kept whole.</summary>
    static List<(ushort Type, uint CallId, byte[] Payload)> Drain(ExecutorLink link)
    {
        var got = new List<(ushort, uint, byte[])>();
        link.Receive((type, callId, payload) => got.Add((type, callId, payload.ToArray())));
        return got;
    }

    static (ushort Type, uint CallId, byte[] Payload) Await(ExecutorLink link, ushort type)
    {
        var got = new List<(ushort Type, uint CallId, byte[] Payload)>();
        Assert.True(StandIn.Until(() => { got.AddRange(Drain(link)); return got.Any(m => m.Type == type); }), $"no message {type} from the executor");
        return got.First(m => m.Type == type);
    }

    [Fact]
    public void Attaches_reads_the_header_and_the_world_and_a_guard_refuses()
    {
        using var refused = new ExecutorLink(_game.Name) { Guard = pid => $"refusing to attach: pid {pid}" };
        using var link = _game.Attach();

        Assert.False(refused.TryAttach(out var why));
        Assert.False(refused.Attached);
        Assert.Equal($"refusing to attach: pid {link.ExecutorPid}", why);

        Assert.Equal(GxBlock.Minor, link.ExecutorMinor);
        Assert.False(link.EpochChanged);
        var beat = link.ExecutorBeat;
        Assert.InRange(ExecutorLink.NowMs() - beat, 0UL, 2000UL);
        Assert.True(StandIn.Until(() => link.ReadWorld(out var w) && w.Frame > 0));
        Assert.True(link.ReadWorld(out var world));
        Assert.Equal((1f, 2f, 3f), (world.Player.Position.X, world.Player.Position.Y, world.Player.Position.Z));
        Assert.True(GxLoadin.Over(world.Loadin));
    }

    [Fact]
    public void A_killed_executor_beats_no_more_and_a_new_one_changes_the_epoch()
    {
        using var game = new StandIn();
        var first = game.Start();
        using var link = game.Attach();
        Assert.Equal((uint)first.Id, link.ExecutorPid);

        first.Kill();
        first.WaitForExit(5000);
        var beat = link.ExecutorBeat;
        Thread.Sleep(100);
        Assert.Equal(beat, link.ExecutorBeat);
        Assert.True(ExecutorLink.NowMs() > beat);

        var second = game.Start();
        Assert.True(StandIn.Until(() => link.EpochChanged), "the new executor's epoch was not seen");
        link.Detach();
        using var again = game.Attach();
        Assert.Equal((uint)second.Id, again.ExecutorPid);
    }

    [Fact]
    public unsafe void A_slot_write_reads_back_whole_under_the_seqlock()
    {
        using var link = _game.Attach();
        using var file = GxBlock.Open(_game.Name, false)!;
        using var view = file.CreateViewAccessor(0, GxBlock.Size);
        byte* p = null;
        view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
        var slot = p + view.PointerOffset + GxBlock.PlayerSlots + 7 * GxBlock.PlayerSlotSize;

        // Every field of write k carries k, and each write is a new generation, so each one
        // overwrites the sample read: a read that mixes two writes shows it.
        var writing = true;
        var writer = new Thread(() =>
        {
            for (uint k = 1; Volatile.Read(ref writing) && k < 2_000_000; k++)
            {
                var s = new GxPlayerSample { T = k, Position = new GxVec3 { X = k, Y = k, Z = k }, Heading = k, Weapon = k, Aim = k };
                link.WritePlayer(7, 70, 1000 + k % 3, k, in s);
            }
        });
        var reads = 0;
        try
        {
            writer.Start();
            for (var until = Environment.TickCount64 + 300; Environment.TickCount64 < until && writer.IsAlive;)
            {
                if (!GxBlock.ReadSlot(slot, out GxPlayerSlotHead head, out GxPlayerSample s) || s.T == 0) continue;
                reads++;
                Assert.Equal((1u, 70u, 1000 + head.Model % 3, 1u, head.Model, head.Model, head.Model, head.Model),
                    (head.Active, head.PlayerId, (ulong)head.Generation, head.Count, s.T, (ulong)s.Position.Z, (ulong)s.Heading, (ulong)s.Aim));
            }
        }
        finally
        {
            Volatile.Write(ref writing, false);
            writer.Join();
        }

        Assert.True(reads > 10, $"{reads} whole reads");
        link.DeactivatePlayer(7);
        Assert.True(GxBlock.ReadSlot(slot, out GxPlayerSlotHead gone, out GxPlayerSample _));
        Assert.Equal(0u, gone.Active);
        view.SafeMemoryMappedViewHandle.ReleasePointer();
    }

    [Fact]
    public void Hello_goes_out_and_its_ack_comes_back()
    {
        using var link = _game.Attach();
        Drain(link);
        Assert.True(link.SendHello("test-build"));
        Assert.Equal(0u, Await(link, GxMessage.HelloAck).CallId);
    }

    [Fact]
    public void A_shown_slot_is_reported_by_the_executor()
    {
        using var link = _game.Attach();
        var sample = new GxPlayerSample { T = ExecutorLink.NowMs(), Position = new GxVec3 { X = 10, Y = 20, Z = 30 }, Heading = 1.5f };
        link.WritePlayer(3, 33, link.PlayerGeneration(3) + 1, 99, in sample);

        Assert.True(StandIn.Until(() => link.PlayerFeedback(3).Shown != 0));
        Assert.True(link.TryPlayerShown(3, out var shown, out var unixMs));
        Assert.Equal((10f, 20f, 30f, 1.5f), (shown.At.X, shown.At.Y, shown.At.Z, shown.Heading));
        Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - unixMs, 0, 5000);

        link.DeactivatePlayer(3);
        Assert.True(StandIn.Until(() => link.PlayerFeedback(3).Shown == 0));
        Assert.False(link.TryPlayerShown(3, out _, out _));
    }

    [Theory]
    [InlineData(168, 17)]  // a 168 character name takes 15 cells of its own
    [InlineData(10, 32)]
    public unsafe void Encode_lays_out_the_name_and_the_cells(int nameLength, int cells)
    {
        var name = new string('N', nameLength);
        var payload = NativeCalls.Encode(name, Enumerable.Range(1, cells).Select(i => (ulong)i).ToArray(), true, 8, 4);
        var call = MemoryMarshal.Read<GxCall>(payload);
        var tail = NativeCalls.TailCells(name);
        Assert.Equal(sizeof(GxCall) + (tail + cells) * 8, payload.Length);
        Assert.Equal((nameLength, cells, tail, 8, 4 | GxCallFlag.Handles),
            ((int)call.NameLength, (int)call.CellCount, (int)call.TailCount, (int)call.Results, call.Flags));
        Assert.Equal((ulong)cells, BitConverter.ToUInt64(payload, payload.Length - 8));
    }

    [Fact]
    public void A_scripts_call_is_answered_under_its_script_id_and_the_object_made_event_follows()
    {
        using var link = _game.Attach();
        Drain(link);
        var natives = new NativeCalls();
        var m = JsonNode.Parse("""{"t":"native","id":41,"name":"object.create","cells":["5","0","0","0","77"],"results":1}""")!.AsObject();

        Assert.Equal(0, natives.Send(link, true, m, ExecutorLink.NowMs(), out var scriptId));
        Assert.Equal(41, scriptId);
        var (_, callId, payload) = Await(link, GxMessage.Result);
        var answer = natives.Complete(callId, payload);

        Assert.NotNull(answer);
        Assert.Equal((41L, 0), (answer.Value.ScriptId, answer.Value.Status));
        var index = uint.Parse(Assert.Single(answer.Value.Cells));
        Assert.InRange(index, 0u, 255u);
        Assert.Null(natives.Complete(callId, payload));
        Assert.Equal(0, natives.Waiting);

        link.OpenEvents();
        Assert.True(link.HasEvents);
        var made = MemoryMarshal.Read<GxEvent>(Await(link, GxMessage.Events).Payload);
        Assert.Equal((GxEventType.ObjectMade, index, 1u, 77u), (made.Type, made.A, made.B, made.C));
    }

    [Fact]
    public void Model_keys_are_asked_of_the_executor_and_resolved()
    {
        using var link = _game.Attach();
        Drain(link);
        var keys = new ModelKeys();
        var resolved = new List<(uint, ulong)>();
        keys.Resolved += (h, k) => resolved.Add((h, k));
        var hash = ModelKeys.Hash("Adder");
        Assert.Equal(0xB779A091u, hash); // the game's own hash of "adder"

        keys.Want(hash);
        keys.Pump((type, payload, callId) => link.Send(type, payload, callId), true, ExecutorLink.NowMs());
        keys.OnKeys(Await(link, GxMessage.ModelKeys).Payload);

        Assert.True(keys.TryGet(hash, out var key));
        Assert.NotEqual(0UL, key);
        Assert.Equal(new[] { (hash, key) }, resolved);
    }

    [Fact]
    public void A_world_reset_reports_what_the_executor_held_or_gives_up_unanswered()
    {
        using var link = _game.Attach();
        Drain(link);
        var sample = new GxPlayerSample { T = ExecutorLink.NowMs(), Position = new GxVec3 { X = 1 } };
        link.WritePlayer(5, 55, link.PlayerGeneration(5) + 1, 99, in sample);
        Assert.True(StandIn.Until(() => link.PlayerFeedback(5).Shown != 0));

        var reset = new WorldReset();
        GxSend send = (type, payload, callId) => link.Send(type, payload, callId);
        var now = ExecutorLink.NowMs();
        reset.Begin(now + 1, send);
        reset.Pump(now, send);   // the core's step read its clock before the reset began
        Assert.True(reset.Active);
        var outcome = reset.OnDone(Await(link, GxMessage.Reset).Payload);
        link.DeactivatePlayer(5);

        Assert.False(reset.Active);
        Assert.Same(outcome, reset.Last);
        Assert.Equal(ResetState.Clean, outcome!.State);
        Assert.True(outcome.Counts.Puppets >= 1);
        Assert.True(outcome.WeaponsSurvive);

        reset.Begin(1000, (_, _, _) => false);
        reset.Pump(1000 + WorldReset.AnswerMs, send);
        Assert.Equal(ResetState.Failed, reset.Last!.State);
        Assert.Null(reset.OnDone(new byte[32]));
    }
}
