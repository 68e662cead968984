/*
 * Server packet telling a client to spawn a world entity. The body is a one-byte kind, a uint id
 * and a position, written and read in that order.
 */
using LiteNetLib;
using LiteNetLib.Utils;
using System.Numerics;

namespace MeldeDor.Shared.Packets;

/// <summary>Server commands the client to spawn a world entity.</summary>
public struct WorldStreamInPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.WorldStreamIn;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public EntityDataKind Kind;
    public uint Id;
    public Vector3 Position;

    public void SerializeBody(NetDataWriter writer)
    {
        // Kind is narrowed to a byte, so only kind values 0 through 255 survive the round trip.
        writer.Put((byte)Kind);
        writer.Put(Id);
        writer.PutVector3(Position);
    }

    public static WorldStreamInPacket Deserialize(NetDataReader reader) => new()
    {
        Kind = (EntityDataKind)reader.GetByte(),
        Id = reader.GetUInt(),
        Position = reader.GetVector3(),
    };
}
