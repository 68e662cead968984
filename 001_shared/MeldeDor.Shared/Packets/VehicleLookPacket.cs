/*
 * Client packet carrying a vehicle id and then a fixed count of 64-bit appearance values, given by
 * VehicleLook.Cells.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

/// <summary>
/// Внешний вид транспорта: 8 ячеек по 64 бита.
/// </summary>
public struct VehicleLookPacket : IClientPacket
{
    public ClientPacketType ClientType => ClientPacketType.VehicleLook;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public uint VehicleId;
    public ulong[] Cells;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(VehicleId);
        for (int i = 0; i < VehicleLook.Cells; i++)
            writer.Put(Cells != null && i < Cells.Length ? Cells[i] : 0UL);
    }

    public static VehicleLookPacket Deserialize(NetDataReader reader)
    {
        var p = new VehicleLookPacket { VehicleId = 0, Cells = new ulong[VehicleLook.Cells] };
        p.VehicleId = reader.GetUInt();
        // Only whole eight-byte values that remain are read; cells the body does not reach stay 0.
        for (int i = 0; i < VehicleLook.Cells && reader.AvailableBytes >= sizeof(ulong); i++)
            p.Cells[i] = reader.GetULong();
        return p;
    }
}
