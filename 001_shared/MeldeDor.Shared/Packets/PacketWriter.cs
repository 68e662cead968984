/*
 * Frames client and server packets alike: the packet type is cast to one byte, then the packet's
 * own SerializeBody appends the body to the same writer.
 */
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

/// <summary>Writes framed packets: one type byte, then the body.</summary>
public static class PacketWriter
{
    public static void Write<T>(NetDataWriter writer, in T packet)
        where T : struct, IClientPacket
    {
        writer.Put((byte)packet.ClientType);
        packet.SerializeBody(writer);
    }

    public static void WriteServer<T>(NetDataWriter writer, in T packet)
        where T : struct, IServerPacket
    {
        writer.Put((byte)packet.ServerType);
        packet.SerializeBody(writer);
    }
}
