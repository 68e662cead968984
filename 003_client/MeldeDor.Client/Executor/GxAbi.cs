/*
 * Declares fixed-layout records for world state, the local player and vehicle, per-slot heads and
 * samples for remote players and vehicles, ring heads, events, feedback and reset results.
 * Sequential layout keeps fields in declaration order, so each field's type and position is part
 * of the byte layout and must not be reordered or resized casually. Pad and Reserved fields fill
 * space explicitly rather than leaving it to the marshaller. Small static classes hold the flag
 * bits, load-in states, event types and handle packing that go with these records.
 */
using System.Runtime.InteropServices;

namespace MeldeDor.Client.Executor;

[StructLayout(LayoutKind.Sequential)]
internal struct GxSeq
{
    /// <summary>
    /// Pad keeps GxSeq at 8 bytes, so whatever follows it, such as GxWorld.Frame, starts on an
    /// 8-byte boundary.
    /// </summary>
    public uint Seq;
    public uint Pad;
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxVec3
{
    public float X, Y, Z;

    public GxVec3(float x, float y, float z) => (X, Y, Z) = (x, y, z);

    /// <summary>
    /// Uses the invariant culture so the decimal mark is always a dot regardless of the machine's
    /// locale; (1f, 2.46f, -3f) prints as &lt;1.0, 2.5, -3.0&gt;.
    /// </summary>
    public override string ToString() => FormattableString.Invariant($"<{X:F1}, {Y:F1}, {Z:F1}>");
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxQuat
{
    public float X, Y, Z, W;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct GxWorld
{
    public GxSeq Seq;
    public ulong Frame;
    public ulong Wall;
    public uint GameTimer;
    public float TimeRate;
    public GxLocalPlayer Player;
    public GxLocalVehicle Vehicle;
    public GxVec3 CameraPosition;
    public float CameraFov;
    public GxVec3 CameraRotation;
    public float AspectRatio;
    public uint PopulationOff;
    public uint RemoteShown;
    public uint RenderWidth;
    public uint RenderHeight;
    public uint Loadin;
    public uint LoadinMs;
    /// <summary>
    /// A fixed buffer stores the six ulongs (48 bytes) inline in the struct, which a managed array
    /// reference could not; it is the reason the struct is marked unsafe.
    /// </summary>
    public fixed ulong Reserved[6];
}

internal static class GxVehicleFlag
{
    /// <summary>
    /// Bit masks over a ushort Flags field such as GxVehicleSample.Flags: SirenOn is 0x0200 (512)
    /// and Horn is 0x1000 (4096), so (Flags &amp; GxVehicleFlag.Horn) != 0 tests the horn alone.
    /// </summary>
    public const ushort SirenOn = 1 << 9;
    public const ushort Horn = 1 << 12;
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxVehicleSample
{
    public ulong T;

    public GxVec3 Position;

    public float SimTime;

    public GxQuat Rotation;

    public GxVec3 Velocity;

    public GxVec3 AngularVelocity;

    public float Health;

    public float EngineHealth;

    public ushort Flags;
    public ushort Pad0;
    /// <summary>
    /// Pad0 and Pad1 make the trailing padding explicit: after Flags at offset 72 they bring the
    /// struct to 80 bytes, a multiple of the 8-byte alignment its leading ulong needs.
    /// </summary>
    public uint Pad1;
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxVehicleFeedback
{
    public uint VehicleLocal;
    public uint Shown;
    public uint Settled;
    public uint Touched;
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxVehicleSlotHead
{
    public GxSeq Seq;
    public uint Active;
    public uint VehicleId;
    public ulong Model;
    public uint Generation;
    public uint Count;
    public uint OwnerId;
    public uint LocalOwner;
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxRingHead
{
    public ulong Head;
    public ulong Tail;
    public ulong Dropped;
    public ulong Reserved;
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxPlayerSample
{
    public ulong T;

    public GxVec3 Position;

    public float Heading;

    public GxQuat Rotation;

    public float InputMagnitude;
    public float InputVertical;
    public float InputHorizontal;
    public byte Flags;
    public byte StateId;
    public byte HandEquipment;
    public byte Seat;

    public uint Weapon;
    public uint VehicleId;

    public ushort AnimationId;
    public ushort Shots;

    public uint Aim;
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxPlayerShown
{
    public GxVec3 At;
    public float Heading;
    public ulong T;
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxPlayerSlotHead
{
    public GxSeq Seq;
    public uint Active;
    public uint PlayerId;

    public ulong Model;
    public uint Generation;
    public uint Count;
}

/// <summary>
/// Because of the Flags attribute the values combine: Armour | Model is 5, and each bit can be
/// tested on its own with a mask or HasFlag.
/// </summary>
[Flags]
internal enum GxResetLeft : uint
{
    Armour = 1,
    Weapons = 2,
    Model = 4,
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxResult
{
    public int Status;
    public uint CellCount;
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxResetDone
{
    public int Status;
    public uint Puppets;
    public uint Vehicles;
    public uint Objects;
    public uint Blips;
    public uint Cams;
    public uint NotReset;
    public uint Reserved;
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxLocalPlayer
{
    public GxVec3 Position;

    public float Heading;

    public GxVec3 Velocity;

    public float Health;

    public GxVec3 Aim;

    public float Armour;
    public float MaxHealth;

    public float InputMagnitude;
    public float InputVertical;
    public float InputHorizontal;
    public byte Flags;
    public byte StateId;
    public byte HandEquipment;
    public byte Seat;

    public uint Weapon;
    public uint VehicleLocal;

    public ushort AnimationId;
    public ushort Shots;
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxLocalVehicle
{
    public uint VehicleLocal;
    public uint TrailerLocal;

    public GxVec3 Position;

    public float SimTime;

    public GxQuat Rotation;

    public GxVec3 Velocity;

    public GxVec3 AngularVelocity;

    public float Health;

    public float EngineHealth;

    public ushort Flags;
    public ushort Pad0;
}

internal enum GxHandleKind : uint
{
    None = 0,
    LocalPlayer = 1,
    LocalVehicle = 3,
    RemotePlayer = 4,
    ServerPed = 5,
    VehicleSlot = 7,
}

/// <summary>
/// Gx.Handle(7, 3) yields 0x0000000700000003, kind 7 being VehicleSlot; the kind is shifted fully
/// above the 32-bit index, so neither half can spill into the other.
/// </summary>
internal static class Gx
{
    /// <summary>An entity as a call's cell names it: the kind in the high half, the index in the low.</summary>
    public static ulong Handle(uint kind, uint index) => (ulong)kind << 32 | index;
}

/// <summary>
/// Plain uint constants rather than an enum, matching the uint Loadin field of GxWorld; Over(1) is
/// false, Over(2) and Over(3) are true, and 0 or any unlisted value is false.
/// </summary>
internal static class GxLoadin
{
    public const uint None = 0;
    public const uint Loading = 1;
    public const uint Done = 2;
    public const uint NotSeen = 3;

    /// <summary>Whether the game's load-in is over: done, or attached after it without seeing it.</summary>
    public static bool Over(uint state) => state is Done or NotSeen;
}

/// <summary>
/// Type decides what the generic A–D, F and Point fields of a GxEvent mean, so a reader must check
/// Type first; for Hit and HitBy, (byte)A gives the value to compare with GxHandleKind.
/// </summary>
internal static class GxEventType
{
    /// <summary>A: the target's handle kind (low byte), B: its slot, C: weapon, F: damage.</summary>
    public const uint Hit = 1;

    /// <summary>The part of hit Id: C: bone, D: body part, Point: where.</summary>
    public const uint HitPart = 2;

    /// <summary>The attacker of hit Id: A: its handle kind (low byte), B: its slot, C: cause.</summary>
    public const uint HitBy = 3;

    /// <summary>An object.create finished: A: index, B: outcome (1 made), C: cookie.</summary>
    public const uint ObjectMade = 4;
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxEvent
{
    public uint Type;
    public uint Id;
    public ulong T;
    public uint A;
    public uint B;
    public uint C;
    public uint D;
    public float F;
    public GxVec3 Point;
}

[StructLayout(LayoutKind.Sequential)]
internal struct GxPlayerFeedback
{
    public GxSeq Seq;
    public uint Shown;
    public float ErrorM;
    public GxPlayerShown Body;
}
