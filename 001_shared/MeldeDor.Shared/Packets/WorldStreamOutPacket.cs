/*
 * Server packet removing a world entity from a client. Its body is a one-byte kind followed by a
 * uint id, the same first two fields as the stream-in packet.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public struct WorldStreamOutPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.WorldStreamOut;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public EntityDataKind Kind;
    public uint Id;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put((byte)Kind);
        writer.Put(Id);
    }

    public static WorldStreamOutPacket Deserialize(NetDataReader reader) => new()
    {
        Kind = (EntityDataKind)reader.GetByte(),
        Id = reader.GetUInt(),
    };
}
