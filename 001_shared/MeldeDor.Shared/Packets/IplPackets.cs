/*
 * Two reliable, ordered server packets that each carry only an IPL name as one string;
 * IplRequestPacket and IplRemovePacket differ only in the ServerPacketType they report.
 * SerializeBody writes just the name and Deserialize reads it back, so both sides must agree on
 * this single-string body.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public struct IplRequestPacket : IServerPacket, IPacket
{
    public string IplName;

    public ServerPacketType ServerType => ServerPacketType.IplRequest;

    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(IplName);
    }

    public static IplRequestPacket Deserialize(NetDataReader reader)
        => new() { IplName = reader.GetString() };
}

public struct IplRemovePacket : IServerPacket, IPacket
{
    public string IplName;

    public ServerPacketType ServerType => ServerPacketType.IplRemove;

    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(IplName);
    }

    public static IplRemovePacket Deserialize(NetDataReader reader)
        => new() { IplName = reader.GetString() };
}
