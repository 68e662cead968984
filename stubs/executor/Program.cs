// Stand-in for the executor, the native component inside the game process, which cannot run here.
// It plays the game's side of the shared block (003_client/MeldeDor.Client/Executor/GxBlock.cs) and no
// more: it makes the block under the given name and keeps its heartbeat, publishes a world with a
// local player, reports the slots the core writes as shown, acks hello, answers calls from what
// they ask (object.create hands out free indexes) and answers a world reset with what it held.
// The player's actions come as lines on stdin (StandInExecutor.Do).
//
//   dotnet run --project stubs/executor -- [--name <block name>] [--at x,y,z]
using System.Collections.Concurrent;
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

        var actions = new ConcurrentQueue<string>();
        new Thread(() => { while (Console.ReadLine() is { } line) actions.Enqueue(line); }) { IsBackground = true }.Start();

        using var game = new StandInExecutor(name, at);
        while (!stop.IsCancellationRequested)
        {
            while (actions.TryDequeue(out var line)) game.Do(line);
            game.Step(NowMs());
            Thread.Sleep(16);
        }

        return 0;
    }

    public static float Float(string s) => float.Parse(s, CultureInfo.InvariantCulture);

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
    GxLocalVehicle _vehicle;
    GxEvent? _made;
    ulong _frame;
    uint _populationOff;
    uint _nextLocal;
    uint _hits;
    bool _printSlots;

    // The look player.getLook answers, until a `look` line: valid (version 1 in c1's high word, a model in c2).
    ulong[] _look = [0, 1UL << 32, 0x705E61F2];
    readonly GxVec3?[] _objects = new GxVec3?[256];
    readonly (uint Generation, uint Local)[] _players = new (uint, uint)[GxBlock.Slots];
    readonly (uint Generation, uint Local)[] _peds = new (uint, uint)[GxBlock.Slots];
    readonly (uint Generation, uint Local)[] _vehicles = new (uint, uint)[GxBlock.Slots];
    readonly Dictionary<(string Kind, int Slot), ulong[]> _looks = new();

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

    /// <summary>One of the player's actions, a line from stdin: it does to the block what the game would.</summary>
    public void Do(string line)
    {
        try
        {
            switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                case ["at", var xyz, .. var heading] when xyz.Split(',') is [var x, var y, var z]:
                    _player.Position = new GxVec3(Program.Float(x), Program.Float(y), Program.Float(z));
                    if (heading is [var h]) _player.Heading = Program.Float(h);
                    break;
                case ["enter", var s, .. var seat] when int.Parse(s) is >= 0 and < GxBlock.Slots and var slot && _vehicles[slot].Local != 0:
                    GxBlock.ReadSlot(_base + GxBlock.VehicleSlots + slot * GxBlock.VehicleSlotSize, out GxVehicleSlotHead _, out GxVehicleSample v);
                    _vehicle = new GxLocalVehicle { VehicleLocal = _vehicles[slot].Local, Position = v.Position, Rotation = v.Rotation, Health = v.Health, EngineHealth = v.EngineHealth };
                    (_player.VehicleLocal, _player.Seat) = (_vehicle.VehicleLocal, seat is [var n] ? byte.Parse(n) : (byte)0);
                    break;
                case ["exit"]:
                    (_vehicle, _player.VehicleLocal, _player.Seat) = (default, 0, 0xFF);
                    break;
                case ["hit", var s, var damage] when int.Parse(s) is >= 0 and < GxBlock.Slots and var slot && _players[slot].Local != 0:
                    GxBlock.ReadSlot(_base + GxBlock.PlayerSlots + slot * GxBlock.PlayerSlotSize, out GxPlayerSlotHead _, out GxPlayerSample p);
                    var e = new GxEvent { Id = ++_hits, T = Program.NowMs() };
                    GxBlock.PushEvent(_base + GxBlock.Events, e with { Type = GxEventType.Hit, A = (uint)GxHandleKind.RemotePlayer, B = (uint)slot, C = _player.Weapon, F = Program.Float(damage) });
                    GxBlock.PushEvent(_base + GxBlock.Events, e with { Type = GxEventType.HitPart, Point = p.Position });
                    GxBlock.PushEvent(_base + GxBlock.Events, e with { Type = GxEventType.HitBy, A = (uint)GxHandleKind.LocalPlayer });
                    break;
                case ["look", var cells] when cells.Split(',') is [var c0, var c1, var c2]:
                    _look = [Hex(c0), Hex(c1), Hex(c2)];
                    break;
                case ["slots"]:
                    _printSlots = true;
                    break;
                default:
                    Log($"'{line}': no such action, or nothing shown in that slot (at x,y,z [heading] | enter <vehicle slot> [seat] | exit | hit <player slot> <damage> | look c0,c1,c2 | slots)");
                    break;
            }
        }
        catch (Exception e) when (e is FormatException or OverflowException)
        {
            Log($"'{line}': {e.Message}");
        }
    }

    static ulong Hex(string s) => ulong.Parse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);

    static string Hex(ulong[]? cells) => cells is null ? "none" : string.Join(',', cells.Select(c => c.ToString("x")));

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
                var result = new GxResult { Status = status, CellCount = (uint)cells.Length };
                var wrote = frame.Type == GxMessage.CallForResult && Reply(GxMessage.Result, frame.CallId, [.. Bytes(ref result), .. MemoryMarshal.AsBytes(cells.AsSpan())]);

                // An object's "made" event follows the call's result.
                if (_made is { } made) GxBlock.PushEvent(_base + GxBlock.Events, made);
                _made = null;
                return wrote;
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
                var index = Array.IndexOf(_objects, null);
                if (index < 0) return (-2, []);
                _objects[index] = new GxVec3(F(Cell(1)), F(Cell(1) >> 32), F(Cell(2)));
                _made = new GxEvent { Type = GxEventType.ObjectMade, T = Program.NowMs(), A = (uint)index, B = 1, C = (uint)Cell(4) };
                Log($"object.create: index {index} (key {Cell(0)})");
                return (0, [(ulong)index]);
            case "object.delete" when Cell(0) < 256:
                _objects[Cell(0)] = null;
                return (0, []);
            case "veh.setSlotLook" or "player.setSlotLook" or "ped.setSlotLook" when Cell(0) < GxBlock.Slots:
                _looks[(name[..name.IndexOf('.')], (int)Cell(0))] = c[1..];
                Log($"{name}: slot {Cell(0)}, look {Hex(c[1..])}");
                return (0, [0]);
            case "veh.getLook":
                var slot = Array.FindIndex(_vehicles, v => Gx.Handle((uint)GxHandleKind.LocalVehicle, v.Local) == Cell(0) && v.Local != 0);
                return slot >= 0 && _looks.TryGetValue(("veh", slot), out var look) ? (0, look) : (-2, []);
            case "player.getLook" when Cell(0) == Gx.Handle((uint)GxHandleKind.LocalPlayer, 0):
                return (0, _look);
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

        done.Objects = (uint)_objects.Count(o => o is not null);
        Array.Clear(_objects);
        Array.Clear(_players);
        Array.Clear(_peds);
        Array.Clear(_vehicles);
        _looks.Clear();
        return done;
    }

    /// <summary>Every active slot is shown at its newest sample; an inactive one is not. After a `slots` line, each is printed.</summary>
    void Show(ulong now)
    {
        for (var i = 0; i < GxBlock.Slots; i++)
        {
            GxBlock.ReadSlot(_base + GxBlock.PlayerSlots + i * GxBlock.PlayerSlotSize, out GxPlayerSlotHead p, out GxPlayerSample ps);
            Feedback(GxBlock.PlayerFeedback, i, Local(_players, i, p.Active != 0 && p.Count > 0, p.Generation), ps, now);

            GxBlock.ReadSlot(_base + GxBlock.PedSlots + i * GxBlock.PedSlotSize, out GxPedSlotHead d, out GxPlayerSample ds);
            Feedback(GxBlock.PedFeedback, i, Local(_peds, i, d.Active != 0 && d.Count > 0, d.Generation), ds, now);

            GxBlock.ReadSlot(_base + GxBlock.VehicleSlots + i * GxBlock.VehicleSlotSize, out GxVehicleSlotHead v, out GxVehicleSample vs);
            var local = Local(_vehicles, i, v.Active != 0, v.Generation);
            ((GxVehicleFeedback*)(_base + GxBlock.VehicleFeedback))[i] = new GxVehicleFeedback
            {
                VehicleLocal = local, Shown = local != 0 ? 1u : 0, Settled = local != 0 ? 1u : 0,
            };

            if (!_printSlots) continue;
            if (_players[i].Local != 0) Log($"player slot {i}: player {p.PlayerId} at {ps.Position}, look {Hex(_looks.GetValueOrDefault(("player", i)))}");
            if (local != 0) Log($"vehicle slot {i}: vehicle {v.VehicleId} at {vs.Position}, look {Hex(_looks.GetValueOrDefault(("veh", i)))}");
            if (_peds[i].Local != 0) Log($"ped slot {i}: ped {d.PedId} at {ds.Position}, look {Hex(_looks.GetValueOrDefault(("ped", i)))}");
            if (_objects[i] is { } o) Log($"object {i} at {o}");
        }

        _printSlots = false;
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
        w->Vehicle = _vehicle;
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
