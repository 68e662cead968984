/*
 * Server packet naming a player who left. The body is only the four-byte uint player id, delivered
 * reliable and ordered.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public struct PlayerLeavePacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.PlayerLeave;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public uint PlayerId;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(PlayerId);
    }

    public static PlayerLeavePacket Deserialize(NetDataReader reader)
    {
        return new PlayerLeavePacket
        {
            PlayerId = reader.GetUInt()
        };
    }
}
