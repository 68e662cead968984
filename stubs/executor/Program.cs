// Stand-in for the executor, the native component inside the game process, which cannot run here.
// It plays the game's side of the shared block (003_client/src/core/Executor/GxBlock.cs) and no
// more: it makes the block under the given name and keeps its heartbeat, publishes a world with a
// local player, reports the slots the core writes as shown, acks hello, answers calls from what
// they ask (object.create hands out free indexes) and answers a world reset with what it held.
//
//   dotnet run --project stubs/executor -- [--name <block name>] [--at x,y,z]
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using MeldeDor.Client.Executor;

namespace MeldeDor.Stubs.Executor;

internal static class Program
{
    static int Main(string[] args)
    {
        var name = GxBlock.DefaultName;
        var at = new GxVec3 { Z = 70f };
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--name") name = args[i + 1];
            else if (args[i] == "--at" && args[i + 1].Split(',') is [var x, var y, var z])
                at = new GxVec3 { X = Float(x), Y = Float(y), Z = Float(z) };
            else
            {
                Console.Error.WriteLine("usage: [--name <block name>] [--at x,y,z]");
                return 2;
            }
        }

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });

        using var game = new StandInExecutor(name, at);
        while (!stop.IsCancellationRequested)
        {
            game.Step(NowMs());
            Thread.Sleep(16);
        }

        return 0;
    }

    static float Float(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    // The clock the core's ExecutorLink.NowMs reads: milliseconds machine-wide.
    public static ulong NowMs() => (ulong)Environment.TickCount64;
}

internal sealed unsafe class StandInExecutor : IDisposable
{
    readonly string _name;
    readonly MemoryMappedFile _file;
    readonly MemoryMappedViewAccessor _view;
    readonly byte* _base;
    readonly EventWaitHandle? _toCore;
    readonly ulong _start = Program.NowMs();

    GxLocalPlayer _player;
    ulong _frame;
    uint _populationOff;
    uint _nextLocal;
    readonly bool[] _objects = new bool[256];
    readonly (uint Generation, uint Local)[] _players = new (uint, uint)[GxBlock.Slots];
    readonly (uint Generation, uint Local)[] _peds = new (uint, uint)[GxBlock.Slots];
    readonly (uint Generation, uint Local)[] _vehicles = new (uint, uint)[GxBlock.Slots];
    readonly Dictionary<int, ulong[]> _looks = new();

    GxHeader* Header => (GxHeader*)_base;

    public StandInExecutor(string name, GxVec3 at)
    {
        _name = name;
        _file = GxBlock.Open(name, true)!;
        _view = _file.CreateViewAccessor(0, GxBlock.Size);
        byte* p = null;
        _view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
        _base = p + _view.PointerOffset;
        if (OperatingSystem.IsWindows()) _toCore = new EventWaitHandle(false, EventResetMode.AutoReset, GxBlock.ToCoreEventName(name));

        _player = new GxLocalPlayer { Position = at, Health = 200, MaxHealth = 200, Flags = 1, Seat = 0xFF };

        // A block reused in place is wiped first: a core still attached sees the new epoch.
        Header->Magic = 0;
        new Span<byte>(_base + sizeof(GxHeader), GxBlock.Size - sizeof(GxHeader)).Clear();
        Header->Major = GxBlock.Major;
        Header->Minor = GxBlock.Minor;
        Header->ExecutorPid = (uint)Environment.ProcessId;
        Header->Features = GxFeature.Peds | GxFeature.Vehicles | GxFeature.Events;
        Header->Size = (ulong)GxBlock.Size;
        Header->ExecutorBeat = Program.NowMs();
        Volatile.Write(ref Header->Epoch, (ulong)DateTime.UtcNow.Ticks);
        Volatile.Write(ref Header->Magic, GxBlock.Magic);
        Log($"block '{name}' made{(OperatingSystem.IsWindows() ? string.Empty : " at " + GxBlock.PathOf(name))}, pid {Environment.ProcessId}, epoch {Header->Epoch}, ABI {GxBlock.Major}.{GxBlock.Minor}");
    }

    public void Step(ulong now)
    {
        Volatile.Write(ref Header->ExecutorBeat, now);
        var wrote = false;
        while (GxBlock.TryRead(_base + GxBlock.ToExecutor, out var frame, out var payload))
        {
            wrote |= OnMessage(frame, payload);
        }

        Show(now);
        Publish(now);
        if (wrote) _toCore?.Set();
    }

    bool OnMessage(GxFrame frame, byte[] payload)
    {
        switch (frame.Type)
        {
            case GxMessage.Hello:
                var hello = MemoryMarshal.Read<GxHello>(payload);
                Log($"hello from core pid {hello.CorePid} (ABI 1.{hello.Minor}, build '{Encoding.UTF8.GetString(payload.AsSpan(sizeof(GxHello)))}')");
                return Reply(GxMessage.HelloAck, 0, []);
            case GxMessage.PopulationOff:
                _populationOff = BitConverter.ToUInt32(payload);
                return false;
            case GxMessage.PlaybackMs:
                Log($"playback buffer {BitConverter.ToUInt32(payload)} ms");
                return false;
            case GxMessage.Call or GxMessage.CallForResult:
                var (status, cells) = Call(payload);
                if (frame.Type == GxMessage.Call) return false;
                var result = new GxResult { Status = status, CellCount = (uint)cells.Length };
                return Reply(GxMessage.Result, frame.CallId, [.. Bytes(ref result), .. MemoryMarshal.AsBytes(cells.AsSpan())]);
            case GxMessage.Reset:
                var done = Reset();
                Log($"world reset: {done.Puppets} puppets, {done.Vehicles} vehicles, {done.Objects} objects removed; weapons stay");
                return Reply(GxMessage.Reset, 0, Bytes(ref done));
            case GxMessage.ModelKeys:
                // Every model is in this game; its key is its hash under the game's own tag.
                var keys = MemoryMarshal.Cast<byte, uint>(payload).ToArray()
                    .Select(h => new GxModelKey { Hash = h, Key = h == 0 ? 0 : 1UL << 32 | h }).ToArray();
                return Reply(GxMessage.ModelKeys, 0, MemoryMarshal.AsBytes(keys.AsSpan()).ToArray());
            default:
                Log($"message {frame.Type} not known here");
                return false;
        }
    }

    static byte[] Bytes<T>(ref T value) where T : unmanaged => MemoryMarshal.AsBytes(new Span<T>(ref value)).ToArray();

    bool Reply(ushort type, uint callId, byte[] payload) => GxBlock.Write(_base + GxBlock.ToCore, type, callId, payload);

    /// <summary>One call, decoded as NativeCalls.Encode wrote it, answered from what it asks.</summary>
    (int Status, ulong[] Cells) Call(byte[] payload)
    {
        var call = MemoryMarshal.Read<GxCall>(payload);
        var rest = MemoryMarshal.Cast<byte, ulong>(payload.AsSpan(sizeof(GxCall)));
        var nameBytes = new byte[48 + call.TailCount * sizeof(ulong)];
        new Span<byte>(call.Name, 48).CopyTo(nameBytes);
        MemoryMarshal.AsBytes(rest[..call.TailCount]).CopyTo(nameBytes.AsSpan(48));
        var name = Encoding.ASCII.GetString(nameBytes, 0, call.NameLength);
        var c = rest.Slice(call.TailCount, call.CellCount).ToArray();
        ulong Cell(int i) => i < c.Length ? c[i] : 0;
        float F(ulong bits) => BitConverter.UInt32BitsToSingle((uint)bits);

        switch (name)
        {
            case "SET_ENTITY_HEALTH" when Cell(0) == Gx.Handle((uint)GxHandleKind.LocalPlayer, 0):
                _player.Health = Cell(2);
                return (0, []);
            case "player.setPosition":
                _player.Position = new GxVec3 { X = F(Cell(0)), Y = F(Cell(0) >> 32), Z = F(Cell(1)) };
                _player.Heading = F(Cell(2));
                return (0, []);
            case "input.freeze":
                Log(Cell(0) != 0 ? "input frozen" : "input free");
                return (0, []);
            case "object.create":
                var index = Array.IndexOf(_objects, false);
                if (index < 0) return (-2, []);
                _objects[index] = true;
                GxBlock.PushEvent(_base + GxBlock.Events, new GxEvent { Type = GxEventType.ObjectMade, T = Program.NowMs(), A = (uint)index, B = 1, C = (uint)Cell(4) });
                Log($"object.create: index {index} (key {Cell(0)})");
                return (0, [(ulong)index]);
            case "object.delete" when Cell(0) < 256:
                _objects[Cell(0)] = false;
                return (0, []);
            case "veh.setSlotLook" when Cell(0) < GxBlock.Slots:
                _looks[(int)Cell(0)] = c[1..];
                return (0, [0]);
            case "veh.getLook":
                var slot = Array.FindIndex(_vehicles, v => Gx.Handle((uint)GxHandleKind.LocalVehicle, v.Local) == Cell(0) && v.Local != 0);
                return slot >= 0 && _looks.TryGetValue(slot, out var look) ? (0, look) : (-2, []);
            case "veh.setState" or "veh.explode" or "veh.repair" or "veh.attachTrailer" or "veh.detachTrailer":
                return (0, []);
            default:
                Log($"call '{name}' not known here");
                return (-2, []);
        }
    }

    /// <summary>Everything this game holds goes; weapons stay, as they do in the game.</summary>
    GxResetDone Reset()
    {
        var done = new GxResetDone { NotReset = (uint)GxResetLeft.Weapons };
        for (var i = 0; i < GxBlock.Slots; i++)
        {
            done.Puppets += (_players[i].Local != 0 ? 1u : 0) + (_peds[i].Local != 0 ? 1u : 0);
            done.Vehicles += _vehicles[i].Local != 0 ? 1u : 0;
        }

        done.Objects = (uint)_objects.Count(o => o);
        Array.Clear(_objects);
        Array.Clear(_players);
        Array.Clear(_peds);
        Array.Clear(_vehicles);
        _looks.Clear();
        return done;
    }

    /// <summary>Every active slot is shown at its newest sample; an inactive one is not.</summary>
    void Show(ulong now)
    {
        for (var i = 0; i < GxBlock.Slots; i++)
        {
            GxBlock.ReadSlot(_base + GxBlock.PlayerSlots + i * GxBlock.PlayerSlotSize, out GxPlayerSlotHead p, out GxPlayerSample ps);
            Feedback(GxBlock.PlayerFeedback, i, Local(_players, i, p.Active != 0 && p.Count > 0, p.Generation), ps, now);

            GxBlock.ReadSlot(_base + GxBlock.PedSlots + i * GxBlock.PedSlotSize, out GxPedSlotHead d, out GxPlayerSample ds);
            Feedback(GxBlock.PedFeedback, i, Local(_peds, i, d.Active != 0 && d.Count > 0, d.Generation), ds, now);

            GxBlock.ReadSlot(_base + GxBlock.VehicleSlots + i * GxBlock.VehicleSlotSize, out GxVehicleSlotHead v, out GxVehicleSample _);
            var local = Local(_vehicles, i, v.Active != 0, v.Generation);
            ((GxVehicleFeedback*)(_base + GxBlock.VehicleFeedback))[i] = new GxVehicleFeedback
            {
                VehicleLocal = local, Shown = local != 0 ? 1u : 0, Settled = local != 0 ? 1u : 0,
            };
        }
    }

    /// <summary>The game's local handle for a slot's entity: a new one for each generation shown.</summary>
    uint Local((uint Generation, uint Local)[] held, int slot, bool shown, uint generation)
    {
        if (!shown) held[slot] = default;
        else if (held[slot].Local == 0 || held[slot].Generation != generation) held[slot] = (generation, ++_nextLocal);
        return held[slot].Local;
    }

    void Feedback(int section, int slot, uint local, in GxPlayerSample sample, ulong now)
    {
        var f = (GxPlayerFeedback*)(_base + section) + slot;
        GxBlock.BeginWrite(&f->Seq);
        f->Shown = local;
        f->ErrorM = 0;
        f->Body = local == 0 ? default : new GxPlayerShown { At = sample.Position, Heading = sample.Heading, T = now };
        GxBlock.EndWrite(&f->Seq);
    }

    void Publish(ulong now)
    {
        var w = (GxWorld*)(_base + GxBlock.World);
        GxBlock.BeginWrite(&w->Seq);
        w->Frame = ++_frame;
        w->Wall = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        w->GameTimer = (uint)(now - _start);
        w->TimeRate = 1f;
        w->Player = _player;
        w->CameraPosition = new GxVec3 { X = _player.Position.X, Y = _player.Position.Y - 5f, Z = _player.Position.Z + 2f };
        w->CameraFov = 50f;
        w->AspectRatio = 16f / 9f;
        w->RenderWidth = 1920;
        w->RenderHeight = 1080;
        w->PopulationOff = _populationOff;
        w->RemoteShown = (uint)_players.Count(p => p.Local != 0);
        w->Loadin = GxLoadin.Done;
        GxBlock.EndWrite(&w->Seq);
    }

    static void Log(string text) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [stand-in executor] {text}");

    public void Dispose()
    {
        Volatile.Write(ref Header->ExecutorBeat, 0);
        _view.SafeMemoryMappedViewHandle.ReleasePointer();
        _view.Dispose();
        _file.Dispose();
        _toCore?.Dispose();
        if (!OperatingSystem.IsWindows()) File.Delete(GxBlock.PathOf(_name));
        Log("block closed");
    }
}
