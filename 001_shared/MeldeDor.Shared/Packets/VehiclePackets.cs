/*
 * Server packets that manage vehicles on a client: spawning, removal, owner changes, stream-in and
 * stream-out, and granting a seat. Each is keyed by a uint VehicleId and sent reliable and
 * ordered. Each SerializeBody writes only the body, with no type byte. Each Deserialize reads
 * fields in exactly the order SerializeBody writes them, so any change to one side must be
 * mirrored on the other.
 */
using LiteNetLib;
using LiteNetLib.Utils;
using System.Numerics;

namespace MeldeDor.Shared.Packets;

/// <summary>Server creates a vehicle.</summary>
public struct VehicleSpawnPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.VehicleSpawn;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint VehicleId;
    public string Model;
    public Vector3 Position;
    public float Heading;
    public void SerializeBody(NetDataWriter writer)
    {
        // Spawn's body is id, model string, position and heading, with no owner. Stream-in repeats
        // this layout in the same order and appends the owner id.
        writer.Put(VehicleId);
        writer.Put(Model);
        writer.PutVector3(Position);
        writer.Put(Heading);
    }
    public static VehicleSpawnPacket Deserialize(NetDataReader reader) => new()
    {
        VehicleId = reader.GetUInt(),
        Model = reader.GetString(),
        Position = reader.GetVector3(),
        Heading = reader.GetFloat()
    };
}

/// <summary>Server removes a vehicle.</summary>
public struct VehicleDestroyPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.VehicleDestroy;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint VehicleId;
    /// <summary>
    /// Destroy and stream-out both carry just the four-byte vehicle id, so only their packet type
    /// distinguishes them.
    /// </summary>
    public void SerializeBody(NetDataWriter writer) => writer.Put(VehicleId);
    public static VehicleDestroyPacket Deserialize(NetDataReader reader) => new()
    {
        VehicleId = reader.GetUInt()
    };
}

/// <summary>Server changes the owner of a vehicle.</summary>
public struct VehicleOwnerChangePacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.VehicleOwnerChange;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint VehicleId;
    public uint NewOwnerId;
    public void SerializeBody(NetDataWriter writer)
    {
        // The vehicle id comes first, then the new owner's id. Swapping these writes without
        // swapping the reads would put each id into the other's field on arrival.
        writer.Put(VehicleId);
        writer.Put(NewOwnerId);
    }
    public static VehicleOwnerChangePacket Deserialize(NetDataReader reader) => new()
    {
        VehicleId = reader.GetUInt(),
        NewOwnerId = reader.GetUInt()
    };
}

/// <summary>Vehicle enters a player's stream range.</summary>
public struct VehicleStreamInPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.VehicleStreamIn;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint VehicleId;
    public string Model;
    public Vector3 Position;
    public float Heading;
    /// <summary>
    /// OwnerId is a plain uint. This struct reserves no value to mean that there is no owner.
    /// </summary>
    public uint OwnerId;
    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(VehicleId);
        writer.Put(Model);
        writer.PutVector3(Position);
        writer.Put(Heading);
        // OwnerId is written last, after heading, and Deserialize reads it last as well. Bodies
        // therefore differ from spawn only by these trailing four bytes.
        writer.Put(OwnerId);
    }
    public static VehicleStreamInPacket Deserialize(NetDataReader reader) => new()
    {
        VehicleId = reader.GetUInt(),
        Model = reader.GetString(),
        Position = reader.GetVector3(),
        Heading = reader.GetFloat(),
        OwnerId = reader.GetUInt()
    };
}

/// <summary>Vehicle exits a player's stream range.</summary>
public struct VehicleStreamOutPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.VehicleStreamOut;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint VehicleId;
    public void SerializeBody(NetDataWriter writer) => writer.Put(VehicleId);
    /// <summary>
    /// Stream-out sends no model, position or owner; the receiver has only the id to match against
    /// what it already holds.
    /// </summary>
    public static VehicleStreamOutPacket Deserialize(NetDataReader reader) => new()
    {
        VehicleId = reader.GetUInt()
    };
}

/// <summary>
/// Server grants the player this seat in this vehicle.
/// </summary>
public struct VehicleSeatGrantedPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.VehicleSeatGranted;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint VehicleId;
    public byte SeatIndex;
    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(VehicleId);
        // SeatIndex is a single byte, so seat numbers range from 0 to 255 on the wire.
        writer.Put(SeatIndex);
    }
    public static VehicleSeatGrantedPacket Deserialize(NetDataReader reader) => new()
    {
        VehicleId = reader.GetUInt(),
        SeatIndex = reader.GetByte()
    };
}
