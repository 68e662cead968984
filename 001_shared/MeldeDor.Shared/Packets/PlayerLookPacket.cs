/*
 * Client packet carrying a player's appearance as three 64-bit values, which makes a fixed 24-byte
 * body with no length prefix.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

/// <summary>
/// Внешний вид игрока: 3 ячейки по 64 бита.
/// </summary>
public struct PlayerLookPacket : IClientPacket
{
    public ClientPacketType ClientType => ClientPacketType.PlayerLook;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public ulong C0;
    public ulong C1;
    public ulong C2;

    public void SerializeBody(NetDataWriter writer)
    {
        // The cells go out as C0, C1, C2 and are read back in that order, with no check of the
        // remaining bytes.
        writer.Put(C0);
        writer.Put(C1);
        writer.Put(C2);
    }

    public static PlayerLookPacket Deserialize(NetDataReader reader)
    {
        return new PlayerLookPacket
        {
            C0 = reader.GetULong(),
            C1 = reader.GetULong(),
            C2 = reader.GetULong()
        };
    }
}
