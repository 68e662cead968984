using System.Numerics;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

//Sent once per streamed-in remote vehicle as the client enters streaming range

public struct VehicleStreamInPacket : IServerPacket
{
    public uint VehicleId;
    public string Model;
    public Vector3 Position;
    public float Heading;
    public uint OwnerId;

    public ServerPacketType ServerType => ServerPacketType.VehicleStreamIn;
    public LiteNetLib.DeliveryMethod Delivery => LiteNetLib.DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(VehicleId);
        writer.Put(Model);
        writer.PutVector3(Position);
        writer.Put(Heading);
        writer.Put(OwnerId);
    }

    public static VehicleStreamInPacket Deserialize(NetDataReader reader) => new VehicleStreamInPacket
    {
        VehicleId = reader.GetUInt(),
        Model = reader.GetString(),
        Position = reader.GetVector3(),
        Heading = reader.GetFloat(),
        OwnerId = reader.GetUInt()
    };
}

//Server tells the client this vehicle left its streaming range, drop it

public struct VehicleStreamOutPacket : IServerPacket
{
    public uint VehicleId;

    public ServerPacketType ServerType => ServerPacketType.VehicleStreamOut;
    public LiteNetLib.DeliveryMethod Delivery => LiteNetLib.DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer) => writer.Put(VehicleId);

    public static VehicleStreamOutPacket Deserialize(NetDataReader reader) => new VehicleStreamOutPacket
    {
        VehicleId = reader.GetUInt()
    };
}

//Server → client: a seat in that vehicle was granted

public struct VehicleSeatGrantedPacket : IServerPacket
{
    public uint VehicleId;
    public byte SeatIndex;

    public ServerPacketType ServerType => ServerPacketType.VehicleSeatGranted;
    public LiteNetLib.DeliveryMethod Delivery => LiteNetLib.DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(VehicleId);
        writer.Put(SeatIndex);
    }

    public static VehicleSeatGrantedPacket Deserialize(NetDataReader reader) => new VehicleSeatGrantedPacket
    {
        VehicleId = reader.GetUInt(),
        SeatIndex = reader.GetByte()
    };
}
