/*
 * Four server packets for replicated objects, each keyed by a uint ObjectId and sent reliable and
 * ordered. Stream-in carries the model name plus position and rotation vectors, update carries
 * only the two vectors, and stream-out and destroy carry the id alone. Each SerializeBody writes
 * only the body, with no packet type byte. Each Deserialize reads the fields in exactly the order
 * they are written.
 */
using LiteNetLib;
using LiteNetLib.Utils;
using System.Numerics;

namespace MeldeDor.Shared.Packets;

/// <summary>Server streams in a replicated object.</summary>
public struct ObjectStreamInPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.ObjectStreamIn;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint ObjectId;
    public string Model;
    public Vector3 Position, Rotation;
    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(ObjectId);
        writer.Put(Model);
        writer.PutVector3(Position);
        writer.PutVector3(Rotation);
    }
    public static ObjectStreamInPacket Deserialize(NetDataReader reader) => new()
    {
        ObjectId = reader.GetUInt(),
        Model = reader.GetString(),
        Position = reader.GetVector3(),
        Rotation = reader.GetVector3()
    };
}

/// <summary>Server streams out a replicated object.</summary>
public struct ObjectStreamOutPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.ObjectStreamOut;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint ObjectId;
    /// <summary>
    /// Stream-out and destroy have identical bodies, a lone uint id, so only the packet type tells
    /// a receiver which one arrived.
    /// </summary>
    public void SerializeBody(NetDataWriter writer) => writer.Put(ObjectId);
    public static ObjectStreamOutPacket Deserialize(NetDataReader reader) => new()
    {
        ObjectId = reader.GetUInt()
    };
}

/// <summary>Server destroys a replicated object.</summary>
public struct ObjectDestroyPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.ObjectDestroy;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint ObjectId;
    public void SerializeBody(NetDataWriter writer) => writer.Put(ObjectId);
    public static ObjectDestroyPacket Deserialize(NetDataReader reader) => new()
    {
        ObjectId = reader.GetUInt()
    };
}

/// <summary>Server updates a replicated object's transform.</summary>
public struct ObjectUpdatePacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.ObjectUpdate;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint ObjectId;
    public Vector3 Position, Rotation;
    /// <summary>
    /// Update uses stream-in's layout minus the model string: id, then position, then rotation.
    /// Reordering these writes without matching Deserialize would misread every field after the id.
    /// </summary>
    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(ObjectId);
        writer.PutVector3(Position);
        writer.PutVector3(Rotation);
    }
    public static ObjectUpdatePacket Deserialize(NetDataReader reader) => new()
    {
        ObjectId = reader.GetUInt(),
        Position = reader.GetVector3(),
        Rotation = reader.GetVector3()
    };
}
