/*
 * Server packet telling a client to stream out a player. The body is just the four-byte uint
 * player id, sent reliable and ordered.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public struct PlayerStreamOutPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.PlayerStreamOut;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public uint PlayerId;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(PlayerId);
    }

    public static PlayerStreamOutPacket Deserialize(NetDataReader reader)
    {
        return new PlayerStreamOutPacket
        {
            PlayerId = reader.GetUInt()
        };
    }
}
