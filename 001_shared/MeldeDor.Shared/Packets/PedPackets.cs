/*
 * Server packets about one ped, all sent reliable and ordered: PedStreamOutPacket and
 * PedDestroyPacket carry only the ped id and differ only in their packet type, while
 * PedUpdatePacket adds its position and heading. Each SerializeBody writes fields in the order its
 * Deserialize reads them.
 */
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public struct PedStreamOutPacket : IServerPacket, IPacket
{
    public uint PedId;

    public ServerPacketType ServerType => ServerPacketType.PedStreamOut;

    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(PedId);
    }

    public static PedStreamOutPacket Deserialize(NetDataReader reader)
        => new() { PedId = reader.GetUInt() };
}

public struct PedDestroyPacket : IServerPacket, IPacket
{
    public uint PedId;

    public ServerPacketType ServerType => ServerPacketType.PedDestroy;

    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(PedId);
    }

    public static PedDestroyPacket Deserialize(NetDataReader reader)
        => new() { PedId = reader.GetUInt() };
}

public struct PedUpdatePacket : IServerPacket, IPacket
{
    public uint PedId;
    public Vector3 Position;
    public float Heading;

    public ServerPacketType ServerType => ServerPacketType.PedUpdate;

    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    /// <summary>
    /// Write order is id, position, heading; Deserialize reads in the same order because object
    /// initializer assignments run in the order written. Position goes through the PacketExtensions
    /// vector helpers on both sides.
    /// </summary>
    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(PedId);
        PacketExtensions.PutVector3(writer, Position);
        writer.Put(Heading);
    }

    public static PedUpdatePacket Deserialize(NetDataReader reader)
        => new()
        {
            PedId = reader.GetUInt(),
            Position = PacketExtensions.GetVector3(reader),
            Heading = reader.GetFloat(),
        };
}
