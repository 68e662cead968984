/*
 * Server packet carrying health and armour, followed by a sequence number and a full-update flag
 * appended after them.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public struct HealthUpdatePacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.HealthUpdate;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public float Health;
    public float Armour;
    public uint Seq;
    public bool Full;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(Health);
        writer.Put(Armour);
        writer.Put(Seq);
        writer.Put(Full ? (byte)1 : (byte)0);
    }

    public static HealthUpdatePacket Deserialize(NetDataReader reader)
    {
        var p = new HealthUpdatePacket { Health = reader.GetFloat(), Armour = reader.GetFloat() };
        // Seq and Full are read only when their bytes remain. A body holding just the two floats
        // decodes with Seq 0 and Full false, and Full is true only for a byte of exactly 1.
        p.Seq = reader.AvailableBytes >= 4 ? reader.GetUInt() : 0;
        p.Full = reader.AvailableBytes >= 1 && reader.GetByte() == 1;
        return p;
    }
}
