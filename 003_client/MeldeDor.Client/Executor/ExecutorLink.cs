using System.IO.MemoryMappedFiles;
using System.Text;

namespace MeldeDor.Client.Executor;

/// <summary>One message from the executor: its number, the call it answers (0 for none), its payload.</summary>
internal delegate void GxReceive(ushort type, uint callId, ReadOnlySpan<byte> payload);

/// <summary>
/// The core's side of the block it shares with the executor inside the game process
/// (layout: GxBlock.cs): the header and both heartbeats, the world under its seqlock, the
/// slots the core writes and the feedback the executor writes back, and a ring of messages
/// each way plus the executor's events area.
/// </summary>
internal sealed unsafe class ExecutorLink : IPlayerSlots, IPedSlots, IVehicleSlots, IDisposable
{
    readonly string _name;
    MemoryMappedFile? _file;
    MemoryMappedViewAccessor? _view;
    byte* _base;

    public ExecutorLink(string? sharedMemory) => _name = sharedMemory ?? GxBlock.DefaultName;

    /// <summary>Asked with the executor's pid before attaching: a refusal, or null to attach.</summary>
    public Func<uint, string?>? Guard { get; init; }

    /// <summary>The machine-wide millisecond clock both sides stamp with.</summary>
    public static ulong NowMs() => (ulong)Environment.TickCount64;

    public bool Attached => _base != null;
    public uint ExecutorMinor { get; private set; }
    public uint ExecutorPid { get; private set; }

    /// <summary>The block's epoch when it was attached.</summary>
    public ulong Epoch { get; private set; }

    /// <summary>Whether the executor re-initialised its block since the attach.</summary>
    public bool EpochChanged => Attached && Volatile.Read(ref Header->Epoch) != Epoch;

    /// <summary>The executor's last beat (NowMs), 0 once it closed the block.</summary>
    public ulong ExecutorBeat => Attached ? Volatile.Read(ref Header->ExecutorBeat) : 0;

    public bool HasEvents { get; private set; }
    public bool HasPeds => Attached && (Header->Features & GxFeature.Peds) != 0;
    public bool HasVehicles => Attached && (Header->Features & GxFeature.Vehicles) != 0;

    /// <summary>Set by the executor when it has written to the core; null where the OS has no named event.</summary>
    public WaitHandle? ToCoreEvent { get; private set; }

    GxHeader* Header => (GxHeader*)_base;

    public bool TryAttach(out string why)
    {
        Detach();
        _file = GxBlock.Open(_name, false);
        if (_file is null)
        {
            why = "no executor block";
            return false;
        }

        _view = _file.CreateViewAccessor(0, 0);
        byte* p = null;
        _view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
        p += _view.PointerOffset;
        var header = *(GxHeader*)p;

        why = _view.Capacity < GxBlock.Size || header.Magic != GxBlock.Magic ? "the executor block is not initialised"
            : header.Major != GxBlock.Major ? $"executor ABI {header.Major}.{header.Minor}, this core speaks {GxBlock.Major}.x"
            : Guard?.Invoke(header.ExecutorPid) ?? string.Empty;
        if (why.Length > 0)
        {
            _view.SafeMemoryMappedViewHandle.ReleasePointer();
            Detach();
            return false;
        }

        _base = p;
        ExecutorMinor = header.Minor;
        ExecutorPid = header.ExecutorPid;
        Epoch = header.Epoch;
        Header->CorePid = (uint)Environment.ProcessId;
        if (OperatingSystem.IsWindows() && EventWaitHandle.TryOpenExisting(GxBlock.ToCoreEventName(_name), out var toCore))
        {
            ToCoreEvent = toCore;
        }

        return true;
    }

    public void Detach()
    {
        if (_base != null)
        {
            _view!.SafeMemoryMappedViewHandle.ReleasePointer();
            _base = null;
        }

        _view?.Dispose();
        _file?.Dispose();
        ToCoreEvent?.Dispose();
        (_view, _file, ToCoreEvent) = (null, null, null);
        HasEvents = false;
    }

    public void Beat(ulong now)
    {
        if (Attached) Volatile.Write(ref Header->CoreBeat, now);
    }

    /// <summary>Takes up the events area once the executor publishes it.</summary>
    public void OpenEvents() => HasEvents = Attached && (Volatile.Read(ref Header->Features) & GxFeature.Events) != 0;

    /// <summary>Every message waiting from the executor, then every event, each to the handler.</summary>
    public void Receive(GxReceive handler)
    {
        while (Attached && GxBlock.TryRead(_base + GxBlock.ToCore, out var frame, out var payload))
        {
            handler(frame.Type, frame.CallId, payload);
        }

        while (Attached && HasEvents && GxBlock.TryPopEvent(_base + GxBlock.Events, out var e))
        {
            handler(GxMessage.Events, 0, new ReadOnlySpan<byte>(&e, sizeof(GxEvent)));
        }
    }

    public bool Send(ushort type, byte[] payload, uint callId = 0) =>
        Attached && GxBlock.Write(_base + GxBlock.ToExecutor, type, callId, payload);

    public bool Send(ushort type, uint value) => Send(type, BitConverter.GetBytes(value));

    public bool SendHello(string? build)
    {
        var hello = new GxHello { CorePid = (uint)Environment.ProcessId, Minor = GxBlock.Minor };
        return Send(GxMessage.Hello, [.. new ReadOnlySpan<byte>(&hello, sizeof(GxHello)), .. Encoding.UTF8.GetBytes(build ?? string.Empty)]);
    }

    public bool ReadWorld(out GxWorld world)
    {
        world = default;
        return Attached && GxBlock.Read(_base + GxBlock.World, out world);
    }

    byte* Slot(int section, int size, int slot) =>
        (uint)slot < GxBlock.Slots ? _base + section + slot * size : throw new ArgumentOutOfRangeException(nameof(slot));

    /// <summary>
    /// A slot's head, and its sample appended to the slot's ring, under its seqlock. A new
    /// generation is a new entity: its ring starts over.
    /// </summary>
    static void Write<THead, TSample>(byte* at, THead head, TSample* sample) where THead : unmanaged where TSample : unmanaged
    {
        var was = (GxPlayerSlotHead*)at;
        var h = (GxPlayerSlotHead*)&head;
        h->Count = was->Active != 0 && was->Generation == h->Generation ? was->Count : 0;

        GxBlock.BeginWrite(&was->Seq);
        if (sample != null)
        {
            ((TSample*)(at + sizeof(THead)))[h->Count % GxBlock.SlotSamples] = *sample;
            h->Count++;
        }

        h->Seq = was->Seq;
        *(THead*)at = head;
        GxBlock.EndWrite(&was->Seq);
    }

    static void Deactivate(byte* at)
    {
        var head = (GxPlayerSlotHead*)at;
        GxBlock.BeginWrite(&head->Seq);
        head->Active = 0;
        GxBlock.EndWrite(&head->Seq);
    }

    uint Generation(int section, int size, int slot) =>
        Attached ? Volatile.Read(ref ((GxPlayerSlotHead*)Slot(section, size, slot))->Generation) : 0;

    public void WritePlayer(int slot, uint playerId, uint generation, ulong model, in GxPlayerSample sample)
    {
        if (!Attached) return;
        fixed (GxPlayerSample* s = &sample)
        {
            Write(Slot(GxBlock.PlayerSlots, GxBlock.PlayerSlotSize, slot),
                new GxPlayerSlotHead { Active = 1, PlayerId = playerId, Model = model, Generation = generation }, s);
        }
    }

    public void DeactivatePlayer(int slot)
    {
        if (Attached) Deactivate(Slot(GxBlock.PlayerSlots, GxBlock.PlayerSlotSize, slot));
    }

    public uint PlayerGeneration(int slot) => Generation(GxBlock.PlayerSlots, GxBlock.PlayerSlotSize, slot);

    public void WritePed(int slot, uint pedId, uint generation, ulong model, uint flags, in GxPlayerSample sample)
    {
        if (!Attached) return;
        fixed (GxPlayerSample* s = &sample)
        {
            Write(Slot(GxBlock.PedSlots, GxBlock.PedSlotSize, slot),
                new GxPedSlotHead { Active = 1, PedId = pedId, Model = model, Generation = generation, Flags = flags }, s);
        }
    }

    public void DeactivatePed(int slot)
    {
        if (Attached) Deactivate(Slot(GxBlock.PedSlots, GxBlock.PedSlotSize, slot));
    }

    public uint PedGeneration(int slot) => Generation(GxBlock.PedSlots, GxBlock.PedSlotSize, slot);

    public void WriteVehicle(int slot, uint vehicleId, uint generation, ulong model, uint ownerId, bool localOwner, in GxVehicleSample? sample)
    {
        if (!Attached) return;
        var s = sample.GetValueOrDefault();
        Write(Slot(GxBlock.VehicleSlots, GxBlock.VehicleSlotSize, slot),
            new GxVehicleSlotHead
            {
                Active = 1, VehicleId = vehicleId, Model = model, Generation = generation,
                OwnerId = ownerId, LocalOwner = localOwner ? 1u : 0,
            }, sample.HasValue ? &s : null);
    }

    public void DeactivateVehicle(int slot)
    {
        if (Attached) Deactivate(Slot(GxBlock.VehicleSlots, GxBlock.VehicleSlotSize, slot));
    }

    public uint VehicleGeneration(int slot) => Generation(GxBlock.VehicleSlots, GxBlock.VehicleSlotSize, slot);

    public GxVehicleFeedback VehicleFeedback(int slot) =>
        Attached ? *(GxVehicleFeedback*)Slot(GxBlock.VehicleFeedback, sizeof(GxVehicleFeedback), slot) : default;

    public GxPlayerFeedback PlayerFeedback(int slot) =>
        Attached && GxBlock.Read(Slot(GxBlock.PlayerFeedback, sizeof(GxPlayerFeedback), slot), out GxPlayerFeedback f) ? f : default;

    public (bool Shown, float ErrorM) PedFeedback(int slot) =>
        Attached && GxBlock.Read(Slot(GxBlock.PedFeedback, sizeof(GxPlayerFeedback), slot), out GxPlayerFeedback f)
            ? (f.Shown != 0, f.ErrorM) : (false, 0f);

    /// <summary>Where the game last showed a slot's player, and when, in wall-clock milliseconds.</summary>
    public bool TryPlayerShown(int slot, out GxPlayerShown shown, out long unixMs)
    {
        shown = PlayerFeedback(slot).Body;
        unixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)(NowMs() - Math.Min(shown.T, NowMs()));
        return shown.T != 0;
    }

    public void Dispose() => Detach();
}
