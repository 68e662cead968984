/*
 * Server packet carrying a named event and a JSON payload, both written as strings, name first,
 * and read back in that order. This packet does not parse the JSON.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public struct ServerEventPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.ServerEvent;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    /// <summary>Имя события.</summary>
    public string EventName;

    /// <summary>JSON-данные события.</summary>
    public string JsonData;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(EventName);
        writer.Put(JsonData);
    }

    public static ServerEventPacket Deserialize(NetDataReader reader)
    {
        return new ServerEventPacket
        {
            EventName = reader.GetString(),
            JsonData = reader.GetString()
        };
    }
}
