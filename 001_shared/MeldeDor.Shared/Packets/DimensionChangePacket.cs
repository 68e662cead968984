/*
 * Server packet whose whole body is one four-byte int dimension number. It is sent with reliable
 * ordered delivery.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

/// <summary>
/// Server command switching a player into another dimension.
/// </summary>
public struct DimensionChangePacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.DimensionChange;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public int Dimension;

    public void SerializeBody(NetDataWriter writer) => writer.Put(Dimension);

    public static DimensionChangePacket Deserialize(NetDataReader reader) => new()
    {
        Dimension = reader.GetInt(),
    };
}
