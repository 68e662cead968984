/*
 * Builds and reads the server's batched player-state packet by hand rather than through an
 * IServerPacket struct. On the wire it is a type byte, a one-byte entry count, then that many
 * PlayerStateEntry records back to back. Each record is written by Serialize and read by
 * Deserialize in the same field order.
 */
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

/// <summary>
/// Серверный фан-аут состояний игроков: шапка (тип пакета + число записей) и записи <see cref="PlayerStateEntry"/>.
/// </summary>
public static class PlayersStateBatch
{
    public const int MaxPacketSize = 1020;

    /// <summary>
    /// With an entry size of 58 bytes, (1020 - 2) / 58 = 17 entries fit beside the two header
    /// bytes. Integer division drops the remainder.
    /// </summary>
    public const int MaxEntriesPerPacket = (MaxPacketSize - 2) / PlayerStateEntry.WireSize;

    public static void WriteHeader(NetDataWriter writer, byte count)
    {
        writer.Put((byte)ServerPacketType.PlayersState);
        // The count is a single byte, so one packet can announce at most 255 entries.
        writer.Put(count);
    }

    /// <summary>
    /// Reads only the count byte, so the type byte must already have been consumed from the reader.
    /// </summary>
    public static int ReadCount(NetDataReader reader) => reader.GetByte();
}

/// <summary>Запись пакета batched-состояния.</summary>
public struct PlayerStateEntry
{
    /// <summary>
    /// The terms sum to 58 bytes. MaxEntriesPerPacket is derived from this value, so the two move
    /// together.
    /// </summary>
    public const int WireSize = 4 + 12 + 16 + 4 + 1 + 6 + 1 + 4 + 2 + 4 + 4;

    public uint PlayerId;
    public Vector3 Position;
    public Quaternion Rotation;
    public float InputMagnitude;
    public float InputVertical;
    public float InputHorizontal;
    public PlayerFlags Flags;
    public byte StateId;
    public byte HandEquipment;
    public ushort CustomAnimationId;
    public uint OccupiedVehicleId;
    public byte SeatIndex;
    public uint SentAtMs;
    public ushort Shots;
    public uint Aim;
    public uint WeaponHash;

    public void Serialize(NetDataWriter writer)
    {
        writer.Put(PlayerId);
        writer.PutVector3(Position);
        writer.PutRotation(Rotation);
        writer.Put(InputMagnitude);
        writer.Put(InputVertical);
        writer.Put(InputHorizontal);
        writer.Put((byte)Flags);
        writer.Put(StateId);
        writer.Put(HandEquipment);
        writer.Put(CustomAnimationId);
        writer.Put(OccupiedVehicleId);
        writer.Put(SeatIndex);
        writer.Put(SentAtMs);
        writer.Put(Shots);
        writer.Put(Aim);
        writer.Put(WeaponHash);
    }

    /// <summary>
    /// Unlike PlayerStatePacket, every field is read unconditionally, in the order Serialize writes
    /// them.
    /// </summary>
    public static PlayerStateEntry Deserialize(NetDataReader reader) => new()
    {
        PlayerId = reader.GetUInt(),
        Position = reader.GetVector3(),
        Rotation = reader.GetRotation(),
        InputMagnitude = reader.GetFloat(),
        InputVertical = reader.GetFloat(),
        InputHorizontal = reader.GetFloat(),
        Flags = (PlayerFlags)reader.GetByte(),
        StateId = reader.GetByte(),
        HandEquipment = reader.GetByte(),
        CustomAnimationId = reader.GetUShort(),
        OccupiedVehicleId = reader.GetUInt(),
        SeatIndex = reader.GetByte(),
        SentAtMs = reader.GetUInt(),
        Shots = reader.GetUShort(),
        Aim = reader.GetUInt(),
        WeaponHash = reader.GetUInt(),
    };
}
