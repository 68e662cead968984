/*
 * Server packet moving the player to a position with a heading. The body is the position vector
 * followed by one float heading, read back in the same order with reliable ordered delivery.
 */
using LiteNetLib;
using LiteNetLib.Utils;
using System.Numerics;

namespace MeldeDor.Shared.Packets;

public struct TeleportPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.Teleport;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public Vector3 Position;
    public float Heading;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.PutVector3(Position);
        writer.Put(Heading);
    }

    public static TeleportPacket Deserialize(NetDataReader reader)
    {
        return new TeleportPacket
        {
            Position = reader.GetVector3(),
            Heading = reader.GetFloat()
        };
    }
}
