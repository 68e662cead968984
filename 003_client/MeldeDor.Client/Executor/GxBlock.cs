using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace MeldeDor.Client.Executor;

// The shared block's layout below the structs of GxAbi.cs: header, sections, ring framing and
// message numbers. The core's ExecutorLink and the stand-in executor (stubs/executor) both
// compile this file, so the two sides cannot disagree.

[StructLayout(LayoutKind.Sequential)]
internal struct GxHeader
{
    public uint Magic;
    public uint Major;
    public uint Minor;
    public uint ExecutorPid;

    // A new value each time the executor (re)initialises the block.
    public ulong Epoch;

    // NowMs stamps; the executor's is 0 once it has closed the block.
    public ulong ExecutorBeat;
    public ulong CoreBeat;

    public uint CorePid;
    public uint Features;
    public ulong Size;
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxPedSlotHead
{
    public GxSeq Seq;
    public uint Active;
    public uint PedId;
    public ulong Model;
    public uint Generation;
    public uint Count;
    public uint Flags;
    public uint Pad;
}

// One message in a ring: this head, then Length bytes padded to 8.
[StructLayout(LayoutKind.Sequential)]
internal struct GxFrame
{
    public ushort Type;
    public ushort Pad0;
    public uint CallId;
    public uint Length;
    public uint Pad1;
}

// A call's payload: this head, then the name's tail cells, then the argument cells.
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct GxCall
{
    public uint Flags;
    public byte NameLength;
    public byte CellCount;
    public byte TailCount;
    public byte Results;
    public fixed byte Name[48];
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxHello
{
    public uint CorePid;
    public uint Minor;
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxModelKey
{
    public uint Hash;
    public uint Pad;
    public ulong Key;
}

internal static class GxMessage
{
    // Core to executor. Hello: GxHello + the build, UTF-8.
    public const ushort Hello = 1;
    public const ushort PopulationOff = 2;
    public const ushort Call = 3;
    public const ushort CallForResult = 4;
    public const ushort PlaybackMs = 5;

    // Executor to core. Result: GxResult + its cells, under the call's id.
    public const ushort HelloAck = 6;
    public const ushort Result = 7;

    // Both ways: the ask (no payload), then its GxResetDone.
    public const ushort Reset = 8;

    // Executor to core: one GxEvent, from the events area.
    public const ushort Events = 9;

    // Both ways: the hashes asked (uint each), then GxModelKey each.
    public const ushort ModelKeys = 10;
}

internal static class GxCallFlag
{
    public const uint Handles = 1;
}

internal static class GxFeature
{
    public const uint Peds = 1;
    public const uint Vehicles = 2;
    public const uint Events = 4;
}

internal static unsafe class GxBlock
{
    public const uint Magic = 0x5845444D; // "MDEX"
    public const uint Major = 1;
    public const uint Minor = 24;
    public const string DefaultName = "MeldeDor.Executor";

    public const int Slots = 256;
    public const int SlotSamples = 16;
    public const int RingBytes = 1 << 16;
    public const int EventCapacity = 256;

    static int Align(int n) => (n + 63) & ~63;

    public static readonly int PlayerSlotSize = sizeof(GxPlayerSlotHead) + SlotSamples * sizeof(GxPlayerSample);
    public static readonly int PedSlotSize = sizeof(GxPedSlotHead) + SlotSamples * sizeof(GxPlayerSample);
    public static readonly int VehicleSlotSize = sizeof(GxVehicleSlotHead) + SlotSamples * sizeof(GxVehicleSample);

    public static readonly int World = Align(sizeof(GxHeader));
    public static readonly int PlayerSlots = Align(World + sizeof(GxWorld));
    public static readonly int PedSlots = Align(PlayerSlots + Slots * PlayerSlotSize);
    public static readonly int VehicleSlots = Align(PedSlots + Slots * PedSlotSize);
    public static readonly int PlayerFeedback = Align(VehicleSlots + Slots * VehicleSlotSize);
    public static readonly int PedFeedback = Align(PlayerFeedback + Slots * sizeof(GxPlayerFeedback));
    public static readonly int VehicleFeedback = Align(PedFeedback + Slots * sizeof(GxPlayerFeedback));
    public static readonly int ToExecutor = Align(VehicleFeedback + Slots * sizeof(GxVehicleFeedback));
    public static readonly int ToCore = Align(ToExecutor + sizeof(GxRingHead) + RingBytes);
    public static readonly int Events = Align(ToCore + sizeof(GxRingHead) + RingBytes);
    public static readonly int Size = Align(Events + sizeof(GxRingHead) + EventCapacity * sizeof(GxEvent));

    /// <summary>Where a block without an OS-named mapping lives: a file named after it.</summary>
    public static string PathOf(string name)
    {
        var dir = Directory.Exists("/dev/shm") ? "/dev/shm" : Path.GetTempPath();
        return Path.Combine(dir, "meldedor-" + string.Concat(name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_')) + ".gx");
    }

    public static string ToCoreEventName(string name) => name + ".ToCore";

    /// <summary>
    /// The block under its name: a named mapping where the OS has one, a file-backed one
    /// elsewhere. The executor creates it (an existing file is reused in place, so an
    /// attached core sees the new epoch); the core only opens it. Null when there is none.
    /// </summary>
    public static MemoryMappedFile? Open(string name, bool create)
    {
        if (OperatingSystem.IsWindows())
        {
            if (create) return MemoryMappedFile.CreateOrOpen(name, Size);
            try { return MemoryMappedFile.OpenExisting(name); }
            catch (FileNotFoundException) { return null; }
        }

        var path = PathOf(name);
        FileStream file;
        try
        {
            file = new FileStream(path, create ? FileMode.OpenOrCreate : FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        }
        catch (FileNotFoundException) { return null; }
        if (file.Length < Size)
        {
            if (!create) { file.Dispose(); return null; }
            file.SetLength(Size);
        }
        return MemoryMappedFile.CreateFromFile(file, null, 0, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
    }

    public static void BeginWrite(GxSeq* seq)
    {
        Volatile.Write(ref seq->Seq, seq->Seq + 1);
        Interlocked.MemoryBarrier();
    }

    public static void EndWrite(GxSeq* seq)
    {
        Interlocked.MemoryBarrier();
        Volatile.Write(ref seq->Seq, seq->Seq + 1);
    }

    /// <summary>A struct that starts with its GxSeq, read whole: false while a writer keeps it busy.</summary>
    public static bool Read<T>(byte* at, out T value) where T : unmanaged
    {
        for (var i = 0; i < 64; i++)
        {
            var before = Volatile.Read(ref ((GxSeq*)at)->Seq);
            if ((before & 1) == 0)
            {
                value = *(T*)at;
                Interlocked.MemoryBarrier();
                if (Volatile.Read(ref ((GxSeq*)at)->Seq) == before) return true;
            }
            Thread.SpinWait(16);
        }
        value = default;
        return false;
    }

    /// <summary>A slot's head and its newest sample, read whole (the head starts with GxPlayerSlotHead's fields).</summary>
    public static bool ReadSlot<THead, TSample>(byte* slot, out THead head, out TSample newest) where THead : unmanaged where TSample : unmanaged
    {
        for (var i = 0; i < 64; i++)
        {
            var seq = &((GxSeq*)slot)->Seq;
            var before = Volatile.Read(ref *seq);
            if ((before & 1) == 0)
            {
                var h = *(THead*)slot;
                var count = ((GxPlayerSlotHead*)&h)->Count;
                head = h;
                newest = count == 0 ? default : ((TSample*)(slot + sizeof(THead)))[(count - 1) % SlotSamples];
                Interlocked.MemoryBarrier();
                if (Volatile.Read(ref *seq) == before) return true;
            }
            Thread.SpinWait(16);
        }
        head = default;
        newest = default;
        return false;
    }

    static GxRingHead* Head(byte* ring) => (GxRingHead*)ring;
    static byte* Data(byte* ring) => ring + sizeof(GxRingHead);

    static void Put(byte* ring, ulong at, ReadOnlySpan<byte> from)
    {
        var o = (int)(at % RingBytes);
        var first = Math.Min(from.Length, RingBytes - o);
        from[..first].CopyTo(new Span<byte>(Data(ring) + o, first));
        from[first..].CopyTo(new Span<byte>(Data(ring), from.Length - first));
    }

    static void Get(byte* ring, ulong at, Span<byte> to)
    {
        var o = (int)(at % RingBytes);
        var first = Math.Min(to.Length, RingBytes - o);
        new Span<byte>(Data(ring) + o, first).CopyTo(to);
        new Span<byte>(Data(ring), to.Length - first).CopyTo(to[first..]);
    }

    /// <summary>One message into a ring; false (and counted as dropped) when it does not fit.</summary>
    public static bool Write(byte* ring, ushort type, uint callId, ReadOnlySpan<byte> payload)
    {
        var h = Head(ring);
        var size = (ulong)(sizeof(GxFrame) + ((payload.Length + 7) & ~7));
        var head = h->Head;
        if (size > RingBytes - (head - Volatile.Read(ref h->Tail)))
        {
            h->Dropped++;
            return false;
        }

        var frame = new GxFrame { Type = type, CallId = callId, Length = (uint)payload.Length };
        Put(ring, head, new ReadOnlySpan<byte>(&frame, sizeof(GxFrame)));
        Put(ring, head + (ulong)sizeof(GxFrame), payload);
        Volatile.Write(ref h->Head, head + size);
        return true;
    }

    /// <summary>The next message out of a ring, if there is one.</summary>
    public static bool TryRead(byte* ring, out GxFrame frame, out byte[] payload)
    {
        var h = Head(ring);
        var tail = h->Tail;
        frame = default;
        payload = [];
        if (Volatile.Read(ref h->Head) == tail) return false;

        GxFrame f;
        Get(ring, tail, new Span<byte>(&f, sizeof(GxFrame)));
        if (f.Length > RingBytes - sizeof(GxFrame))
        {
            // Not a frame: everything written so far is given up.
            Volatile.Write(ref h->Tail, Volatile.Read(ref h->Head));
            return false;
        }

        frame = f;
        payload = new byte[f.Length];
        Get(ring, tail + (ulong)sizeof(GxFrame), payload.AsSpan());
        Volatile.Write(ref h->Tail, tail + (ulong)(sizeof(GxFrame) + ((f.Length + 7) & ~7u)));
        return true;
    }

    /// <summary>One event into the events area; false (and counted as dropped) when it is full.</summary>
    public static bool PushEvent(byte* events, in GxEvent e)
    {
        var h = Head(events);
        var head = h->Head;
        if (head - Volatile.Read(ref h->Tail) >= EventCapacity)
        {
            h->Dropped++;
            return false;
        }

        ((GxEvent*)Data(events))[head % EventCapacity] = e;
        Volatile.Write(ref h->Head, head + 1);
        return true;
    }

    public static bool TryPopEvent(byte* events, out GxEvent e)
    {
        var h = Head(events);
        var tail = h->Tail;
        if (Volatile.Read(ref h->Head) == tail)
        {
            e = default;
            return false;
        }

        e = ((GxEvent*)Data(events))[tail % EventCapacity];
        Volatile.Write(ref h->Tail, tail + 1);
        return true;
    }
}
