/*
 * Server packet that streams another player in to a client with id, position, rotation, health and
 * name. The fields are written and read in that order, with reliable ordered delivery.
 */
using LiteNetLib;
using LiteNetLib.Utils;
using System.Numerics;

namespace MeldeDor.Shared.Packets;

public struct PlayerStreamInPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.PlayerStreamIn;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public uint PlayerId;
    public Vector3 Position;
    public Quaternion Rotation;
    public float Health;
    public string Name;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(PlayerId);
        writer.PutVector3(Position);
        writer.PutRotation(Rotation);
        writer.Put(Health);
        // A null Name is replaced by an empty string before writing, so the writer always gets a
        // non-null string.
        writer.Put(Name ?? string.Empty);
    }

    public static PlayerStreamInPacket Deserialize(NetDataReader reader)
    {
        return new PlayerStreamInPacket
        {
            PlayerId = reader.GetUInt(),
            Position = reader.GetVector3(),
            Rotation = reader.GetRotation(),
            Health = reader.GetFloat(),
            Name = reader.GetString()
        };
    }
}
