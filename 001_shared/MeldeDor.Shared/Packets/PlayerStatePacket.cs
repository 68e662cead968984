/*
 * Client packet reporting the local player's state: transform, movement input, flags, animation
 * and weapon data, a send timestamp and an optional health block. SerializeBody always writes
 * every field. Deserialize requires only the fields up to Flags and fills each later field only
 * when enough bytes remain, leaving zeros otherwise.
 */
using LiteNetLib;
using LiteNetLib.Utils;
using System.Numerics;

namespace MeldeDor.Shared.Packets;

public struct PlayerStatePacket : IClientPacket
{
    public ClientPacketType ClientType => ClientPacketType.PlayerState;
    /// <summary>
    /// LiteNetLib's Sequenced delivery is unreliable and drops packets older than the newest one
    /// received, so a lost state is never resent.
    /// </summary>
    public DeliveryMethod Delivery => DeliveryMethod.Sequenced;

    public Vector3 Position;
    public Quaternion Rotation;
    public float InputMagnitude;
    public float InputVertical;
    public float InputHorizontal;
    public PlayerFlags Flags;
    public byte StateId;
    public byte HandEquipment;
    public ushort CustomAnimationId;
    public ushort Shots;
    public uint Aim;
    /// <summary>
    /// Хеш оружия в руках.
    /// </summary>
    public uint WeaponHash;

    public uint SentAtMs;

    public bool HasHealth;
    public float Health;
    public float Armour;

    public uint HealthAck;
    public float MaxHealth;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.PutVector3(Position);
        writer.PutRotation(Rotation);
        writer.Put(InputMagnitude);
        writer.Put(InputVertical);
        writer.Put(InputHorizontal);
        writer.Put((byte)Flags);
        writer.Put(StateId);
        writer.Put(HandEquipment);
        writer.Put(CustomAnimationId);
        // SentAtMs is written between CustomAnimationId and Shots, not in declaration order, and
        // Deserialize reads it at this same position.
        writer.Put(SentAtMs);
        writer.Put(Shots);
        writer.Put(Aim);
        writer.Put(WeaponHash);
        writer.Put(HasHealth ? (byte)1 : (byte)0);
        writer.Put(Health);
        writer.Put(Armour);
        writer.Put(HealthAck);
        writer.Put(MaxHealth);
    }

    public static PlayerStatePacket Deserialize(NetDataReader reader)
    {
        var p = new PlayerStatePacket
        {
            Position = reader.GetVector3(),
            Rotation = reader.GetRotation(),
            InputMagnitude = reader.GetFloat(),
            InputVertical = reader.GetFloat(),
            InputHorizontal = reader.GetFloat(),
            Flags = (PlayerFlags)reader.GetByte(),
        };
        p.StateId = reader.AvailableBytes > 0 ? reader.GetByte() : (byte)0;
        p.HandEquipment = reader.AvailableBytes > 0 ? reader.GetByte() : (byte)0;
        p.CustomAnimationId = reader.AvailableBytes >= 2 ? reader.GetUShort() : (ushort)0;
        p.SentAtMs = reader.AvailableBytes >= 4 ? reader.GetUInt() : 0;
        p.Shots = reader.AvailableBytes >= 2 ? reader.GetUShort() : (ushort)0;
        p.Aim = reader.AvailableBytes >= 4 ? reader.GetUInt() : 0;
        p.WeaponHash = reader.AvailableBytes >= 4 ? reader.GetUInt() : 0;
        // The 13-byte health group (one flag byte and three four-byte values) is read all or
        // nothing. With 12 or fewer bytes left, HasHealth stays false and Health, Armour and
        // HealthAck stay 0.
        if (reader.AvailableBytes >= 1 + 4 + 4 + 4)
        {
            // HasHealth is true only for a byte of exactly 1.
            p.HasHealth = reader.GetByte() == 1;
            p.Health = reader.GetFloat();
            p.Armour = reader.GetFloat();
            p.HealthAck = reader.GetUInt();
        }
        p.MaxHealth = reader.AvailableBytes >= 4 ? reader.GetFloat() : 0f;
        return p;
    }
}
