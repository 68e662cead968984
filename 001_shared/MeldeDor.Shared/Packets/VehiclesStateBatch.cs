/*
 * Builds and reads the server's batched vehicle-state packet. WriteHeader puts the packet type
 * byte and a one-byte entry count, and VehicleStateEntry records follow back to back. Each record
 * is written by Serialize and read by Deserialize in the same field order.
 */
using LiteNetLib;
using LiteNetLib.Utils;
using System.Numerics;

namespace MeldeDor.Shared.Packets;

/// <summary>
/// Server vehicle state fan-out: a header (packet type + entry count) followed by
/// <see cref="VehicleStateEntry"/> records.
/// </summary>
public static class VehiclesStateBatch
{
    /// <summary>
    /// At a WireSize of 64, 15 entries plus the two header bytes come to 962 bytes.
    /// </summary>
    public const int MaxEntriesPerPacket = 15;

    public static void WriteHeader(NetDataWriter writer, byte count)
    {
        writer.Put((byte)ServerPacketType.VehiclesState);
        writer.Put(count);
    }

    /// <summary>
    /// Reads only the count byte, so the type byte must already have been consumed.
    /// </summary>
    public static int ReadCount(NetDataReader reader) => reader.GetByte();
}

/// <summary>One entry of the batched vehicle state packet.</summary>
public struct VehicleStateEntry
{
    public const int WireSize = 64;

    public uint VehicleId;
    public uint OwnerId;
    public float SimTime;
    public Vector3 Position;
    public Quaternion Rotation;
    public Vector3 Velocity;
    public Vector3 AngularVelocity;
    public VehicleFlags Flags;
    public float Health;
    public float EngineHealth;

    public void Serialize(NetDataWriter writer)
    {
        writer.Put(VehicleId);
        writer.Put(OwnerId);
        writer.Put(SimTime);
        writer.PutVector3(Position);
        writer.PutRotation(Rotation);
        writer.PutVector3(Velocity);
        writer.PutVector3(AngularVelocity);
        // Flags are narrowed to a ushort on the wire and cast back on read, so only values that
        // fit in 16 bits survive the round trip.
        writer.Put((ushort)Flags);
        writer.Put(Health);
        writer.Put(EngineHealth);
    }

    public static VehicleStateEntry Deserialize(NetDataReader reader) => new()
    {
        VehicleId = reader.GetUInt(),
        OwnerId = reader.GetUInt(),
        SimTime = reader.GetFloat(),
        Position = reader.GetVector3(),
        Rotation = reader.GetRotation(),
        Velocity = reader.GetVector3(),
        AngularVelocity = reader.GetVector3(),
        Flags = (VehicleFlags)reader.GetUShort(),
        Health = reader.GetFloat(),
        EngineHealth = reader.GetFloat(),
    };
}
