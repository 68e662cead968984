/*
 * Server packet whose body is only a two-byte ushort target port, so the port ranges from 0 to
 * 65535. No host address is carried.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public struct RedirectPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.Redirect;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public ushort TargetPort;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(TargetPort);
    }

    public static RedirectPacket Deserialize(NetDataReader reader)
    {
        return new RedirectPacket
        {
            TargetPort = reader.GetUShort()
        };
    }
}
