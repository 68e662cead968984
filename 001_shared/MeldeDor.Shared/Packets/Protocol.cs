/*
 * Shared protocol version constant, here 4, held as a ushort.
 */
namespace MeldeDor.Shared.Packets;

public static class Protocol
{
    public const ushort Version = 4;
}
