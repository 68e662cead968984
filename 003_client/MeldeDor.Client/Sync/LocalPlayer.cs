using MeldeDor.Client.Executor;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Client.Sync;

/// <summary>
/// The local player's state for the server, from the executor's world: a packet when something
/// changed, at most every <see cref="EveryMs"/> (the bot's pace), and once more after
/// <see cref="IdleMs"/> unchanged, since a sequenced state that is lost is never sent again.
/// </summary>
internal sealed class LocalPlayer(ulong startMs)
{
    public const ulong EveryMs = 50;
    public const ulong IdleMs = 1000;

    // The last state sent, without its stamp, and when.
    private PlayerStatePacket? _last;
    private ulong _lastAt;

    // A shot can last a frame: it is kept until a state carries it.
    private byte _shotSeen;

    /// <summary>The player's full health on this server, 0 while unknown.</summary>
    public float MaxHealth { get; set; }

    /// <summary>While the server's health is not yet in the game, the game's is not reported.</summary>
    public bool HoldHealth { get; set; }

    /// <summary>The sequence of the server's last health, which the reported health answers.</summary>
    public uint HealthAck { get; set; }

    public void Observe(in GxWorld world) => _shotSeen |= (byte)(world.Player.Flags & (byte)PlayerFlags.IsShooting);

    public bool Next(in GxWorld world, ulong nowMs, out PlayerStatePacket state)
    {
        state = default;
        if (_last is not null && nowMs - _lastAt < EveryMs) return false;
        var p = world.Player;
        var next = new PlayerStatePacket
        {
            Position = Axes.ToWire(p.Position),
            Rotation = Axes.WireRotation(p.Heading),
            InputMagnitude = p.InputMagnitude,
            InputVertical = p.InputVertical,
            InputHorizontal = p.InputHorizontal,
            Flags = (PlayerFlags)(p.Flags | _shotSeen),
            StateId = p.StateId,
            HandEquipment = p.HandEquipment,
            CustomAnimationId = p.AnimationId,
            Shots = p.Shots,
            Aim = PackAim(in p),
            WeaponHash = p.Weapon,
            HasHealth = !HoldHealth,
            Health = p.Health,
            Armour = p.Armour,
            HealthAck = HealthAck,
            MaxHealth = MaxHealth,
        };
        if (_last is { } last && last.Equals(next) && nowMs - _lastAt < IdleMs) return false;
        _last = next;
        _lastAt = nowMs;
        _shotSeen = 0;
        next.SentAtMs = (uint)(nowMs - startMs + 1);
        state = next;
        return true;
    }

    // The point aimed at as the wire's 32 bits: the direction from the player, heading in the high
    // 16 bits and pitch in the low, each over its whole range; 0 when the point is unset.
    private static uint PackAim(in GxLocalPlayer p)
    {
        if (p.Aim.X == 0 && p.Aim.Y == 0 && p.Aim.Z == 0) return 0;
        float dx = p.Aim.X - p.Position.X, dy = p.Aim.Y - p.Position.Y, dz = p.Aim.Z - p.Position.Z;
        var heading = (Axes.Wrap(MathF.Atan2(-dx, dy)) + MathF.PI) / (2 * MathF.PI);
        var pitch = (MathF.Atan2(dz, MathF.Sqrt(dx * dx + dy * dy)) + MathF.PI / 2) / MathF.PI;
        return (uint)MathF.Round(heading * ushort.MaxValue) << 16 | (uint)MathF.Round(pitch * ushort.MaxValue);
    }
}
