/*
 * Server packet announcing a joining player by uint id and position. SerializeBody writes the id
 * and then the vector, Deserialize reads them back in the same order, and delivery is reliable and
 * ordered.
 */
using LiteNetLib;
using LiteNetLib.Utils;
using System.Numerics;

namespace MeldeDor.Shared.Packets;

public struct PlayerJoinPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.PlayerJoin;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public uint PlayerId;
    public Vector3 Position;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(PlayerId);
        writer.PutVector3(Position);
    }

    public static PlayerJoinPacket Deserialize(NetDataReader reader)
    {
        return new PlayerJoinPacket
        {
            PlayerId = reader.GetUInt(),
            Position = reader.GetVector3()
        };
    }
}
