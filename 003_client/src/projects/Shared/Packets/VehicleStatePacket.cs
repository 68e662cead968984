using System;
using System.Numerics;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public struct VehicleStateEntry
{
    public uint VehicleId;
    public uint OwnerId;
    public float SimTime;
    public Vector3 Position;
    public Quaternion Rotation;
    public Vector3 Velocity;
    public Vector3 AngularVelocity;
    public VehicleFlags Flags;
    public float Health;
    public float EngineHealth;

    public const int WireSize = 64;

    public void Serialize(NetDataWriter writer)
    {
        writer.Put(VehicleId);
        writer.Put(OwnerId);
        writer.Put(SimTime);
        writer.PutVector3(Position);
        writer.PutRotation(Rotation);
        writer.PutVector3(Velocity);
        writer.PutVector3(AngularVelocity);
        writer.Put((ushort)Flags);
        writer.Put(Health);
        writer.Put(EngineHealth);
    }

    public static VehicleStateEntry Deserialize(NetDataReader reader) => new VehicleStateEntry
    {
        VehicleId = reader.GetUInt(),
        OwnerId = reader.GetUInt(),
        SimTime = reader.GetFloat(),
        Position = reader.GetVector3(),
        Rotation = reader.GetRotation(),
        Velocity = reader.GetVector3(),
        AngularVelocity = reader.GetVector3(),
        Flags = (VehicleFlags)reader.GetUShort(),
        Health = reader.GetFloat(),
        EngineHealth = reader.GetFloat()
    };
}

//Up to 15 vehicle entries per batch: a type byte and a count byte, then the entries

public static class VehiclesStateBatch
{
    public const int MaxEntriesPerPacket = 15;

    public static void WriteHeader(NetDataWriter writer, byte count)
    {
        writer.Put((byte)ClientPacketType.VehiclesState);
        writer.Put(count);
    }

    public static int ReadCount(NetDataReader reader) => reader.GetByte();
}

public struct VehicleStatePacket : IClientPacket
{
    public uint VehicleId;
    public Vector3 Position;
    public Quaternion Rotation;
    public Vector3 Velocity;
    public Vector3 AngularVelocity;
    public float SimTime;
    public VehicleFlags Flags;
    public float Health;
    public float EngineHealth;
    //Optional trailing pair: whether the sender reports a trailer siren, and the trailer's id
    public bool ReportsTrailerSiren;
    public uint TrailerId;

    //TrailerId sentinel values
    public const uint TrailerNone = 0u;
    public const uint TrailerNotServerVehicle = 4294967295u;

    public ClientPacketType ClientType => ClientPacketType.VehicleState;
    public LiteNetLib.DeliveryMethod Delivery => LiteNetLib.DeliveryMethod.Sequenced;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(VehicleId);
        writer.PutVector3(Position);
        writer.PutRotation(Rotation);
        writer.PutVector3(Velocity);
        writer.PutVector3(AngularVelocity);
        writer.Put(SimTime);
        writer.Put((ushort)Flags);
        writer.Put(Health);
        writer.Put(EngineHealth);
        writer.Put((byte)(ReportsTrailerSiren ? 1 : 0));
        writer.Put(TrailerId);
    }

    //Senders without the trailing trailer bytes decode with
    //ReportsTrailerSiren=false / TrailerId=0
    public static VehicleStatePacket Deserialize(NetDataReader reader)
    {
        var packet = new VehicleStatePacket
        {
            VehicleId = reader.GetUInt(),
            Position = reader.GetVector3(),
            Rotation = reader.GetRotation(),
            Velocity = reader.GetVector3(),
            AngularVelocity = reader.GetVector3(),
            SimTime = reader.GetFloat(),
            Flags = (VehicleFlags)reader.GetUShort(),
            Health = reader.GetFloat(),
            EngineHealth = reader.GetFloat()
        };
        if (reader.AvailableBytes >= 5)
        {
            packet.ReportsTrailerSiren = reader.GetByte() == 1;
            packet.TrailerId = reader.GetUInt();
        }

        return packet;
    }
}
