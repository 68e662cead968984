/*
 * Server-to-client chat message carrying a uint sender id and the text. SerializeBody writes the
 * id and then the string, and Deserialize reads them back in that same order.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public struct ChatMessagePacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.ChatMessage;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public uint SenderId;
    public string Message;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(SenderId);
        writer.Put(Message);
    }

    public static ChatMessagePacket Deserialize(NetDataReader reader)
    {
        return new ChatMessagePacket
        {
            SenderId = reader.GetUInt(),
            Message = reader.GetString()
        };
    }
}
