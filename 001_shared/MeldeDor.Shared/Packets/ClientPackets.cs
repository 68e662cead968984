/*
 * Defines the client-to-server packets as structs. Each one names its packet type and delivery
 * method, writes its fields with SerializeBody, and rebuilds itself with a static Deserialize that
 * reads the same fields in the same order. SerializeBody writes only the body; the framing type
 * byte comes from ClientType when PacketWriter.Write is used. Every packet here is sent
 * ReliableOrdered. PlayerReadyPacket and HitReportPacket read their later fields only while bytes
 * remain, so shorter frames still parse with those fields left at defaults.
 */
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public struct PlayerReadyPacket : IClientPacket
{
    public ClientPacketType ClientType => ClientPacketType.PlayerReady;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    /// <summary>Stable identifier of the player's machine.</summary>
    public string? HardwareId;

    /// <summary>The player's saved language, empty or absent when none.</summary>
    public string? Language;

    /// <summary>
    /// Null fields are written as empty strings, so both strings are always on the wire and a
    /// reader of this layout sees two strings.
    /// </summary>
    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(HardwareId ?? string.Empty);
        writer.Put(Language ?? string.Empty);
    }
    public static PlayerReadyPacket Deserialize(NetDataReader reader)
    {
        // Each string is read only while bytes remain. A frame with no body gives two nulls, and a
        // frame with one string gives a null language; an empty hardware id read from the wire
        // stays an empty string.
        string? hardwareId = reader.AvailableBytes > 0 ? reader.GetString() : null;
        string? language = reader.AvailableBytes > 0 ? reader.GetString() : null;
        // An empty language, which SerializeBody writes for null, is turned back into null, so a
        // null language round-trips.
        return new()
        {
            HardwareId = hardwareId,
            Language = string.IsNullOrEmpty(language) ? null : language,
        };
    }
}

public struct ChatPacket : IClientPacket
{
    public ClientPacketType ClientType => ClientPacketType.Chat;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public string? Message;

    public void SerializeBody(NetDataWriter writer) => writer.Put(Message);
    public static ChatPacket Deserialize(NetDataReader reader) => new()
    {
        Message = reader.GetString(),
    };
}

public struct CommandPacket : IClientPacket
{
    public ClientPacketType ClientType => ClientPacketType.Command;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public string? Command;

    public void SerializeBody(NetDataWriter writer) => writer.Put(Command);
    public static CommandPacket Deserialize(NetDataReader reader) => new()
    {
        Command = reader.GetString(),
    };
}

/// <summary>
/// Client-reported damage.
///
/// Wire layout: (uint target, byte bodyPart, float damage, uint weapon,
/// byte targetKind, uint bone, Vector3 point, byte observed, byte attackerKind,
/// uint attackerId, byte cause). Everything after the damage is optional on read,
/// so shorter frames still parse.
/// </summary>
public struct HitReportPacket : IClientPacket
{
    public ClientPacketType ClientType => ClientPacketType.HitReport;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint TargetId;
    public byte BodyPart;
    public float Damage;
    public uint Weapon;
    public byte TargetKind;

    /// <summary>Bone of the struck body part, 0 when the report carried no bone.</summary>
    public uint Bone;

    /// <summary>World-space impact position.</summary>
    public Vector3 Point;

    public byte Observed;
    public byte AttackerKind;
    public uint AttackerId;
    public byte Cause;

    /// <summary>
    /// The write order here is the read order Deserialize expects; appending new fields after Cause
    /// keeps shorter frames parsing as before.
    /// </summary>
    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(TargetId);
        writer.Put(BodyPart);
        writer.Put(Damage);
        writer.Put(Weapon);
        writer.Put(TargetKind);
        writer.Put(Bone);
        writer.PutVector3(Point);
        writer.Put(Observed);
        writer.Put(AttackerKind);
        writer.Put(AttackerId);
        writer.Put(Cause);
    }
    public static HitReportPacket Deserialize(NetDataReader reader)
    {
        // The first nine bytes are always read: target (4), body part (1) and damage (4). Weapon
        // and target kind follow only if enough bytes remain, and otherwise default to 0.
        var packet = new HitReportPacket
        {
            TargetId = reader.GetUInt(),
            BodyPart = reader.GetByte(),
            Damage = reader.GetFloat(),
            Weapon = reader.AvailableBytes >= 4 ? reader.GetUInt() : 0,
            TargetKind = reader.AvailableBytes >= 1 ? reader.GetByte() : (byte)0,
        };
        // A missing bone stays 0 and a missing point stays the zero vector; the point needs all
        // twelve bytes of its three floats.
        packet.Bone = reader.AvailableBytes >= 4 ? reader.GetUInt() : 0;
        packet.Point = reader.AvailableBytes >= 12 ? reader.GetVector3() : default;
        // The trailing block of observed (1), attacker kind (1), attacker id (4) and cause (1) is
        // read all or nothing. A full frame is 9 + 4 + 1 + 4 + 12 + 7 = 37 bytes, and a 30-byte
        // frame leaves all four fields at 0.
        if (reader.AvailableBytes >= 7)
        {
            packet.Observed = reader.GetByte();
            packet.AttackerKind = reader.GetByte();
            packet.AttackerId = reader.GetUInt();
            packet.Cause = reader.GetByte();
        }
        return packet;
    }
}

/// <summary>Client event: a named event with a JSON payload.</summary>
public struct ClientEventPacket : IClientPacket
{
    public ClientPacketType ClientType => ClientPacketType.ClientEvent;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public string? EventName;
    public string? JsonData;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(EventName);
        writer.Put(JsonData);
    }
    /// <summary>
    /// Both strings are read in write order, name first and then the JSON payload, and the payload
    /// is kept here only as a string.
    /// </summary>
    public static ClientEventPacket Deserialize(NetDataReader reader) => new()
    {
        EventName = reader.GetString(),
        JsonData = reader.GetString(),
    };
}

// Direct vehicle I/O: the client reports its own enter/exit so the server can track drivers.
public struct VehicleEnterPacket : IClientPacket
{
    public ClientPacketType ClientType => ClientPacketType.VehicleEnter;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint VehicleId;
    public byte SeatIndex;
    public bool IsDriver;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(VehicleId);
        writer.Put(SeatIndex);
        // The flag goes out as one byte, 1 or 0; Deserialize treats any non-zero byte as true.
        writer.Put((byte)(IsDriver ? 1 : 0));
    }
    public static VehicleEnterPacket Deserialize(NetDataReader reader) => new()
    {
        VehicleId = reader.GetUInt(),
        SeatIndex = reader.GetByte(),
        IsDriver = reader.GetByte() != 0,
    };
}

/// <summary>
/// Same layout as VehicleEnterPacket, a 6-byte body of vehicle id, seat and driver flag, told apart
/// only by its type byte.
/// </summary>
public struct VehicleStartEnterPacket : IClientPacket
{
    public ClientPacketType ClientType => ClientPacketType.VehicleStartEnter;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint VehicleId;
    public byte SeatIndex;
    public bool IsDriver;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(VehicleId);
        writer.Put(SeatIndex);
        writer.Put((byte)(IsDriver ? 1 : 0));
    }
    public static VehicleStartEnterPacket Deserialize(NetDataReader reader) => new()
    {
        VehicleId = reader.GetUInt(),
        SeatIndex = reader.GetByte(),
        IsDriver = reader.GetByte() != 0,
    };
}

/// <summary>
/// The body is just the 4-byte vehicle id, as in the exit and owner packets below.
/// </summary>
public struct VehicleStartExitPacket : IClientPacket
{
    public ClientPacketType ClientType => ClientPacketType.VehicleStartExit;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint VehicleId;

    public void SerializeBody(NetDataWriter writer) => writer.Put(VehicleId);
    public static VehicleStartExitPacket Deserialize(NetDataReader reader) => new()
    {
        VehicleId = reader.GetUInt(),
    };
}

public struct VehicleExitPacket : IClientPacket
{
    public ClientPacketType ClientType => ClientPacketType.VehicleExit;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint VehicleId;

    public void SerializeBody(NetDataWriter writer) => writer.Put(VehicleId);
    public static VehicleExitPacket Deserialize(NetDataReader reader) => new()
    {
        VehicleId = reader.GetUInt(),
    };
}

/// <summary>Vehicle owner registry: the client asks for ownership of a vehicle.</summary>
public struct VehicleOwnerRequestPacket : IClientPacket
{
    public ClientPacketType ClientType => ClientPacketType.VehicleOwnerRequest;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint VehicleId;

    public void SerializeBody(NetDataWriter writer) => writer.Put(VehicleId);
    public static VehicleOwnerRequestPacket Deserialize(NetDataReader reader) => new()
    {
        VehicleId = reader.GetUInt(),
    };
}

public struct VehicleOwnerReleasePacket : IClientPacket
{
    public ClientPacketType ClientType => ClientPacketType.VehicleOwnerRelease;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint VehicleId;

    public void SerializeBody(NetDataWriter writer) => writer.Put(VehicleId);
    public static VehicleOwnerReleasePacket Deserialize(NetDataReader reader) => new()
    {
        VehicleId = reader.GetUInt(),
    };
}
