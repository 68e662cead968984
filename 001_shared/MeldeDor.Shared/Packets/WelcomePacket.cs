/*
 * Server packet giving the client its player id and, optionally, a 16-byte voice token appended
 * after it.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public struct WelcomePacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.Welcome;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public uint PlayerId;

    /// <summary>
    /// Voice token length. The token is written only when it has exactly this length; null when absent.
    /// </summary>
    public const int VoiceTokenBytes = 16;

    public byte[]? VoiceToken;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(PlayerId);
        // A token of any other length, such as 12 bytes, is silently left out, and the receiver
        // then sees no token at all.
        if (VoiceToken != null && VoiceToken.Length == VoiceTokenBytes)
            writer.Put(VoiceToken, 0, VoiceTokenBytes);
    }

    public static WelcomePacket Deserialize(NetDataReader reader)
    {
        var packet = new WelcomePacket { PlayerId = reader.GetUInt() };
        // A token is read only when at least 16 bytes remain; otherwise VoiceToken stays null.
        if (reader.AvailableBytes >= VoiceTokenBytes)
        {
            var voiceToken = new byte[VoiceTokenBytes];
            reader.GetBytes(voiceToken, VoiceTokenBytes);
            packet.VoiceToken = voiceToken;
        }
        return packet;
    }
}
