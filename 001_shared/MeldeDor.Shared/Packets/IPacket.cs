/*
 * Packets declare delivery and write their body; client and server packets add a type tag.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public interface IPacket
{
    DeliveryMethod Delivery { get; }
    void SerializeBody(NetDataWriter writer);
}

public interface IClientPacket : IPacket
{
    ClientPacketType ClientType { get; }
}

public interface IServerPacket : IPacket
{
    ServerPacketType ServerType { get; }
}
