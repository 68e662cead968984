using LiteNetLib;
using LiteNetLib.Utils;
using System.Numerics;

namespace MeldeDor.Shared.Packets;

/// <summary>
/// Vehicle state sent by the client: position, rotation, velocities, flags and health.
/// </summary>
public struct VehicleStatePacket : IClientPacket
{
    public ClientPacketType ClientType => ClientPacketType.VehicleState;
    /// <summary>
    /// Sequenced delivery drops a state that arrives after a newer one, so only the latest snapshot
    /// counts.
    /// </summary>
    public DeliveryMethod Delivery => DeliveryMethod.Sequenced;

    public uint VehicleId;
    public Vector3 Position;
    public Quaternion Rotation;
    /// <summary>Linear velocity.</summary>
    public Vector3 Velocity;
    /// <summary>Angular velocity.</summary>
    public Vector3 AngularVelocity;
    public float SimTime;
    public VehicleFlags Flags;
    public float Health;
    public float EngineHealth;
    public bool ReportsTrailerSiren;
    /// <summary>
    /// Attached trailer, see <see cref="TrailerNone"/> and <see cref="TrailerNotServerVehicle"/>.
    /// </summary>
    public uint TrailerId;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(VehicleId);
        writer.PutVector3(Position);
        writer.PutRotation(Rotation);
        writer.PutVector3(Velocity);
        writer.PutVector3(AngularVelocity);
        writer.Put(SimTime);
        // Flags go on the wire as a ushort, so VehicleFlags values must fit in 16 bits to survive
        // the round trip.
        writer.Put((ushort)Flags);
        writer.Put(Health);
        writer.Put(EngineHealth);
        writer.Put(ReportsTrailerSiren ? (byte)1 : (byte)0);
        writer.Put(TrailerId);
    }

    public static VehicleStatePacket Deserialize(NetDataReader reader)
    {
        var p = new VehicleStatePacket
        {
            VehicleId = reader.GetUInt(),
            Position = reader.GetVector3(),
            Rotation = reader.GetRotation(),
            Velocity = reader.GetVector3(),
            AngularVelocity = reader.GetVector3(),
            SimTime = reader.GetFloat(),
            Flags = (VehicleFlags)reader.GetUShort(),
            Health = reader.GetFloat(),
            EngineHealth = reader.GetFloat(),
        };
        // The trailer fields are optional and read together, only when all five bytes remain.
        // Otherwise ReportsTrailerSiren stays false and TrailerId stays 0, which equals
        // TrailerNone.
        if (reader.AvailableBytes >= 1 + 4)
        {
            p.ReportsTrailerSiren = reader.GetByte() == 1;
            p.TrailerId = reader.GetUInt();
        }
        return p;
    }

    /// <summary>
    /// Special <see cref="TrailerId"/> values: no trailer, and a trailer that is not a server vehicle.
    /// </summary>
    public const uint TrailerNone = 0;
    public const uint TrailerNotServerVehicle = uint.MaxValue;
}
