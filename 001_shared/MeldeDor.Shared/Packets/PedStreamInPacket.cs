/*
 * Server packet that streams in a ped. The body is id, model name, position, heading, then the
 * invincible and frozen flags, written and read in that order with reliable ordered delivery.
 */
using LiteNetLib;
using LiteNetLib.Utils;
using System.Numerics;

namespace MeldeDor.Shared.Packets;

/// <summary>
/// Server streams in a pedestrian controlled by the server.
/// </summary>
public struct PedStreamInPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.PedStreamIn;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint PedId;
    public string Model;
    public Vector3 Position;
    public float Heading;
    public bool Invincible, Frozen;
    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(PedId);
        writer.Put(Model);
        writer.PutVector3(Position);
        writer.Put(Heading);
        // Each flag goes through the writer's bool overload and is read back with GetBool, so both
        // sides must keep the two flags in the same order.
        writer.Put(Invincible);
        writer.Put(Frozen);
    }
    public static PedStreamInPacket Deserialize(NetDataReader reader) => new()
    {
        PedId = reader.GetUInt(),
        Model = reader.GetString(),
        Position = reader.GetVector3(),
        Heading = reader.GetFloat(),
        Invincible = reader.GetBool(),
        Frozen = reader.GetBool()
    };
}
