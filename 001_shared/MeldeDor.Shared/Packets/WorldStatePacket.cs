/*
 * Carries the world's clock, weather and traffic state from server to client, reliable and
 * ordered. SerializeBody writes the eight fields in declaration order and Deserialize reads them
 * back in that order.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public struct WorldStatePacket : IServerPacket, IPacket
{
    public uint TimeVersion;
    public byte Hour;
    public byte Minute;
    public byte Second;
    public string Weather;
    public float TransitionMs;
    public bool TrafficLocked;
    public byte TrafficState;

    public ServerPacketType ServerType => ServerPacketType.WorldState;

    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(TimeVersion);
        writer.Put(Hour);
        writer.Put(Minute);
        writer.Put(Second);
        // A null Weather is written as an empty string, so the receiver reads "" rather than
        // failing on null.
        writer.Put(Weather ?? string.Empty);
        writer.Put(TransitionMs);
        writer.Put(TrafficLocked);
        writer.Put(TrafficState);
    }

    /// <summary>
    /// Object initializer assignments run in the order written, so the reads match the write order
    /// in SerializeBody.
    /// </summary>
    public static WorldStatePacket Deserialize(NetDataReader reader)
        => new()
        {
            TimeVersion = reader.GetUInt(),
            Hour = reader.GetByte(),
            Minute = reader.GetByte(),
            Second = reader.GetByte(),
            Weather = reader.GetString(),
            TransitionMs = reader.GetFloat(),
            TrafficLocked = reader.GetBool(),
            TrafficState = reader.GetByte(),
        };
}
